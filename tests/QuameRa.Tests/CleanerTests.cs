/*
 * Tests the Cleaner on real temp folders and on plain data. A TargetRun first analyzes a target
 * without deleting anything. AutoClean.RunItems then cleans a list of targets, skipping any that
 * has a warning, and records the freed bytes in the shared Settings.Current history.
 * CleanCatalog.Order is checked in its three sort modes, and CleaningSchedule for its text, its
 * next run, its Task Scheduler XML and its check for what a schedule still lacks.
 */
using QuameRa.App;
using QuameRa.Core.Cleaning;

namespace QuameRa.Tests;

/// <summary>The Cleaner page's run, its sort orders, and cleaning schedules.</summary>
public class CleanerTests
{
    /// <summary>
    /// A target with no folder gets no rules, which is all the ordering test needs; otherwise one
    /// CleanRule covers the folder.
    /// </summary>
    private static CleanTarget Target(string id, string group, string name, string folder = "", string warning = "") => new()
    {
        Id = id, Group = group, Name = name, Kind = CleanTargetKind.Files, Warning = warning,
        Rules = folder.Length > 0 ? [new CleanRule(folder)] : [],
    };

    /// <summary>
    /// Writes zero-filled files of the given sizes and creates subfolders for names like sub/c.tmp.
    /// It returns the root, so the call can be passed straight in as a target's folder.
    /// </summary>
    private static string Folder(string root, params (string Name, int Size)[] files)
    {
        foreach (var (name, size) in files)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[size]);
        }
        return root;
    }

    [Fact]
    public void Cleaning_run_analyzes_then_removes_and_records_the_history()
    {
        var root = Path.Combine(Path.GetTempPath(), "quamera-clean-" + Guid.NewGuid().ToString("N"));
        try
        {
            var temp = Target("test.temp", "Test", "Temp", Folder(Path.Combine(root, "temp"), ("a.tmp", 10), ("b.tmp", 20), ("sub/c.tmp", 30)));
            // A target with a warning never runs without the window.
            var warned = Target("test.warned", "Test", "Warned", Folder(Path.Combine(root, "warned"), ("d.tmp", 5)), "Careful");

            var run = new TargetRun(temp);
            run.Analyze(CancellationToken.None);
            // 10 + 20 + 30 = 60 bytes over 3 files, the subfolder's file included; analyzing
            // leaves every file in place.
            Assert.Equal((3L, 60L, "3 files"), (run.Count, run.Bytes, run.AnalyzedStatus));
            Assert.True(File.Exists(Path.Combine(root, "temp", "a.tmp")));

            // RunItems reports 60 bytes and a count of 1: only the temp target was cleaned.
            Assert.Equal((60L, 1), AutoClean.RunItems([temp, warned]));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "temp")));
            Assert.True(File.Exists(Path.Combine(root, "warned", "d.tmp")));
            // History is keyed by target id, and the skipped target gets no entry at all.
            Assert.Equal(60, Settings.Current.History["test.temp"]?.TotalFreed);
            Assert.Null(Settings.Current.History["test.warned"]);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>The orders CleanerViewModel asks for: Windows first and ticked first only for Default.</summary>
    [Fact]
    public void Each_sort_gives_the_order_its_label_says()
    {
        var targets = new[]
        {
            Target("z.cache", "Zoom", "Cache"),
            Target("w.logs", "Windows", "Logs"),
            Target("w.temp", "Windows", "Temp"),
            Target("b.cache", "Brave", "Cache"),
            Target("b.history", "Brave", "History"),
        };
        // Group totals come to 500 for z, 305 for b and 30 for w, so ranking by amount turns the
        // Default group order around.
        var found = new Dictionary<string, long> { ["z.cache"] = 500, ["w.logs"] = 10, ["w.temp"] = 20, ["b.cache"] = 5, ["b.history"] = 300 };
        string[] Ids(IEnumerable<CleanTarget> ordered) => ordered.Select(t => t.Id).ToArray();

        // Default: Windows first, then the groups by name; inside a group the ticked items first.
        Assert.Equal(["w.temp", "w.logs", "b.cache", "b.history", "z.cache"],
            Ids(CleanCatalog.Order(targets, _ => 0, windowsFirst: true, ticked: t => t.Id == "w.temp")));
        // A to Z: groups and items by name, Windows among them.
        Assert.Equal(["b.cache", "b.history", "w.logs", "w.temp", "z.cache"],
            Ids(CleanCatalog.Order(targets, _ => 0, windowsFirst: false, ticked: null)));
        // Largest Found (and the other amounts): the group with the most first, the most inside it first.
        Assert.Equal(["z.cache", "b.history", "b.cache", "w.temp", "w.logs"],
            Ids(CleanCatalog.Order(targets, t => found[t.Id], windowsFirst: false, ticked: null)));
    }

    [Fact]
    public void A_schedule_describes_itself_finds_its_next_run_and_writes_its_task()
    {
        // Days are added Thursday first, yet the description and the task XML list them in week
        // order; the time is never set, so the 9:00 default is used.
        var weekly = new CleaningSchedule { Id = "ab12cd34", Name = "Weekly", Days = { DayOfWeek.Thursday, DayOfWeek.Monday }, Targets = { "win.usertemp" } };
        Assert.Equal("Every Monday and Thursday at 9:00 AM", weekly.Describe());
        // From a Monday at 10:00, that day's 9:00 has already passed, so the next run is the
        // Thursday at 9:00, three days later.
        Assert.Equal(new DateTime(2026, 1, 8, 9, 0, 0), weekly.NextRun(new DateTime(2026, 1, 5, 10, 0, 0)));

        var monthly = new CleaningSchedule { Repeat = ScheduleRepeat.Monthly, DayOfMonth = CleaningSchedule.LastDay };
        Assert.Equal("Monthly on the last day at 9:00 AM", monthly.Describe());
        // LastDay means the month's real last day: starting from the 10th, the run lands on the
        // 28th of that February.
        Assert.Equal(new DateTime(2026, 2, 28, 9, 0, 0), monthly.NextRun(new DateTime(2026, 2, 10, 8, 0, 0)));

        // The description holds <, > and & so the test can check that they are escaped in the XML.
        var xml = weekly.TaskXml(@"C:\QuameRa\QuameRa.exe", ScheduledCleaning.Arg + weekly.Id, "PC\\me", "Weekly: <temp> & more", new DateTime(2026, 1, 5));
        Assert.Contains("<DaysOfWeek><Monday /><Thursday /></DaysOfWeek>", xml);
        Assert.Contains("<StartBoundary>2026-01-05T09:00:00</StartBoundary>", xml);
        Assert.Contains("<Arguments>/schedule:ab12cd34</Arguments>", xml);
        Assert.Contains("<Description>Weekly: &lt;temp&gt; &amp; more</Description>", xml);
        Assert.Contains("<RunLevel>LeastPrivilege</RunLevel>", xml);
        Assert.NotNull(System.Xml.Linq.XDocument.Parse(xml).Root);
    }

    [Fact]
    public void The_schedule_check_says_what_is_missing()
    {
        // Problem reports the first gap in the order name, items, days, so each step fills one gap
        // to bring out the next message. A name made only of spaces counts as no name, and null
        // means nothing is lacking.
        var s = new CleaningSchedule { Name = "  " };
        Assert.Equal("Give the schedule a name.", s.Problem());
        s.Name = "Nightly";
        Assert.Equal("Tick at least one item to clean.", s.Problem());
        s.Targets.Add("win.usertemp");
        Assert.Equal("Pick at least one day of the week.", s.Problem());
        s.Days.Add(DayOfWeek.Friday);
        Assert.Null(s.Problem());
    }
}
