using System.Windows;
using System.Windows.Controls;

namespace QuameRa.App;

/// <summary>
/// The note at startup that QuameRa can be supported on Ko-fi (see <see cref="Donation"/>). Its
/// "Don't show this again" can be ticked once the setting may be turned off.
/// </summary>
public partial class DonationWindow : Window
{
    private DonationWindow()
    {
        InitializeComponent();
        Title = "Support " + AppInfo.Name;
        Heading.Text = "Enjoying " + AppInfo.Name + "?";
        Message.Text = AppInfo.Name + " is free, with no ads and no tracking. If it helps you, a small gift on Ko-fi " +
                       "keeps it going. It's always optional: every tool works the same either way.";
        DontShowAgain.IsEnabled = Donation.CanOptOut;
        if (!Donation.CanOptOut)
            DontShowAgain.ToolTip = $"Can be turned off after {AppInfo.Name} has started {Donation.OptOutAfter} times ({Donation.LaunchesLeft} more to go).";
        ToolTipService.SetShowOnDisabled(DontShowAgain, true);
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>Shows the note over <paramref name="owner"/> until it is closed.</summary>
    public static void ShowFor(Window owner) => new DonationWindow { Owner = owner }.ShowDialog();

    // Saves the choice on close, only when the box is ticked.
    protected override void OnClosed(EventArgs e)
    {
        if (DontShowAgain.IsChecked == true && Donation.CanOptOut)
        {
            Settings.Current.ShowDonationPrompt = false;
            Settings.Current.Save();
        }
        base.OnClosed(e);
    }

    private void KoFi_Click(object sender, RoutedEventArgs e)
    {
        Donation.OpenKoFi();
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
