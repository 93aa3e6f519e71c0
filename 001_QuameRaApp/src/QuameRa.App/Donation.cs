using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// The note that QuameRa can be supported on Ko-fi: a banner over the page from the second start,
/// and a window every <see cref="PromptEvery"/>th start. Both follow the ShowDonationPrompt setting,
/// which can be turned off once QuameRa has started <see cref="OptOutAfter"/> times, and neither
/// shows for a supporter.
/// </summary>
public static class Donation
{
    /// <summary>Starts after which the note can be turned off.</summary>
    public const int OptOutAfter = 10;

    /// <summary>The window comes up on every this many starts.</summary>
    public const int PromptEvery = 10;

    static Settings S => Settings.Current;

    static bool Shown => S.ShowDonationPrompt && !Supporter.IsSupporter;

    /// <summary>
    /// Counts a start. Restarts (as administrator, after an update) aren't starts of their own:
    /// <paramref name="linkStart"/> is false for them.
    /// </summary>
    public static void CountLaunch(bool linkStart)
    {
        if (!linkStart) return;
        S.LaunchCount = LaunchCounter.Next(S.LaunchCount);
        S.Save();
    }

    /// <summary>Whether this start shows the Ko-fi window.</summary>
    public static bool ShouldPrompt => Shown && S.LaunchCount > 0 && S.LaunchCount % PromptEvery == 0;

    /// <summary>Whether the main window shows the banner; the first start has the welcome instead.</summary>
    public static bool ShouldShowBanner => Shown && S.LaunchCount > 1;

    /// <summary>Whether the setting may be turned off: after enough starts, or at once for a supporter.</summary>
    public static bool CanOptOut => Supporter.IsSupporter || S.LaunchCount >= OptOutAfter;

    /// <summary>Starts to go before the setting can be turned off.</summary>
    public static int LaunchesLeft => Math.Max(0, OptOutAfter - S.LaunchCount);

    /// <summary>Opens the Ko-fi page.</summary>
    public static void OpenKoFi() => Shell.OpenUrl(AppInfo.KoFiUrl);

    /// <summary>A supporter has given already: the note goes off, and stays off unless they turn it on.</summary>
    public static void SupporterTurnsPromptOff()
    {
        if (!Supporter.IsSupporter || !S.ShowDonationPrompt) return;
        S.ShowDonationPrompt = false;
        S.Save();
    }
}
