using System.Runtime.Versioning;

namespace QuameRa.Core.Tools;

/// <summary>
/// Reads what the Drive Wiper offers: the drives whose free space can be overwritten, and the disks
/// with the reason each one can't be erased, judged by <see cref="DiskGuard"/>.
/// </summary>
public static class DriveWiper
{
    /// <summary>Every ready local drive with a letter, and whether the whole disk under it could be erased.</summary>
    [SupportedOSPlatform("windows")]
    public static List<WipeableDrive> ListDrives()
    {
        var disks = ListDisks();
        var drives = new List<WipeableDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType is not (DriveType.Fixed or DriveType.Removable) || !d.IsReady) continue;
                var under = disks.Where(k => k.Letters.Contains(d.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                var reason = under.Count == 0 ? "QuameRa couldn't tell which disk this drive is on."
                    : under.Select(k => k.Reason).FirstOrDefault(r => r != null);
                drives.Add(new WipeableDrive(d.Name, d.VolumeLabel, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace,
                    d.DriveType, reason == null, reason ?? "")
                {
                    Kind = under.Count == 1 ? under[0].Kind : MediaKind.Unknown,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return drives;
    }

    /// <summary>Every disk Windows sees, each with the reason it can't be erased, or none.</summary>
    [SupportedOSPlatform("windows")]
    public static List<WipeDisk> ListDisks() =>
        DiskGuard.Judge(DriveMedia.ListDisks(), DriveMedia.ListVolumes(), DriveMedia.StartupDisk(), Kept(),
            DriveMedia.DisksOf, PageFileReason);

    /// <summary>The drives that must stay: Windows, QuameRa itself, the user folder and the programs.</summary>
    private static IEnumerable<KeptDrive> Kept()
    {
        KeptDrive Of(string folder, string holds, string reason) =>
            new(Path.GetPathRoot(folder) ?? "", holds, reason);

        yield return Of(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Windows", "Windows is installed on this drive.");
        yield return Of(AppContext.BaseDirectory, "QuameRa", "QuameRa is running from this drive.");
        yield return Of(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "your user folder", "Your user folder is on this drive.");
        foreach (var programs in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                     .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            yield return Of(programs, "your programs", "Programs are installed on this drive.");
    }

    /// <summary>A drive Windows pages memory to is in use even when nothing else on it is.</summary>
    private static string? PageFileReason(string root) =>
        File.Exists(Path.Combine(root, "pagefile.sys")) ? "Windows keeps its page file on this drive." : null;
}
