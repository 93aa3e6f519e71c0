/*
 * Enumerates Windows physical disks and volumes through raw device handles and sorts each disk
 * into a media kind. ListDisks probes PhysicalDrive0 through 63 via ReadDisk. ReadDisk opens each
 * device without access rights, parses the storage device descriptor for model, serial, bus and
 * removability, then asks separately for seek penalty, TRIM and geometry size. Volumes are mapped
 * the other way: ListVolumes walks the OS volume list, and DisksOf maps a volume or drive letter
 * to disk numbers through its extents. StartupDisk and DiskOf build on DisksOf, and the native
 * helpers report failure as null, empty, zero or false.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuameRa.Core.Tools;

/// <summary>
/// A physical disk as the platform sees it: model, serial, size, bus, and the two
/// facts that actually determine its kind. A read failure is null, never a guess.
/// </summary>
/// <param name="TrimEnabled">The disk's advertised TRIM support, when it will say.</param>
public sealed record DiskMedia(
    int Number,
    string Model,
    string Serial,
    long Size,
    int BusType,
    bool? SeekPenalty,
    bool? TrimEnabled,
    bool Removable)
{
    /// <summary>
    /// Derived on each read from the stored bus, seek and removable facts, so TRIM support plays no
    /// part in the kind.
    /// </summary>
    public MediaKind Kind => DriveMedia.Classify(BusType, SeekPenalty, Removable);

    public string KindName => MediaKindText.Name(Kind);

    /// <summary>
    /// SD and MMC buses count as USB here, the same grouping Classify uses for removable flash.
    /// </summary>
    public bool IsUsb => BusType is DriveMedia.BusUsb or DriveMedia.BusSd or DriveMedia.BusMmc;
}

/// <summary>
/// A volume as the OS names it, with the physical disk or disks extent mapping
/// puts it on; several disks means a spanned or striped volume.
/// </summary>
public sealed record VolumeOnDisk(
    string VolumeName,
    IReadOnlyList<string> Paths,
    IReadOnlyList<int> Disks);

/// <summary>Windows' name for what a drive is.</summary>
public static class DriveMedia
{
    /// <summary>
    /// Values of the Windows storage bus type enumeration as the device descriptor reports it; only
    /// these five are named.
    /// </summary>
    public const int BusUsb = 7;
    public const int BusSata = 11;
    public const int BusSd = 12;
    public const int BusMmc = 13;
    public const int BusNvme = 17;

    /// <summary>
    /// NVMe is decided first, even when the seek query went unanswered; otherwise the seek penalty
    /// decides. E.g. bus 7 with seekPenalty false and removable true gives FlashDrive, the same
    /// answer on bus 11 gives Ssd, and null with removable false gives Unknown on any non-NVMe bus.
    /// </summary>
    public static MediaKind Classify(int busType, bool? seekPenalty, bool removable)
    {
        if (busType == BusNvme)
        {
            return MediaKind.NvmeSsd;
        }

        var usb = busType is BusUsb or BusSd or BusMmc;

        /* An answer about moving parts is the only answer about the medium, so it
           outranks the bus. A drive that answers nothing is not a drive we know. */
        return seekPenalty switch
        {
            true => MediaKind.HardDrive,
            false when usb => removable ? MediaKind.FlashDrive : MediaKind.Ssd,
            false => MediaKind.Ssd,
            null when removable && usb => MediaKind.FlashDrive,
            null => MediaKind.Unknown,
        };
    }

    public static List<DiskMedia> ListDisks()
    {
        var disks = new List<DiskMedia>();

        // Numbers 0 through 63 are tried in turn; one that fails to open is skipped, so gaps in
        // the numbering leave no hole in the list, and disks above 63 are not seen.
        for (var number = 0; number < 64; number++)
        {
            if (ReadDisk(number) is { } disk)
            {
                disks.Add(disk);
            }
        }

        return disks;
    }

    public static DiskMedia? ReadDisk(int number)
    {
        // Access 0 opens the device for queries only, which needs no read rights; the handle is
        // closed when the method returns.
        using var handle = Native.Open($@"\\.\PhysicalDrive{number}", 0);
        if (handle.IsInvalid)
        {
            return null;
        }

        var model = "";
        var serial = "";
        var bus = 0;
        var removable = false;

        // The reply is cut to the bytes the driver returned, so the 36-byte floor keeps every
        // field offset read below, up to the bus type at 28, inside it.
        var descriptor = Native.QueryProperty(handle, 0, 1024);
        if (descriptor is { Length: >= 36 })
        {
            // In the storage device descriptor layout, offset 10 is the removable-media flag and
            // offset 28 is the bus type.
            removable = descriptor[10] != 0;
            bus = BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(28));

            // Each string field is stored as a byte offset into the same buffer; zero or an
            // out-of-range offset means absent and yields an empty string, otherwise the text runs
            // to the next NUL or the buffer's end.
            string Str(int at)
            {
                var offset = BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(at));
                if (offset <= 0 || offset >= descriptor.Length)
                {
                    return "";
                }

                var end = Array.IndexOf(descriptor, (byte)0, offset);
                return Encoding.ASCII.GetString(descriptor, offset, (end < 0 ? descriptor.Length : end) - offset).Trim();
            }

            var vendor = Str(12);
            var product = Str(16);
            // Empty parts are dropped, so a missing vendor gives just the product with no leading
            // space; if both are empty, model stays empty and is later shown as Unnamed Drive.
            model = string.Join(" ", new[] { vendor, product }.Where(s => s.Length > 0));
            serial = Str(24);
        }

        /* NVMe's serial is firmware-defined and lives in IDENTIFY, not here. */
        if (bus == BusNvme && Native.NvmeSerial(handle) is { Length: > 0 } nvmeSerial)
        {
            serial = nvmeSerial;
        }

        serial = SerialText.Clean(serial);

        // Seek-penalty and TRIM replies each carry their flag at byte 8; a failed or short reply
        // becomes null, which Classify treats as unknown rather than as false.
        var seekData = Native.QueryProperty(handle, 7, 12);
        var seek = seekData is { Length: >= 9 } ? seekData[8] != 0 : (bool?)null;

        var trimData = Native.QueryProperty(handle, 8, 12);
        var trim = trimData is { Length: >= 9 } ? trimData[8] != 0 : (bool?)null;

        // Native.Size returns 0 on failure, so a zero Size means the geometry could not be read.
        return new DiskMedia(number, ModelText(model), serial, Native.Size(handle), bus, seek, trim, removable);
    }

    /// <summary>A drive with no name still needs one to show.</summary>
    public static string ModelText(string model) =>
        model.Trim() is { Length: > 0 } trimmed ? trimmed : "Unnamed Drive";

    /// <summary>Which physical disks a volume's extents lie on; empty is not a fault.</summary>
    public static IReadOnlyList<int> DisksOf(string root)
    {
        /*  A bare drive letter is opened as its volume device. */
        var path = root.TrimEnd('\\');
        // Only the two-character letter form, such as C: left from C:\ after trimming, is
        // rewritten to \\.\C:; volume GUID paths and device paths pass through unchanged.
        if (path is [_, ':'])
        {
            path = @"\\.\" + path;
        }

        using var handle = Native.Open(path, 0);
        // An unopenable path gives an empty list rather than an error.
        return handle.IsInvalid ? [] : Native.Extents(handle);
    }

    /// <summary>Every volume the OS knows, named by it rather than by a letter.</summary>
    public static List<VolumeOnDisk> ListVolumes()
    {
        var result = new List<VolumeOnDisk>();

        // The 260-character buffer is handed to the volume search, and each name found overwrites
        // it.
        var name = new StringBuilder(260);
        // FindVolumeHandle closes the search when disposed, including on the early return.
        using var find = Native.FindFirstVolumeW(name, name.Capacity);
        if (find.IsInvalid)
        {
            return result;
        }

        // A do-while is used because FindFirstVolumeW already supplied the first name; the loop
        // ends when FindNextVolumeW reports no more names or fails.
        do
        {
            var volume = name.ToString();
            result.Add(new VolumeOnDisk(volume, Native.PathsOf(volume), DisksOf(volume)));
        }
        while (Native.FindNextVolumeW(find, name, name.Capacity));

        return result;
    }

    /// <summary>
    /// The disk holding the system partition, by number, or null. The registry holds
    /// this as a device path; a letter mapping is not ours to guess at.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int? StartupDisk()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup");
            // Only a \Device\ path is accepted; a missing value or any other form gives null.
            if (key?.GetValue("SystemPartition") is not string partition ||
                !partition.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Prefixing GLOBALROOT lets the NT device path be opened through the Win32 namespace;
            // for a volume spread over several disks, the first one listed is returned.
            var disks = DisksOf(@"\\?\GLOBALROOT" + partition);
            return disks.Count > 0 ? disks[0] : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only registry access failures are absorbed here; other exceptions propagate.
            return null;
        }
    }

    /// <summary>A drive has a number once; a volume spanning many or none is not ours.</summary>
    public static DiskMedia? DiskOf(string root) =>
        DisksOf(root) is [var number] ? ReadDisk(number) : null;

    /// <summary>
    /// Thin wrappers over kernel32 device calls; the query helpers return null, empty, zero or
    /// false on failure instead of surfacing an error code.
    /// </summary>
    internal static class Native
    {
        public const uint GenericRead = 0x8000_0000;
        public const uint GenericWrite = 0x4000_0000;
        const uint ShareReadWrite = 3;
        const uint OpenExisting = 3;

        public const uint IoctlStorageQueryProperty = 0x002D_1400;
        public const uint IoctlVolumeGetDiskExtents = 0x0056_0000;
        public const uint IoctlDiskGetLengthInfo = 0x0007_405C;
        public const uint IoctlDiskGetDriveGeometryEx = 0x0007_00A0;
        public const uint IoctlDiskUpdateProperties = 0x0007_0140;
        public const uint IoctlStorageReinitializeMedia = 0x002D_9640;
        public const uint FsctlLockVolume = 0x0009_0018;
        public const uint FsctlDismountVolume = 0x0009_0020;
        public const uint FsctlUnlockVolume = 0x0009_001C;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

        /// <summary>
        /// Trailing backslashes are trimmed because a volume path ending in one names its root
        /// directory rather than the device. Sharing read and write lets the device open while
        /// others hold it.
        /// </summary>
        public static SafeFileHandle Open(string path, uint access, uint flags = 0) =>
            CreateFileW(path.TrimEnd('\\'), access, ShareReadWrite, 0, OpenExisting, flags, 0);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, EntryPoint = "DeviceIoControl")]
        public static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[]? outBuf, int outSize, out int returned, nint overlapped);

        /// <summary>
        /// For control codes that take optional input and return no output; only success is
        /// reported.
        /// </summary>
        public static bool Control(SafeFileHandle h, uint code, byte[]? input = null) =>
            DeviceIoControl(h, code, input, input?.Length ?? 0, null, 0, out _, 0);

        public static byte[]? QueryProperty(SafeFileHandle h, int propertyId, int size)
        {
            // The query holds three ints: property id, query type and a spare parameter. Only the
            // id is written, leaving the query type zero.
            var query = new byte[sizeof(int) * 3];
            BinaryPrimitives.WriteInt32LittleEndian(query, propertyId);

            var output = new byte[size];
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out var returned, 0) ||
                returned <= 0)
            {
                return null;
            }

            // Trimmed to the returned length so that callers' length checks see only what the
            // driver filled.
            return output[..returned];
        }

        public static string? NvmeSerial(SafeFileHandle h)
        {
            // One buffer serves as both request and reply: an 8-byte query header, a 40-byte
            // protocol descriptor, then 4096 bytes for returned data.
            var buffer = new byte[8 + 40 + 4096];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, 49);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), 0);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), 3);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), 1);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16), 1);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(24), 40);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(28), 4096);

            if (!DeviceIoControl(h, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out var returned, 0))
            {
                return null;
            }

            // The reply's data offset at byte 24 is relative to the descriptor at byte 8. E.g. if
            // 40 comes back, data starts at 48 and the serial is read from bytes 52 to 71. A
            // non-positive offset, or a reply too short to reach byte 24 of the data, gives null.
            var protocol = 8 + BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(24));
            if (returned < protocol + 24 || protocol <= 8)
            {
                return null;
            }

            return SerialText.FromIdentify(buffer.AsSpan(protocol + 4, 20));
        }

        public static long Size(SafeFileHandle h)
        {
            var buffer = new byte[256];
            // The geometry block fills the first 24 bytes and the disk size in bytes follows at
            // 24, so fewer than 32 returned bytes means no size; failure gives 0.
            if (!DeviceIoControl(h, IoctlDiskGetDriveGeometryEx, null, 0, buffer, buffer.Length, out var returned, 0) || returned < 32)
            {
                return 0;
            }

            return BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(24));
        }

        public static long Length(SafeFileHandle h)
        {
            var buffer = new byte[8];
            // Returns the length-info byte count, or 0 when the query fails.
            return DeviceIoControl(h, IoctlDiskGetLengthInfo, null, 0, buffer, buffer.Length, out _, 0)
                ? BinaryPrimitives.ReadInt64LittleEndian(buffer)
                : 0;
        }

        public static IReadOnlyList<int> Extents(SafeFileHandle h)
        {
            // Room for an 8-byte header (count plus padding) and 32 extents of 24 bytes each; each
            // extent begins with its disk number.
            var output = new byte[8 + 24 * 32];
            if (!DeviceIoControl(h, IoctlVolumeGetDiskExtents, null, 0, output, output.Length, out _, 0))
            {
                return [];
            }

            // The count is capped at 32 so reads stay inside the buffer, and Distinct folds
            // several extents on one disk, e.g. disk numbers 0, 0, 1 become 0, 1.
            var count = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(output), 32);
            return Enumerable.Range(0, count)
                .Select(i => BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(8 + 24 * i)))
                .Distinct()
                .ToList();
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "FindFirstVolumeW")]
        public static extern FindVolumeHandle FindFirstVolumeW(System.Text.StringBuilder name, int length);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "FindNextVolumeW")]
        public static extern bool FindNextVolumeW(FindVolumeHandle h, System.Text.StringBuilder name, int length);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FindVolumeClose")]
        public static extern bool FindVolumeClose(nint h);

        /// <summary>
        /// Ends a volume search with FindVolumeClose rather than CloseHandle; a handle of zero or
        /// -1 counts as invalid and is not released.
        /// </summary>
        public sealed class FindVolumeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public FindVolumeHandle() : base(true) { }

            protected override bool ReleaseHandle() => FindVolumeClose(handle);
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumePathNamesForVolumeNameW")]
        static extern bool GetVolumePathNamesForVolumeNameW(string volume, char[] names, int length, out int returned);

        /// <summary>Every path a volume is mounted at: a drive letter, or a folder, or none.</summary>
        public static IReadOnlyList<string> PathsOf(string volume)
        {
            var names = new char[1024];
            // The reply is a NUL-separated list ending in a double NUL, and splitting with empty
            // entries removed turns it into paths. A failed call, including one whose buffer is
            // too small, gives an empty list.
            return GetVolumePathNamesForVolumeNameW(volume, names, names.Length, out var returned)
                ? new string(names, 0, Math.Max(0, returned)).Split('\0', StringSplitOptions.RemoveEmptyEntries)
                : [];
        }
    }
}
