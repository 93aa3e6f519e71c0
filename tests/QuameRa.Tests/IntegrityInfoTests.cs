/*
 * Feeds captured sfc, DISM and chkdsk output, event-log XML and fixed facts into parsing and
 * formatting functions, and checks the results without running any tool. Event builds event
 * records in the rendered XML shape the parsers read, so each test sets the provider, ID, time,
 * data and message. The tests share no state.
 */
using QuameRa.Core.Tools;

namespace QuameRa.Tests;

/// <summary>Integrity Check's readings of Windows' tools and logs, the System Report, and Point-in-Time Restore's rules.</summary>
public class IntegrityInfoTests
{
    [Fact]
    public void Sfc_dism_and_chkdsk_output_become_results()
    {
        // Empty output reads as CouldNotRun; otherwise the wording decides between NoProblems,
        // Repaired and RepairRecommended.
        Assert.Equal(IntegrityResult.NoProblems, IntegrityCheck.ReadSfc(["Windows Resource Protection did not find any integrity violations."], false));
        Assert.Equal(IntegrityResult.RepairRecommended, IntegrityCheck.ReadSfc(["Windows Resource Protection found corrupt files but was unable to fix some of them."], true));
        Assert.Equal(IntegrityResult.Repaired, IntegrityCheck.ReadSfc(["Windows Resource Protection found corrupt files and successfully repaired them."], true));
        Assert.Equal(IntegrityResult.CouldNotRun, IntegrityCheck.ReadSfc([], false));

        // Exit code 3010 with a success line gives RepairScheduled, while exit code 0 with only
        // blank output is CouldNotRun, so a zero code alone is not enough.
        Assert.Equal(IntegrityResult.RepairScheduled, IntegrityCheck.ReadDism(3010, ["The restore operation completed successfully."], true));
        Assert.Equal(IntegrityResult.CouldNotRun, IntegrityCheck.ReadDism(0, [" "], false));
        // A repairable-store message gives RepairRecommended despite a zero exit code, so the text
        // is read and not just the code.
        Assert.Equal(IntegrityResult.RepairRecommended, IntegrityCheck.ReadDism(0, ["The component store is repairable."], false));
        Assert.Equal(IntegrityResult.RepairRecommended, IntegrityCheck.ReadDism(-2146498529, ["Error: 0x800f081f", "The source files could not be found."], true));
        // DismError returns the error line itself from the output.
        Assert.Equal("Error: 0x800f081f", IntegrityCheck.DismError(["Error: 0x800f081f", "The source files could not be found."]));

        // Code 0 is NoProblems; code 1 is RepairRecommended without the first flag and Repaired
        // with it; code 3 with both flags is RepairScheduled.
        Assert.Equal(IntegrityResult.NoProblems, IntegrityCheck.ReadChkdsk(0, false, false));
        Assert.Equal(IntegrityResult.RepairRecommended, IntegrityCheck.ReadChkdsk(1, false, false));
        Assert.Equal(IntegrityResult.Repaired, IntegrityCheck.ReadChkdsk(1, true, false));
        Assert.Equal(IntegrityResult.RepairScheduled, IntegrityCheck.ReadChkdsk(3, true, true));
        // The drive comes out as letter plus colon whether given as C, D: or C:\, and the flags
        // pick the switches: /scan, then /r with /x, then /f.
        Assert.Equal(["C:", "/scan"], IntegrityCheck.ChkdskArgs("C", "NTFS", false, false, true));
        Assert.Equal(["D:", "/r", "/x"], IntegrityCheck.ChkdskArgs("D:", "exFAT", true, true, false));
        Assert.Equal(["C:", "/f"], IntegrityCheck.ChkdskArgs("C:\\", "NTFS", true, false, true));
        // "AC:" must not match drive C, while an entry with /p before the drive does, and the
        // drive may be given with or without a colon.
        Assert.False(IntegrityCheck.ScheduledIn([@"autocheck autochk \??\AC:"], "C"));
        Assert.True(IntegrityCheck.ScheduledIn([@"autocheck autochk /p \??\C:", "autocheck autochk *"], "C:"));
        // Reads the number before the percent sign in a progress line.
        Assert.Equal(42, IntegrityCheck.PercentOf("Verification 42% complete."));
    }

