using QuameRa.App;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

/// <summary>The sidebar's ordering rules, the launch count behind the donation note, and the start's switches.</summary>
public class ShellTests
{
    static readonly List<string> Known = ["cleaner", "registry", "startup", "programs", "boottimer", "hash", "largefiles", "rename"];

    [Fact]
    public void Favorites_default_to_four_tools_and_keep_only_known_pins()
    {
        Assert.Equal(["cleaner", "registry", "startup", "programs"], SidebarFavorites.Normalize(null, Known));
        Assert.Equal(["hash", "cleaner"], SidebarFavorites.Normalize(["Hash", "gone", "hash", "cleaner"], Known));
        Assert.Equal(["boottimer"], SidebarFavorites.NormalizeHidden(["BootTimer", "gone"], Known));
    }

    [Fact]
    public void Pin_unpin_and_move_change_the_list_only_when_something_moves()
    {
        var pinned = new List<string> { "cleaner" };
        Assert.True(SidebarFavorites.Pin(pinned, "hash", -1));
        Assert.True(SidebarFavorites.Pin(pinned, "rename", 0));
        Assert.False(SidebarFavorites.Pin(pinned, "hash", 0));
        Assert.Equal(["rename", "cleaner", "hash"], pinned);

        // The index is where the key ends up, as the drag and the Move Up/Down entries give it.
        Assert.True(SidebarFavorites.Move(pinned, "rename", 2));
        Assert.Equal(["cleaner", "hash", "rename"], pinned);
        Assert.False(SidebarFavorites.Move(pinned, "rename", 9));
        Assert.False(SidebarFavorites.Move(pinned, "gone", 0));

        Assert.True(SidebarFavorites.Unpin(pinned, "hash"));
        Assert.False(SidebarFavorites.Unpin(pinned, "hash"));
        Assert.Equal(["cleaner", "rename"], pinned);
    }

    [Fact]
    public void Hidden_tools_keep_their_saved_place_when_the_others_move()
    {
        var saved = new List<string> { "boottimer", "hash", "largefiles", "rename" };
        var hidden = new HashSet<string> { "hash" };

        // The shown tools reordered, then one unpinned into them at index 1 (MainViewModel.Unpin).
        var shown = new List<string> { "rename", "largefiles", "boottimer" };
        shown.Insert(1, "cleaner");
        Assert.Equal(["rename", "hash", "cleaner", "largefiles", "boottimer"], SidebarFavorites.MergeHidden(shown, saved, hidden));
    }

    [Fact]
    public void Tools_go_A_to_Z_until_ordered_and_restoring_puts_the_defaults_first()
    {
        var titles = new Dictionary<string, string> { ["cleaner"] = "Cleaner", ["hash"] = "Hash Checker", ["rename"] = "Mass Rename", ["boottimer"] = "Boot Timer" };
        Assert.Equal(["boottimer", "hash", "rename"], SidebarFavorites.ArrangeTools(titles.Keys, ["cleaner"], null, k => titles[k]));
        Assert.Equal(["rename", "boottimer", "hash"], SidebarFavorites.ArrangeTools(titles.Keys, ["cleaner"], ["rename", "gone", "cleaner"], k => titles[k]));

        var byKey = titles.Keys.ToDictionary(k => k, k => titles[k]);
        Assert.Equal(["Boot Timer", "Mass Rename"], SidebarFavorites.Arrange(["rename", "boottimer"], byKey, t => t, aToZ: true));
        Assert.Equal(["Mass Rename", "Boot Timer"], SidebarFavorites.Arrange(["rename", "gone", "boottimer"], byKey, t => t, aToZ: false));

        var current = new List<string> { "hash", "registry", "largefiles" };
        Assert.Equal(["cleaner", "registry", "startup", "programs", "hash", "largefiles"],
            SidebarFavorites.RestoreDefaultOrder(current, current.Concat(SidebarFavorites.Default).ToList()));
    }

    [Fact]
    public void Launches_are_counted_and_the_note_shows_by_their_count()
    {
        var s = Settings.Current;
        var (count, prompt) = (s.LaunchCount, s.ShowDonationPrompt);
        try
        {
            s.ShowDonationPrompt = true;
            s.LaunchCount = 0;
            Donation.CountLaunch(true);
            Assert.Equal(1, s.LaunchCount);
            Assert.False(Donation.ShouldShowBanner);   // the first start has the welcome instead
            Donation.CountLaunch(false);               // a restart isn't a start of its own
            Assert.Equal(1, s.LaunchCount);

            s.LaunchCount = 9;
            Assert.True(Donation.ShouldShowBanner);
            Assert.False(Donation.ShouldPrompt);
            Assert.False(Donation.CanOptOut);
            Assert.Equal(1, Donation.LaunchesLeft);

            Donation.CountLaunch(true);
            Assert.True(Donation.ShouldPrompt);
            Assert.True(Donation.CanOptOut);
            Assert.Equal(0, Donation.LaunchesLeft);

            Donation.SupporterTurnsPromptOff();         // not a supporter: stays on
            Assert.True(s.ShowDonationPrompt);
            s.ShowDonationPrompt = false;
            Assert.False(Donation.ShouldPrompt);
            Assert.False(Donation.ShouldShowBanner);
        }
        finally
        {
            (s.LaunchCount, s.ShowDonationPrompt) = (count, prompt);
        }
    }

    /// <summary>App.Start's order: an uninstall pass, then a command, and only a real start counts as a launch.</summary>
    [Fact]
    public void Start_switches_route_to_an_uninstall_pass_a_command_or_a_counted_launch()
    {
        Assert.True(UninstallCleanup.IsCleanupArg(["--Uninstall-User", "5", "1"]));
        Assert.True(UninstallCleanup.IsCleanupArg(["--uninstall-system"]));
        Assert.False(UninstallCleanup.IsCleanupArg(["/clean", "--uninstall-user"]));   // only as the first switch
        Assert.False(UninstallCleanup.TryRunWithoutWindow(["--page=hash"]));

        // The start's own switches aren't commands: the uninstall pass isn't /uninstall, the rest open the window or run a schedule.
        Assert.False(Cli.IsCommand(["--uninstall-user"]));
        Assert.False(Cli.IsCommand(["--page=settings", "/schedule:ab12cd34", "/autoclean", "--activate"]));

        Assert.True(LaunchCounter.CountsAsStart(["--page=hash", "--elevated"]));
        Assert.False(LaunchCounter.CountsAsStart(["--restarted", "--page=hash"]));
        Assert.False(LaunchCounter.CountsAsStart(["--UPDATED"]));
    }
}
