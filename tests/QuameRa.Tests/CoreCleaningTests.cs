/*
 * Tests FileCleaner's analyze-then-clean pass and InfReader, using files in a temp folder that
 * belongs to one test instance. Analyze builds the list of files the rules pick, with their total
 * size. Clean deletes the analyzed files and reports the counts of deleted, freed and failed.
 */
using QuameRa.Core.Cleaning;
using QuameRa.Core.Tools;

namespace QuameRa.Tests;

public sealed class CoreCleaningTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "QuameRaTests-" + Guid.NewGuid().ToString("N"));

    public CoreCleaningTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each file holds five bytes; a given time sets the file's last write time in UTC.
    /// </summary>
    private string Make(string name, DateTime? writtenUtc = null)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "12345");
        if (writtenUtc is { } when) File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    [Fact]
    public void CleanerRemovesOnlyFilesOlderThanTheRuleSays()
    {
        var now = DateTime.UtcNow;
        var old = Make("old.log", now.AddDays(-3));
        var deep = Make(Path.Combine("sub", "old.tmp"), now.AddDays(-3));
        var fresh = Make("fresh.log");

        // The rule looks three days ahead, when the fresh file is old enough too.
        var later = FileCleaner.Analyze([new CleanRule(_dir, minAge: TimeSpan.FromDays(1))], nowUtc: now.AddDays(3));
        // Three days on, the fresh file is 3 days old too, past the 1-day minimum, so all 3 files
        // match.
        Assert.Equal(3, later.Files.Count);

        // At the real time only the two 3-day-old files qualify, the one in the subfolder
        // included: 2 × 5 = 10 bytes.
        var analysis = FileCleaner.Analyze([new CleanRule(_dir, minAge: TimeSpan.FromDays(1))], nowUtc: now);
        Assert.Equal([old, deep], analysis.Files.Select(f => f.Path).Order());
        Assert.Equal(10, analysis.TotalBytes);

        var result = FileCleaner.Clean(analysis);
        Assert.Equal((2, 10L, 0), (result.FilesDeleted, result.BytesFreed, result.FilesFailed));
        Assert.True(File.Exists(fresh));
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void CleanerKeepsWhatAFilterRefusesOrFailsOnAndNeverCleansAShallowRoot()
    {
        var log = Make("a.log");
        Make("b.txt");
        Make("c.log");

        // The filter picks .log files and throws for c.log; the test expects the throw to keep
        // c.log out, which leaves only a.log.
        var analysis = FileCleaner.Analyze([new CleanRule(_dir, "*", false, files: path =>
            path.EndsWith("c.log") ? throw new IOException("in use") : path.EndsWith(".log"))]);

        Assert.Equal(log, Assert.Single(analysis.Files).Path);
        // A *.log rule rooted at the temp folder itself must yield nothing, whatever that folder
        // holds.
        Assert.Empty(FileCleaner.Analyze([new CleanRule(Path.GetTempPath(), "*.log")]).Files);
    }

    [Fact]
    public void DriverInfGivesTheDateAndVersionDriverVerWrites()
    {
        const string inf = """
            [Version]
            Signature="$WINDOWS NT$"
            Class=Display
            ClassGuid={4D36E968-E325-11CE-BFC1-08002BE10318}
            Provider=%Vendor%
            DriverVer=07/14/2024,31.0.101.5590 ; date first, then version

            [Manufacturer]
            %Vendor%=Models,NTamd64

            [Models.NTamd64]
            %Gpu%=Install, PCI\VEN_8086

            [Strings]
            Vendor="Intel Corporation"
            Gpu="Intel(R) Graphics"
            """;

        var package = InfReader.Parse("oem12.inf", inf);

        // The text after ; on the DriverVer line is dropped; the date is the part before the comma
        // and the version the part after it.
        Assert.Equal(("07/14/2024", "31.0.101.5590"), (package.Date, package.Version));
        // Provider and description resolve %Vendor% and %Gpu% through [Strings], and the class
        // GUID comes back in lower case.
        Assert.Equal(("Intel Corporation", "{4d36e968-e325-11ce-bfc1-08002be10318}", "Intel(R) Graphics"),
            (package.Provider, package.ClassGuid, package.Description));
    }
}
