/*
 * Tests Cli: which argument lists count as a command-line run, the exit code and logged reason for
 * a refused command, and the help text. Each test instance gets its own log folder through the
 * static ActivityLog and reads refusals back from the files written there.
 */
using QuameRa.App;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

/// <summary>The command line: which arguments make a command-line run, its refusals and its help.</summary>
public sealed class CommandLineTests : IDisposable
{
    private readonly string _log = Path.Combine(Path.GetTempPath(), "QuameRaTests-" + Guid.NewGuid().ToString("N"));

    // Without a console the refusal is only written to the activity log, so that is where it is read.
    public CommandLineTests() { ActivityLog.Folder = _log; ActivityLog.Enabled = true; }

    public void Dispose() { if (Directory.Exists(_log)) Directory.Delete(_log, true); }

    /// <summary>
    /// Reads every file in the log folder as one text, whatever the files are named.
    /// </summary>
    private string Logged() => string.Concat(Directory.GetFiles(_log).Select(File.ReadAllText));

    [Fact]
    public void A_command_switch_starts_with_a_slash_or_a_dash_in_any_case()
    {
        // An upper-case -LIST-ITEMS makes a command even beside --page, and /? counts as one too.
        Assert.True(Cli.IsCommand(["--page=registry", "-LIST-ITEMS"]));
        Assert.True(Cli.IsCommand(["/uninstall:\"Foo Bar\""]));
        Assert.True(Cli.IsCommand(["/?"]));
        // --page, /quiet, a bare word and a lone slash do not make a command on their own.
        Assert.False(Cli.IsCommand(["--page=registry", "/quiet", "clean", "/"]));
    }

    [Theory]
    [InlineData(new[] { "/quiet" }, "Nothing to do. Run QuameRa.exe /help for the switches.")]
    [InlineData(new[] { "/clean", "/items:ITEM,no.such" }, "Unknown item(s): no.such. Run /list-items for the IDs.")]
    [InlineData(new[] { "-registry", "-categories=\"Fonts,Help Files,Bogus\"" }, "Unknown check(s): Bogus. The checks are: ")]
    [InlineData(new[] { "/uninstall:" }, "Name the program: ")]
    public void A_refused_command_exits_with_2_and_says_why(string[] args, string message)
    {
        // ITEM becomes the id of the first catalog target, so only the unknown id is named in the
        // message.
        args = args.Select(a => a.Replace("ITEM", TargetRun.Catalog()[0].Id)).ToArray();
        Assert.Equal(Cli.BadArgs, Cli.Run(args));
        Assert.Contains("[Command Line] " + message, Logged());
    }

    [Fact]
    public void Help_shows_every_switch_and_the_exit_codes()
    {
        // Adding /quiet beside /help still gives the Ok exit.
        Assert.Equal(Cli.Ok, Cli.Run(["/help", "/quiet"]));
        Assert.StartsWith("QuameRa ", Cli.Help);
        Assert.Contains("  QuameRa.exe /clean [/items:ID,ID]" + Environment.NewLine, Cli.Help);
        Assert.Contains("Exit codes: 0 done; 1 done, with some failures (an item that couldn't be fully cleaned, a fix that didn't work); " +
            "2 a wrong switch, nothing found by that name, or QuameRa itself; 3 the uninstall didn't finish: the program is still installed.", Cli.Help);
    }
}
