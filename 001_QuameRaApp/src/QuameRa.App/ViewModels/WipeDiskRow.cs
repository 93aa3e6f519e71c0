/*
 * Row models for two lists: disks offered for wiping and drive-check results. WipeDiskRow wraps a
 * WipeDisk, can be checked only when the disk allows wiping, and derives an explanation from the
 * chosen method name. DriveCheckRow exposes a result's tone and whether it has reasons.
 */
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class WipeDiskRow : ObservableObject
{
    public WipeDiskRow(WipeDisk disk) => Disk = disk;

    public WipeDisk Disk { get; }
    public bool CanWipe => Disk.CanWipe;
    public string Size => ByteSize.Format(Disk.Size);

    private bool _isChecked;
    /// <summary>
    /// Checking a disk that cannot be wiped stores false, so the box stays clear.
    /// </summary>
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value && CanWipe); }

    private string _method = "";
    /// <summary>
    /// MethodTip is notified on every assignment, even when Set found no change.
    /// </summary>
    public string Method { get => _method; set { Set(ref _method, value); OnPropertyChanged(nameof(MethodTip)); } }

    /// <summary>
    /// SecureEraseName is matched with a when clause rather than as a case label. Any other name
    /// gets the generic overwrite text with the name inserted.
    /// </summary>
    public string MethodTip => Method switch
    {
        "Partition Data Only" => "Only the partition data is removed. " +
            "The drive looks empty, but the old files could still be recovered.",
        _ when Method == WiperViewModel.SecureEraseName => "The drive runs its own built-in secure erase. " +
            "It wipes the data, not the drive's firmware, so the drive keeps working. " +
            "If the drive doesn't offer one, it's overwritten with random data instead.",
        _ => $"Every part of the drive is overwritten ({Method}).",
    };

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }
}

public sealed class DriveCheckRow
{
    public DriveCheckRow(string drive, DriveCheckResult result)
    {
        Drive = drive;
        Result = result;
    }

    public string Drive { get; }
    public DriveCheckResult Result { get; }
    public string Tone => Result.Tone;
    /// <summary>
    /// True when the result has at least one reason to show.
    /// </summary>
    public bool HasReasons => Result.Reasons.Count > 0;
}