    /// <summary>
    /// The records are joined below with no root element, so the parser must accept a run of Event
    /// elements.
    /// </summary>
    private static string Event(string provider, int id, string time, string message, string data = "") =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/>" +
        $"<EventID>{id}</EventID><TimeCreated SystemTime='{time}'/></System><EventData><Data>{data}</Data></EventData>" +
        $"<RenderingInfo Culture='en-US'><Message>{message}</Message></RenderingInfo></Event>";

    [Fact]
    public void Drive_error_events_are_grouped_by_source_and_id()
    {
        // Two disk events share a provider and ID and name Harddisk1 in their data; the Ntfs event
        // has no data.
        var xml = Event("disk", 7, "2026-01-01T10:00:00.000Z", "Bad block 1.", @"\Device\Harddisk1\DR1")
                + Event("disk", 7, "2026-01-02T10:00:00.000Z", "Bad block 2.", @"\Device\Harddisk1\DR1")
                + Event("Ntfs", 55, "2025-12-30T10:00:00.000Z", "Corrupt.");

        var groups = IntegrityCheck.ParseDriveEvents(xml);

        Assert.Equal(2, groups.Count);
        // The two disk events form one group counted as 2, with the source shown as Disk and the
        // later event's message.
        Assert.Equal(("Disk", 7, 2, "Bad block 2."), (groups[0].Source, groups[0].EventId, groups[0].Count, groups[0].Message));
        Assert.StartsWith("A bad block", groups[0].Meaning);
        Assert.Equal("NTFS", groups[1].Source);
        // The second argument selects a disk number: disk 1 keeps only the disk group, and
        // Harddisk10 must not match disk 1.
        Assert.Single(IntegrityCheck.ParseDriveEvents(xml, 1));
        Assert.Empty(IntegrityCheck.ParseDriveEvents(xml.Replace("Harddisk1", "Harddisk10"), 1));
        // Text that isn't XML gives an empty list rather than an exception.
        Assert.Empty(IntegrityCheck.ParseDriveEvents("not xml <"));
    }

