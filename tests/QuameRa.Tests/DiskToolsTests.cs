/*
 * Tests the disk tools with real temp folders and fixed data: DiskAnalyzer's folder totals,
 * Treemap's tile layout and FreeSpaceWiper's passes. It also covers WipeMethods' pass lists, its
 * level choice and its diskpart script, DiskGuard's judgment of which disks may be wiped, and
 * DriveOptimizer's reading of defrag output.
 */
using QuameRa.Core.Tools;

namespace QuameRa.Tests;

/// <summary>The Disk Analyzer's scan and treemap, the Drive Wiper's passes, diskpart script, free-space wipe
/// and disk guard, and the reading of defrag's analysis.</summary>
public class DiskToolsTests
{
    private static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "QuameRaDiskTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void Folder_scan_totals_by_folder_and_kind_and_keeps_the_largest_files()
    {
        var root = TempFolder();
        try
        {
            Write(Path.Combine(root, "p.jpg"), 5000);
            Write(Path.Combine(root, "s", "v.mp4"), 7000);
            Write(Path.Combine(root, "s", "t", "d.txt"), 100);

            var scan = DiskAnalyzer.Scan([(root, null)]);

            var top = scan.Root;
            // 5000 + 7000 + 100 = 12100 bytes in 3 files; the 2 folders are s and s\t, and the
            // root itself is not counted.
            Assert.Equal((12100L, 3L, 2L), (top.Bytes, top.Files, top.Folders));
            // Kinds follow the extensions: .mp4 counts as videos, .jpg as pictures and .txt as
            // documents.
            Assert.Equal(7000, top.KindBytes[(int)FileKind.Videos]);
            Assert.Equal(5000, top.KindBytes[(int)FileKind.Pictures]);
            Assert.Equal(100, top.KindBytes[(int)FileKind.Documents]);
            Assert.Equal("s", top.Children[0].Name);
            // A child's total includes its nested folders: s holds 7000 plus the 100 in t.
            Assert.Equal(7100, top.Children[0].Bytes);
            // The largest files run from biggest down across all depths, while FilesIn gives only
            // the files directly inside a folder.
            Assert.Equal(["v.mp4", "p.jpg", "d.txt"], scan.LargestFiles.Select(f => f.Name));
            Assert.Equal(["p.jpg"], DiskAnalyzer.FilesIn(top).Select(f => f.Name));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Treemap_covers_the_board_with_one_tile_per_size()
    {
        // The sizes add up to 24, the area of the 6 × 4 board, so each tile's area equals its
        // size; the 0 gets no tile, which leaves 7.
        var tiles = Treemap.Layout([6, 6, 4, 3, 2, 2, 1, 0], 0, 0, 6, 4);

        Assert.Equal(7, tiles.Count);
        Assert.Equal(24, tiles.Sum(t => t.Width * t.Height), 6);
        // The small margin allows for floating-point rounding at the edges.
        Assert.All(tiles, t => Assert.True(t.X >= 0 && t.Y >= 0 && t.X + t.Width <= 6.000001 && t.Y + t.Height <= 4.000001));
        Assert.Equal(6, tiles[0].Width * tiles[0].Height, 6);
    }

    [Fact]
    public void Free_space_wipe_writes_up_to_the_limit_each_pass_and_leaves_nothing_behind()
    {
        var root = TempFolder();
        try
        {
            // Each of the three passes stops at the 8 MiB limit, so 24 MiB are written in all, and
            // the folder is empty afterwards.
            var written = FreeSpaceWiper.Wipe(root, 3, () => 0, limitBytes: 8L << 20);

            Assert.Equal(3 * (8L << 20), written);
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));
            Assert.Throws<ArgumentOutOfRangeException>(() => FreeSpaceWiper.Wipe(root, 0, () => 0));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Each_method_and_level_runs_its_own_passes()
    {
        string Fills(WipeMethod m) => string.Join(",", WipeMethods.Passes(m).Select(p => p.Name));

        Assert.Equal("Zeros", Fills(WipeMethod.Zeros));
        Assert.Equal("Zeros,Ones,Random Data", Fills(WipeMethod.Dod3));
        Assert.Equal("Zeros,Ones,Random Data,Random Data,Zeros,Ones,Random Data", Fills(WipeMethod.Dod7));
        // Firmware has no software passes, and ForCount(7) gives the same list as Dod7.
        Assert.Equal(30, WipeMethods.Passes(WipeMethod.Pass30).Count);
        Assert.Empty(WipeMethods.Passes(WipeMethod.Firmware));
        Assert.Equal(WipeMethods.Passes(WipeMethod.Dod7), WipeMethods.ForCount(7));

        // ForLevel weighs the level against the media. Quick on a hard drive gives no method, and
        // Thorough on a hard drive gives Zeros despite the chosen Dod7. Secure on a flash drive
        // keeps the chosen method, and Thorough on an NVMe drive gives Firmware.
        Assert.Null(WipeMethods.ForLevel(WipeLevel.Quick, MediaKind.HardDrive, WipeMethod.Dod7));
        Assert.Equal(WipeMethod.Zeros, WipeMethods.ForLevel(WipeLevel.Thorough, MediaKind.HardDrive, WipeMethod.Dod7));
        Assert.Equal(WipeMethod.Dod7, WipeMethods.ForLevel(WipeLevel.Secure, MediaKind.FlashDrive, WipeMethod.Dod7));
        Assert.Equal(WipeMethod.Firmware, WipeMethods.ForLevel(WipeLevel.Thorough, MediaKind.NvmeSsd, WipeMethod.Zeros));
    }

    [Fact]
    public void Diskpart_script_cleans_and_formats_with_a_safe_label()
    {
        var fat = WipeMethods.DiskpartScript(2, new DiskFormat("FAT32", false, "my drive!"));
        // With the false flag the disk is converted to MBR, and the label is upper-cased with the
        // ! dropped.
        Assert.Equal(["rescan", "select disk 2", "attributes disk clear readonly noerr", "online disk noerr", "clean",
            "convert mbr noerr", "create partition primary", "format fs=fat32 quick label=\"MY DRIVE\"", "assign noerr"], fat);

        // With the true flag the disk is converted to GPT, and a 40-character label is cut to 32.
        var ntfs = WipeMethods.DiskpartScript(3, new DiskFormat("NTFS", true, new string('a', 40)));
        Assert.Contains("convert gpt", ntfs);
        Assert.Contains($"format fs=ntfs quick label=\"{new string('a', 32)}\"", ntfs);
        // A label with no usable characters is left off the format line entirely.
        Assert.Contains("format fs=exfat quick", WipeMethods.DiskpartScript(3, new DiskFormat("exFAT", true, "#?")));
        // With no format given, the script ends at clean.
        Assert.Equal("clean", WipeMethods.DiskpartScript(4, null)[^1]);
    }

    [Fact]
    public void Disk_guard_never_offers_the_windows_disk_or_a_disk_it_cannot_place()
    {
        DiskMedia[] disks =
        [
            new(0, "Samsung SSD", "S1", 500L << 30, DriveMedia.BusNvme, false, true, false),
            new(1, "USB Stick", "U1", 32L << 30, DriveMedia.BusUsb, null, null, true),
        ];
        VolumeOnDisk[] volumes = [new(@"\\?\Volume{a}\", [@"C:\"], [0]), new(@"\\?\Volume{b}\", [@"E:\"], [1])];
        KeptDrive windows = new(@"C:\", "Windows", "Windows is installed on this drive.");

        // Disk 0 is the startup disk, so its reason is that Windows starts from it rather than the
        // kept drive's own text. The USB disk holding E: is a removable flash drive and may be
        // wiped.
        var rows = DiskGuard.Judge(disks, volumes, 0, [windows], _ => [], _ => null);
        Assert.Equal("Windows starts from this drive.", rows[0].Reason);
        Assert.True(rows[1].CanWipe);
        Assert.Equal((MediaKind.FlashDrive, true, @"E:\"), (rows[1].Kind, rows[1].Removable, rows[1].Letters.Single()));

        // When the startup disk is unknown, every disk gets StartupUnknown.
        Assert.All(DiskGuard.Judge(disks, volumes, null, [], _ => [], _ => null), r => Assert.Equal(DiskGuard.StartupUnknown, r.Reason));
        // A kept drive F: that no volume holds blocks disk 1 too, with CouldNotPlace.
        var lost = DiskGuard.Judge(disks, volumes, 0, [new(@"F:\", "your programs", "")], _ => [], _ => null);
        Assert.Equal(DiskGuard.CouldNotPlace("your programs"), lost[1].Reason);
    }

    [Fact]
    public void Defrag_analysis_gives_the_percent_fragmented()
    {
        string[] output =
        [
            "Microsoft Drive Optimizer", "Invoking analysis on (D:)...", "Analysis:  100% complete.",
            "The operation completed successfully.", "Post Defragmentation Report:", "Volume Information:",
            "Volume size                 = 931.51 GB", "Free space                  = 412.20 GB",
            "Fragmented files            = 1234", "Total fragmented space      = 12%",
            "You should defragment this volume.",
        ];

        // The percent is read from the Total fragmented space line, and output without the report
        // gives null.
        Assert.Equal(12, DriveOptimizer.Fragmented(output));
        Assert.Null(DriveOptimizer.Fragmented(output[..4]));
        // A hard drive gets a defragment; a flash drive needs nothing.
        Assert.Equal(OptimizeAction.Defragment, DriveOptimizer.ActionFor(MediaKind.HardDrive));
        Assert.Equal(OptimizeAction.NotNeeded, DriveOptimizer.ActionFor(MediaKind.FlashDrive));
    }
}
