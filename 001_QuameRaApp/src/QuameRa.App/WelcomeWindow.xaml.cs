/*
 * A modeless getting-started window that callers can only obtain through ShowFor, which sets the
 * owner and shows it without blocking. The constructor fills the title, slogan and a fixed feature
 * list, caps the height to the screen, and defers title-bar theming and the logo animation to
 * later window events. The Terms button passes control back to an owning MainWindow before
 * closing.
 */
using System.Linq;
using System.Windows;

namespace QuameRa.App;

/// <summary>
/// Shown once. A modeless window that sits beside the main one and leaves the
/// choice to the reader: it opens, it teaches, it stays until closed.
/// </summary>
public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Private, so ShowFor is the only way in and Owner is always set before the window is shown.
    /// </summary>
    private WelcomeWindow()
    {
        InitializeComponent();

        // Keeps the window 24 pixels shorter than the usable desktop (screen minus taskbar), so
        // its bottom edge stays reachable; a 1040-pixel work area gives a MaxHeight of 1016.
        MaxHeight = SystemParameters.WorkArea.Height - 24;

        Title = "Getting Started - " + AppInfo.Name;
        SloganText.Text = AppInfo.Slogan;

        // Every instance binds the same static array, which is never changed after it is built.
        FeatureList.ItemsSource = Features;

        // The native window handle doesn't exist yet in the constructor, so the title bar is
        // themed once SourceInitialized reports it.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        LogoDance.Attach(Logo);
        // Play waits for the first rendered frame, so the animation isn't spent before the window
        // is visible.
        ContentRendered += (_, _) => LogoDance.Play(Logo);
    }

    /// <summary>Shows the welcome alongside <paramref name="owner"/> and returns it.</summary>
    public static Window ShowFor(Window owner)
    {
        // Owner is set before Show, so the welcome stays in front of the main window, and
        // Terms_Click can reach back to it.
        var window = new WelcomeWindow { Owner = owner };
        window.Show();  // needs no reply, so it shows rather than blocks
        return window;
    }

    /// <summary>A feature, by name, with what its page does.</summary>
    public sealed record Feature(string Name, string Detail);

    // Every feature, A to Z, each with what the page behind it does.
    private static readonly Feature[] Features =
    {
        new("Advanced Cleaning", ": deeper temporary files and Windows tasks, each with its caution"),
        new("Boot Timer", ": restart and time startup, then see what slows it down"),
        new("Browser Extensions", ": every browser's add-ons; turn them off or remove them"),
        new("Cleaner", ": temporary files, browser caches, logs and the Recycle Bin"),
        new("Command Line", ": clean, fix the registry and uninstall from scripts, with every switch under Settings, Command Line"),
        new("Defrag and TRIM", ": defragment hard drives and trim SSDs, chosen per drive"),
        new("Disk Analyzer", ": a map of what fills your drives or a folder, colored by kind of file"),
        new("Drive Wiper", ": DoD wipes and built-in secure erase, matched to each drive type"),
        new("Driver Cleaner", ": remove old graphics drivers completely before a fresh install"),
        new("Duplicate Finder", ": spot copies of the same file on any drive, and files that are alike"),
        new("Empty Folders", ": find and remove empty folders on whole drives or in folders"),
        new("Hash Checker", ": MD5, SHA-1, SHA-256, SHA-384 and SHA-512 of any file, checked against a list of hashes"),
        new("Integrity Check", ": check and repair Windows files, drives and memory with Windows' own tools"),
        new("Large Files", ": find the files taking the most space"),
        new("Mass Rename", ": rename many files at once by a pattern, see every new name first, undo it after"),
        new("Private", ": no ads, no tracking, nothing leaves your PC"),
        new("Programs", ": uninstall several at once, clear leftovers, restore from History"),
        new("Registry", ": finds leftovers and backs up before every fix"),
        new("Scheduled Cleaning", ": clean chosen items every week or month"),
        new("Scheduled Tasks", ": see each task's program, turn tasks off or on, back up, delete and restore"),
        new("Search and Sort", ": find any item, sort by last cleaned or space freed"),
        new("Startup", ": add, turn off or remove programs, restore from History"),
        new("System Information", ": your PC at a glance, with details and reports"),
        new("System Restore", ": create and manage restore points and Point-in-Time Restore snapshots"),
        new("Your Look", ": Honey, Classic, Glacier or Lagoon, light or dark, any accent"),
        new("Your Sidebar", ": pin favorites, put the tools in your own order and hide the ones you don't use"),
    };

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Acts only when the owner is a MainWindow; otherwise the cast yields null, the settings call
    /// is skipped and the window just closes.
    /// </summary>
    private void Terms_Click(object sender, RoutedEventArgs e)
    {
        (Owner as MainWindow)?.OpenSettings("terms");
        Close();
    }
}