    [Fact]
    public void Memory_test_result_is_the_newest_diagnostics_event()
    {
        const string provider = "Microsoft-Windows-MemoryDiagnostics-Results";
        // Event 1202 gives ErrorsFound true and 1201 false; the record's UTC time comes back as
        // local time, and empty input gives null.
        var found = IntegrityCheck.ParseMemoryResult(Event(provider, 1202, "2026-01-02T03:04:05.000Z", "Errors."));

        Assert.NotNull(found);
        Assert.True(found.ErrorsFound);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), found.When);
        Assert.False(IntegrityCheck.ParseMemoryResult(Event(provider, 1201, "2026-01-02T03:04:05.000Z", "None."))!.ErrorsFound);
        Assert.Null(IntegrityCheck.ParseMemoryResult(""));
    }

    [Fact]
    public void System_report_comes_out_as_text_csv_and_html()
    {
        // The second fact's fourth field is an item heading inside its section; its value starts
        // with = and the heading holds angle brackets, to test each format's escaping.
        SystemFact[] facts =
        [
            new("Windows", "Edition", "Windows 11 Pro"),
            new("Storage", "Size", "=1+1", "Disk 0: <Fast>"),
        ];
        var created = new DateTime(2026, 1, 2, 3, 4, 5);
        var style = new ReportStyle("#101010", "#202020", "#FFFFFF", "red", "#333333", "#00AAFF", "#00AAFF", "Segoe UI;}x");

        // Text: the title, the creation time to the minute, then each section with facts indented
        // two spaces, or four under an item heading.
        Assert.Equal(
            string.Join(Environment.NewLine, "Report", "Created 2026-01-02 03:04", "", "Windows", "  Edition: Windows 11 Pro",
                "", "Storage", "  Disk 0: <Fast>", "    Size: =1+1"),
            SystemReport.Create(ReportFormat.Text, facts, "Report", created, style));

        // CSV rows end in CRLF, the Item column is empty when there is no heading, and a value
        // starting with = gets a leading apostrophe so spreadsheets read it as text.
        Assert.Equal("Section,Item,Name,Value\r\nWindows,,Edition,Windows 11 Pro\r\nStorage,Disk 0: <Fast>,Size,'=1+1\r\n",
            SystemReport.Create(ReportFormat.Csv, facts, "Report", created, style));

        var html = SystemReport.Create(ReportFormat.Html, facts, "Report & Co", created, style);
        Assert.Contains("<title>Report &amp; Co</title>", html);
        // "red" is not #hex like the other colours and becomes inherit, and the font name loses
        // its ; and } so it stays inside the rule.
        Assert.Contains(":root{--bg:#101010;--surface:#202020;--text:#FFFFFF;--muted:inherit;", html);
        Assert.Contains("font:15px/1.5 Segoe UIx,", html);
        // The second section, Storage, links to #s1, and the heading's angle brackets are escaped
        // while =1+1 appears as it is.
        Assert.Contains("<a href=\"#s1\">Storage</a>", html);
        Assert.Contains("<h3>Disk 0: &lt;Fast&gt;</h3>", html);
        Assert.Contains("<tr><th scope=\"row\">Size</th><td>=1+1</td></tr>", html);
        Assert.EndsWith("</html>\n", html);

        // File names are the date plus a six-digit time with no separators, then the format's
        // extension.
        Assert.Equal("System Report 2026-01-02 030405.csv", SystemReport.FileName(created, ReportFormat.Csv));
        Assert.Equal("System Report 2026-01-02 030405.html", SystemReport.FileName(created, ReportFormat.Html));
        // 26 hours is shown as "1 day, 2 hours".
        Assert.Equal("1 day, 2 hours", SystemReport.Uptime(TimeSpan.FromHours(26)));
    }

    [Fact]
    public void Point_in_time_restore_labels_and_limits()
    {
        // Whole hours are shown in hours, singular for one: 1440 is 24 Hours and 60 is 1 Hour,
        // while 90 stays in minutes.
        Assert.Equal("24 Hours", PointInTimeRestore.MinutesLabel(1440));
        Assert.Equal("1 Hour", PointInTimeRestore.MinutesLabel(60));
        Assert.Equal("90 Minutes", PointInTimeRestore.MinutesLabel(90));

        // The first value wins when set, null falls back to the second, and a 0 first value with
        // no second gives the third.
        Assert.Equal(5, PointInTimeRestore.Effective(5, 7, 1));
        Assert.Equal(7, PointInTimeRestore.Effective(null, 7, 1));
        Assert.Equal(1, PointInTimeRestore.Effective(0, null, 1));

        var taken = new DateTime(2026, 1, 2, 3, 4, 5);
        // KeptUntil adds the minutes to the time taken: 4320 minutes is 72 hours.
        Assert.Equal(taken.AddHours(72), PointInTimeRestore.KeptUntil(taken, 4320));

        // The default is clamped: 10 GiB gives MinSpaceMb, 1 TiB gives 20971 MB (2% of 1,048,576
        // MB, rounded down), and 10 TiB gives MaxSpaceMb.
        Assert.Equal(PointInTimeRestore.MinSpaceMb, PointInTimeRestore.DefaultSpaceMb(10L << 30));
        Assert.Equal(20971, PointInTimeRestore.DefaultSpaceMb(1L << 40));
        Assert.Equal(PointInTimeRestore.MaxSpaceMb, PointInTimeRestore.DefaultSpaceMb(10L << 40));
    }
}
