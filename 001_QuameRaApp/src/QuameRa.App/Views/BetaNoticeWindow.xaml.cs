using System.Windows;

namespace QuameRa.App;

// Disclaimer shown on a pre-release build until the person asks not to see it again.
public partial class BetaNoticeWindow : Window
{
    // True on any build but stable, until the person asks not to be told again.
    public static bool ShouldShow => AppInfo.Channel != Core.About.ReleaseChannel.Stable && Settings.Current.ShowBetaNotice;

    /// <summary>
    /// Private, so ShowFor is the only way in, and it always sets an owner.
    /// </summary>
    private BetaNoticeWindow()
    {
        InitializeComponent();
        Title = "Beta Software - " + AppInfo.Name;
        Heading.Text = AppInfo.Name + " Is Beta Software";
        // The title bar can only be themed once the window has its native handle, which
        // SourceInitialized marks.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    // Blocks until they close it.
    public static void ShowFor(Window owner) => new BetaNoticeWindow { Owner = owner }.ShowDialog();

    // Saves the choice on close, only when the box is ticked.
    protected override void OnClosed(EventArgs e)
    {
        // IsChecked is bool?, so an indeterminate box (null) counts as not ticked.
        if (DontShowAgain.IsChecked == true)
        {
            Settings.Current.ShowBetaNotice = false;
            // Saved at once, so the choice holds even if nothing else saves settings later.
            Settings.Current.Save();
        }
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
