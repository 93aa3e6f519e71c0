using System;
using System.Collections.Generic;
using System.Windows;

using QuameRa.Core.About;

namespace QuameRa.App;

/// <summary>
/// Shown once, the first time the app opens after it is updated. Lists what changed
/// since the previous version, so the change is visible rather than a replaced file.
/// </summary>
public partial class WhatsNewWindow : Window
{
    private WhatsNewWindow(System.Collections.Generic.IReadOnlyList<ChangelogRelease> releases, Version? previous)
    {
        InitializeComponent();

        Title = "What's New in " + AppInfo.Name;
        Heading.Text = "What's New in " + AppInfo.Name + " " + AppInfo.VersionName;
        Subheading.Text = previous is null
            ? "Highlights of this version."
            : IsNewChannel(previous)
                ? AppInfo.Name + " is now in " + AppInfo.ChannelLabel + ", and its changelog starts fresh here. " +
                  "About > All Changes Since the Start lists every earlier change."
                : "Everything that changed since version " + previous.ToString(3) + ", the version you had before.";

        ReleaseList.ItemsSource = releases;
        ShowAgain.IsChecked = Settings.Current.ShowWhatsNewAfterUpdate;

        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    private static bool IsNewChannel(Version previous) => ChannelRange(previous) < ChannelRange(AppInfo.Version);

    private static int ChannelRange(Version v)
        => v.Major < 1 ? (v.Minor >= 9 ? 1 : 0)
                    : 2;

    /// <summary>
    /// Shows the changelog as a normal modeless window and returns it. Deliberately
    /// not ShowDialog: this is reading, not a choice, and no caller behind it cares
    /// to wait.
    /// </summary>
    public static Window ShowFor(System.Collections.Generic.IReadOnlyList<ChangelogRelease> releases, Version? previous)
    {
        var window = new WhatsNewWindow(releases, previous) { Owner = Application.Current.MainWindow };
        window.Show();
        return window;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The checkbox is the whole of the logic: what it shows is what the next upgrade does.
        if (ShowAgain.IsChecked != Settings.Current.ShowWhatsNewAfterUpdate)
        {
            Settings.Current.ShowWhatsNewAfterUpdate = ShowAgain.IsChecked == true;
            Settings.Current.Save();
        }
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void FullChangelog_Click(object sender, RoutedEventArgs e)
    {
        (Owner as MainWindow)?.ShowFullChangelog();
        Close();
    }
}
