/*
 * Tests small Core helpers with fixed inputs: the .reg text from RegFileWriter, CommandLine.Split
 * and CheckablePath, ByteSize.Format, ProgressClock's text and DriveRanges. Tests that format
 * numbers set the invariant culture first, so the separators are fixed.
 */
using System.Globalization;
using Microsoft.Win32;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

/// <summary>The registry backup text, command-line splitting, sizes, the progress clock and drive ranges.</summary>
public class CoreUtilTests
{
    [Fact]
    public void Reg_file_has_the_header_the_key_and_every_value_kind()
    {
        var writer = new RegFileWriter();
        writer.BeginKey(@"HKEY_CURRENT_USER\Software\Test");
        // The default value is written as @, with its backslashes and quotes escaped.
        writer.WriteValue("", RegistryValueKind.String, @"C:\a ""b""");
        writer.WriteValue("Path", RegistryValueKind.ExpandString, "%A%");
        writer.WriteValue("List", RegistryValueKind.MultiString, new[] { "a", "b" });
        writer.WriteValue("Count", RegistryValueKind.DWord, -1);
        writer.WriteValue("Big", RegistryValueKind.QWord, 1L);
        writer.WriteValue("Bin", RegistryValueKind.Binary, new byte[] { 0xAB, 1 });
        writer.WriteValue("Nothing", RegistryValueKind.None, new byte[] { 2 });
        writer.WriteRawValue("Raw", 0x20, [3, 4]);

        // Expand and multi strings are UTF-16LE hex with terminating nulls, and the multi list
        // ends with an extra null. -1 as a DWord is ffffffff, a QWord is 8 little-endian bytes,
        // and the raw kind number goes into hex(...) written in hex.
        Assert.Equal(
            "Windows Registry Editor Version 5.00\r\n\r\n" +
            "[HKEY_CURRENT_USER\\Software\\Test]\r\n" +
            "@=\"C:\\\\a \\\"b\\\"\"\r\n" +
            "\"Path\"=hex(2):25,00,41,00,25,00,00,00\r\n" +
            "\"List\"=hex(7):61,00,00,00,62,00,00,00,00,00\r\n" +
            "\"Count\"=dword:ffffffff\r\n" +
            "\"Big\"=hex(b):01,00,00,00,00,00,00,00\r\n" +
            "\"Bin\"=hex:ab,01\r\n" +
            "\"Nothing\"=hex(0):02\r\n" +
            "\"Raw\"=hex(20):03,04\r\n\r\n",
            writer.ToString());
    }

    [Fact]
    public void Reg_file_wraps_long_hex_within_80_columns()
    {
        var writer = new RegFileWriter();
        writer.WriteValue("Data", RegistryValueKind.Binary, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        var lines = writer.ToString().Split("\r\n")[1..^2];

        Assert.All(lines, l => Assert.True(l.Length <= 80));
        Assert.All(lines[..^1], l => Assert.EndsWith(",\\", l));
        Assert.All(lines[1..], l => Assert.StartsWith("  ", l));
        // 100 bytes need several lines; rejoining the wrapped lines must give back all 100 bytes
        // in order.
        var bytes = string.Concat(lines.Select(l => l.TrimEnd('\\').Trim())).Split('=')[1]["hex:".Length..].Split(',');
        Assert.Equal(Enumerable.Range(0, 100).Select(i => i.ToString("x2")), bytes);
    }

    [Theory]
    [InlineData(@"""C:\Program Files\App\un.exe"" /S", @"C:\Program Files\App\un.exe", "/S")]
    [InlineData(@"C:\Program Files\App\un.exe /S /x", @"C:\Program Files\App\un.exe", "/S /x")]
    [InlineData(@"C:\Program Files\App\un.exe", @"C:\Program Files\App\un.exe", "")]
    [InlineData(@"MsiExec.exe /X{1234}", "MsiExec.exe", "/X{1234}")]
    [InlineData(@"cmd /c C:\x\y.exe", "cmd", @"/c C:\x\y.exe")]
    [InlineData("  ", "", "")]
    public void Command_line_splits_into_program_and_arguments(string command, string file, string arguments)
    {
        // An unquoted path with spaces still splits after .exe. Without .exe the first word is the
        // program, and blank text gives two empty parts. CheckablePath gives the same program
        // part.
        Assert.Equal((file, arguments), CommandLine.Split(command));
        Assert.Equal(file, command.CheckablePath());
    }

    [Fact]
    public void Checkable_path_of_no_command_is_empty() => Assert.Equal("", ((string?)null).CheckablePath());

    [Fact]
    public void Byte_sizes_read_like_windows()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Below 1,024 a size is written in bytes, singular for 1; 1536 bytes is 1.5 KB.
        Assert.Equal(["0 bytes", "1 byte", "1,023 bytes", "1.5 KB", "10 MB", "123 GB"],
            new[] { 0L, 1, 1023, 1536, 10L << 20, 123L << 30 }.Select(ByteSize.Format));
    }

    [Fact]
    public void Progress_clock_tells_the_time_left_from_the_rate_since_the_first_report()
    {
        var start = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var clock = new ProgressClock(start);
        clock.Report(10, start.AddSeconds(10));
        // After a single report there is no rate yet, so only the elapsed time shows.
        Assert.Equal("0:11 elapsed", clock.Text(start.AddSeconds(11), rough: false));

        clock.Report(30, start.AddSeconds(30));
        // Progress moved 20 units in the 20 s since the first report, which is 1 per second; 70
        // units remain to 100, giving 1:10.
        Assert.Equal("0:30 elapsed · 1:10 left", clock.Text(start.AddSeconds(30), rough: false));
        // At 40 s the same rate still ends at 100 s, which is 60 s away and shown roughly as about
        // 1 min.
        Assert.Equal("0:40 elapsed · about 1 min left", clock.Text(start.AddSeconds(40), rough: true));

        clock.Report(null, start.AddSeconds(41));
        // A null report drops the estimate, and 3723 s is shown with hours as 1:02:03.
        Assert.Equal("1:02:03 elapsed", clock.Text(start.AddSeconds(3723), rough: false));
    }

    [Fact]
    public void Drive_ranges_total_and_list_the_first_places()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        DriveRange[] ranges = [new(3L << 30, 512), new(1L << 20, 1024), new(2L << 30, 512), new(5L << 30, 4)];
        // The total adds the second values: 512 + 1024 + 512 + 4 = 2052.
        Assert.Equal(2052, DriveRanges.Bytes(ranges));
        // Places are listed in ascending order of the first value, at most the given 3, and the
        // rest are counted.
        Assert.Equal("1 MB, 2 GB, 3 GB and 1 more", DriveRanges.Where(ranges, 3));
        Assert.Equal("1 MB", DriveRanges.Where(ranges[1..2], 3));
    }
}
