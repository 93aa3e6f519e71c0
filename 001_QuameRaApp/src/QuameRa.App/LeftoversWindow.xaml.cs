using System.Collections.Generic;
using System.Linq;
using System.Windows;
using QuameRa.Core.Programs;

namespace QuameRa.App;

/// <summary>
/// One leftover, plus whether we're about to remove it. Everything is
/// ticked by default, because "leave nothing behind" is the whole reason
/// you'd reach for this window. Someone who wants to keep the odd empty
/// folder can untick it, which is why the list is a list of checkboxes
/// rather than a list of things to delete and an "are you sure" on top.
/// </summary>
public sealed class LeftoverChoice : ViewModels.ObservableObject
{
    private bool _isChecked = true;

    public LeftoverChoice(Leftover leftover) => Leftover = leftover;

    public Leftover Leftover { get; }
    public string Path => Leftover.Path;

    /// <summary>
    /// Registry keys and startup entries show a fixed label instead of Leftover.Where, and
    /// shortcuts prefix it.
    /// </summary>
    public string Where =>
        Leftover.Kind switch
        {
            LeftoverKind.RegistryKey => "Registry key",
            LeftoverKind.Shortcut => "Shortcut, " + Leftover.Where,
            LeftoverKind.StartupEntry => "Startup entry",
            _ => Leftover.Where,
        };

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }
}

/// <summary>
/// Lists what an uninstaller left behind and lets the user choose which of
/// those leftovers to remove.
/// </summary>
public partial class LeftoversWindow : Window
{
    private readonly List<LeftoverChoice> _choices;

    private LeftoversWindow(string programName, IEnumerable<Leftover> leftovers)
    {
        InitializeComponent();

        Title = "Leftovers from " + programName;
        Subheading.Text =
            $"'{programName}' was uninstalled, but these were left behind. Untick anything you want to keep." +
            " Folders and shortcuts go to the Recycle Bin, and registry keys and startup entries are backed" +
            " up to a .reg file first.";

        // These same objects are the list's items, so ticks made in the window are what Ask reads
        // back after it closes.
        _choices = leftovers.Select(l => new LeftoverChoice(l)).ToList();
        List.ItemsSource = _choices;

        // The title bar is themed only from SourceInitialized onward, because the native window
        // handle does not exist before then.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>
    /// The leftovers the user okayed, in the order they were found. An
    /// empty list, whether because they kept everything or because they
    /// cancelled, just means there's nothing to remove. Nobody upstream has
    /// to ask the two cases apart.
    /// </summary>
    public static List<Leftover> Ask(string programName, IReadOnlyList<Leftover> leftovers)
    {
        var dialog = new LeftoversWindow(programName, leftovers) { Owner = Application.Current.MainWindow };
        // ShowDialog returns null when the window is closed from the title bar, and "== true"
        // treats that the same as Keep.
        return dialog.ShowDialog() == true
            ? dialog._choices.Where(c => c.IsChecked).Select(c => c.Leftover).ToList()
            : [];
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var choice in _choices)
            choice.IsChecked = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var choice in _choices)
            choice.IsChecked = false;
    }

    private void Keep_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Unticking everything and pressing Remove sets DialogResult to false, which closes the window
    /// exactly as Keep does, so Ask returns an empty list either way.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e) =>
        DialogResult = _choices.Any(c => c.IsChecked);
}
