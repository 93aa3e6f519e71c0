/*
 * Builds the detailed system listing as a flat list of facts, each tagged with its section name
 * and, where a section covers several things, the item it belongs to. Collect walks a fixed table
 * of section readers in order, keeps each reader's non-empty facts and logs and skips a section
 * that throws one of the Windows, WMI or access errors it catches. The readers are lazy iterators
 * that pull rows through Query, registry values through Machine and memory figures through
 * GlobalMemoryStatusEx. The helpers at the end turn those raw values into display text, giving an
 * empty string for anything missing so that Collect drops it.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using QuameRa.Core.Util;

namespace QuameRa.Core.Tools;

/// <summary>
/// The detailed listing behind System Information's Advanced tab and the saved report: every area of
/// the PC as its own section, read one section at a time from the registry, WMI and Windows' memory
/// status.
/// </summary>
public static partial class SystemDetails
{
    /// <summary>
    /// The standard WMI namespace, used by every section except the physical disk list.
    /// </summary>
    private const string Cim = @"root\cimv2";
    /// <summary>
    /// The namespace that holds MSFT_PhysicalDisk, used only by StorageFacts.
    /// </summary>
    private const string Storage = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// Sequential layout so the fields line up with the native structure GlobalMemoryStatusEx
    /// fills; the order and types of the fields must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>
    /// Source-generated P/Invoke; the bool return is marshalled from the native BOOL, and false
    /// means the memory figures weren't filled in.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// Every section in a fixed order. Before each one, <paramref name="progress"/> hears its name, how
    /// many are done and how many there are; at the end it hears an empty name. A section Windows won't
    /// answer for is left out rather than ending the listing; cancelling stops at the next section.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<SystemFact> Collect(Action<string, int, int> progress, CancellationToken ct)
    {
        // The order here is the order of the sections in the output and in the progress reports; a
        // new section is added by giving it a name and a reader that takes that name as its group.
        var sections = new (string Group, Func<string, IEnumerable<SystemFact>> Read)[]
        {
            ("Operating System", Windows),
            ("Processor", Processor),
            ("Memory", MemoryFacts),
            ("Motherboard and Firmware", Board),
            ("Graphics", Graphics),
            ("Storage", StorageFacts),
            ("Network", Network),
            ("Sound", Sound),
            ("Performance", Performance),
            ("Devices", Devices),
            ("Drivers", Drivers),
        };
        // Facts from all sections in one list, each section's entries kept together in reader
        // order.
        var facts = new List<SystemFact>();
        for (var i = 0; i < sections.Length; i++)
        {
            // Cancelling throws between sections rather than returning a partial list; a section
            // already running is finished first.
            ct.ThrowIfCancellationRequested();
            // i counts the sections already done, so the first report is (name, 0, 11).
            progress(sections[i].Group, i, sections.Length);
            try
            {
                // Enumerating runs the lazy reader here, inside the try, so its queries fail
                // inside the catch. ToList makes a section all or nothing: a reader that throws
                // halfway adds none of its facts. Facts with an empty value are dropped, which
                // lets readers yield "" for anything missing.
                facts.AddRange(sections[i].Read(sections[i].Group).Where(f => f.Value.Length > 0).ToList());
            }
            catch (Exception ex) when (ex is ManagementException or COMException or SecurityException
                                            or UnauthorizedAccessException or IOException)
            {
                // The section is skipped and only written to the activity log; the following
                // sections still run.
                ActivityLog.Write("System Information", $"{sections[i].Group} couldn't be read: {ex.Message}");
            }
        }
        // The final report uses an empty name with done equal to total, e.g. ("", 11, 11).
        progress("", sections.Length, sections.Length);
        return facts;
    }

    /// <summary>
    /// One set of facts per Win32_OperatingSystem row; Computer Name and User Name are added even
    /// when WMI returns no rows.
    /// </summary>
    private static IEnumerable<SystemFact> Windows(string g)
    {
        const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        foreach (var os in Query("SELECT Caption, Version, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime, SystemDrive, WindowsDirectory, Locale, RegisteredUser FROM Win32_OperatingSystem", Cim))
        {
            yield return new(g, "Name", Clean(Text(os, "Caption")) ?? "");
            yield return new(g, "Version", Machine(nt, "DisplayVersion") ?? "");
            // Joins the WMI build number with the registry's UBR, e.g. "22631" and "3007" give
            // "22631.3007"; without UBR it stays "22631", and a missing build number concatenates
            // as empty.
            yield return new(g, "Build", Text(os, "BuildNumber") + (Machine(nt, "UBR") is { } ubr ? "." + ubr : ""));
            yield return new(g, "Edition", Machine(nt, "EditionID") ?? "");
            yield return new(g, "Architecture", Text(os, "OSArchitecture") ?? "");
            yield return new(g, "Installed", Date(os, "InstallDate"));
            yield return new(g, "Last Started", Date(os, "LastBootUpTime"));
            yield return new(g, "Windows Folder", Text(os, "WindowsDirectory") ?? "");
            yield return new(g, "Registered To", Text(os, "RegisteredUser") ?? "");
        }
        yield return new(g, "Computer Name", Environment.MachineName);
        yield return new(g, "User Name", Environment.UserName);
    }

    /// <summary>
    /// Each processor's facts carry its DeviceID as the item, so machines with several sockets list
    /// them apart.
    /// </summary>
    private static IEnumerable<SystemFact> Processor(string g)
    {
        foreach (var cpu in Query("SELECT DeviceID, Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, VirtualizationFirmwareEnabled FROM Win32_Processor", Cim))
        {
            var item = Text(cpu, "DeviceID") ?? "";
            yield return new(g, "Name", Clean(Text(cpu, "Name")) ?? "", item);
            yield return new(g, "Manufacturer", Text(cpu, "Manufacturer") ?? "", item);
            yield return new(g, "Cores", Text(cpu, "NumberOfCores") ?? "", item);
            yield return new(g, "Logical Processors", Text(cpu, "NumberOfLogicalProcessors") ?? "", item);
            // MaxClockSpeed is in MHz: 3600 becomes "3.60 GHz" in the current culture's number
            // format.
            yield return new(g, "Top Speed", Number(cpu, "MaxClockSpeed") is { } mhz ? $"{mhz / 1000.0:0.00} GHz" : "", item);
            // The cache sizes are in KiB, so they are multiplied by 1024 for Bytes; a missing
            // value stays null through the multiplication and yields "".
            yield return new(g, "L2 Cache", Bytes(Number(cpu, "L2CacheSize") * 1024), item);
            yield return new(g, "L3 Cache", Bytes(Number(cpu, "L3CacheSize") * 1024), item);
            yield return new(g, "Virtualization", YesNo(cpu, "VirtualizationFirmwareEnabled", "On", "Off"), item);
        }
    }

    /// <summary>
    /// System-wide figures come first from the native call, then one group of facts per installed
    /// module.
    /// </summary>
    private static IEnumerable<SystemFact> MemoryFacts(string g)
    {
        // The call requires Length set to the structure's size before it runs.
        var s = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref s))
        {
            yield return new(g, "Installed", Bytes((long)s.TotalPhys));
            yield return new(g, "Available", Bytes((long)s.AvailPhys));
            yield return new(g, "In Use", $"{s.MemoryLoad}%");
            yield return new(g, "Commit Limit", Bytes((long)s.TotalPageFile));
            yield return new(g, "Commit Available", Bytes((long)s.AvailPageFile));
        }
        foreach (var m in Query("SELECT DeviceLocator, BankLabel, Capacity, Speed, Manufacturer, PartNumber FROM Win32_PhysicalMemory", Cim))
        {
            // A module is named by its slot, then its bank label, then plain "Module" when both
            // are blank.
            var item = Clean(Text(m, "DeviceLocator")) ?? Clean(Text(m, "BankLabel")) ?? "Module";
            yield return new(g, "Size", Bytes(Number(m, "Capacity")), item);
            yield return new(g, "Speed", Number(m, "Speed") is > 0 and var mts ? $"{mts} MT/s" : "", item);
            yield return new(g, "Manufacturer", Clean(Text(m, "Manufacturer")) ?? "", item);
            yield return new(g, "Part Number", Clean(Text(m, "PartNumber")) ?? "", item);
        }
    }

    /// <summary>
    /// Maker and model, baseboard, firmware, then Secure Boot from the registry.
    /// </summary>
    private static IEnumerable<SystemFact> Board(string g)
    {
        foreach (var pc in Query("SELECT Manufacturer, Model, SystemType FROM Win32_ComputerSystem", Cim))
        {
            yield return new(g, "PC Maker", Clean(Text(pc, "Manufacturer")) ?? "");
            yield return new(g, "PC Model", Clean(Text(pc, "Model")) ?? "");
        }
        foreach (var b in Query("SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard", Cim))
        {
            // A null part interpolates as empty and Trim removes the leftover space, so one
            // missing half still reads cleanly and two missing halves give "" and are dropped.
            yield return new(g, "Motherboard", $"{Clean(Text(b, "Manufacturer"))} {Clean(Text(b, "Product"))}".Trim());
            yield return new(g, "Motherboard Serial Number", Clean(Text(b, "SerialNumber")) ?? "");
        }
        foreach (var bios in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS", Cim))
        {
            yield return new(g, "Firmware", $"{Clean(Text(bios, "Manufacturer"))} {Clean(Text(bios, "SMBIOSBIOSVersion"))}".Trim());
            yield return new(g, "Firmware Date", Date(bios, "ReleaseDate", "d"));
            yield return new(g, "PC Serial Number", Clean(Text(bios, "SerialNumber")) ?? "");
        }
        var secureBoot = Machine(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        // Any value other than "1" or "0", including a missing key, shows as "Not Supported".
        yield return new(g, "Secure Boot", secureBoot switch { "1" => "On", "0" => "Off", _ => "Not Supported" });
    }

    /// <summary>
    /// One group per video controller, named after the adapter.
    /// </summary>
    private static IEnumerable<SystemFact> Graphics(string g)
    {
        foreach (var v in Query("SELECT Name, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController", Cim))
        {
            var item = Clean(Text(v, "Name")) ?? "Display Adapter";
            yield return new(g, "Memory", Number(v, "AdapterRAM") is > 0 and var ram ? Bytes(ram) : "", item);
            yield return new(g, "Driver Version", Text(v, "DriverVersion") ?? "", item);
            yield return new(g, "Driver Date", Date(v, "DriverDate", "d"), item);
            // Resolution appears only when both dimensions are positive, e.g. "1920 × 1080 at 144
            // Hz"; the rate suffix is added only when the rate is above 1.
            if (Number(v, "CurrentHorizontalResolution") is > 0 and var w && Number(v, "CurrentVerticalResolution") is > 0 and var h)
                yield return new(g, "Resolution", $"{w} × {h}" + (Number(v, "CurrentRefreshRate") is > 1 and var hz ? $" at {hz} Hz" : ""), item);
        }
    }

    /// <summary>
    /// Physical disks first, named like "Disk 0: name", then logical volumes named like "Drive C:".
    /// </summary>
    private static IEnumerable<SystemFact> StorageFacts(string g)
    {
        foreach (var d in Query("SELECT DeviceId, FriendlyName, SerialNumber, FirmwareVersion, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk", Storage))
        {
            var item = $"Disk {Text(d, "DeviceId")}: {Clean(Text(d, "FriendlyName")) ?? "Disk"}";
            // The media and bus type numbers are turned into text by IntegrityCheck.TypeName.
            yield return new(g, "Type", IntegrityCheck.TypeName(Number(d, "MediaType"), Number(d, "BusType")), item);
            yield return new(g, "Size", Bytes(Number(d, "Size")), item);
            yield return new(g, "Health", Health(Number(d, "HealthStatus")) ?? "Unknown", item);
            yield return new(g, "Firmware", Clean(Text(d, "FirmwareVersion")) ?? "", item);
            yield return new(g, "Serial Number", Clean(Text(d, "SerialNumber")) ?? "", item);
        }
        foreach (var v in Query("SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3", Cim))
        {
            var item = "Drive " + Text(v, "DeviceID");
            yield return new(g, "Label", Clean(Text(v, "VolumeName")) ?? "", item);
            yield return new(g, "File System", Text(v, "FileSystem") ?? "", item);
            yield return new(g, "Size", Bytes(Number(v, "Size")), item);
            yield return new(g, "Free", Bytes(Number(v, "FreeSpace")), item);
        }
    }

    /// <summary>
    /// Only adapters with IP enabled are listed, each named by its description.
    /// </summary>
    private static IEnumerable<SystemFact> Network(string g)
    {
        foreach (var n in Query("SELECT Description, MACAddress, IPAddress, DefaultIPGateway, DNSServerSearchOrder, DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", Cim))
        {
            var item = Clean(Text(n, "Description")) ?? "Adapter";
            yield return new(g, "MAC Address", Text(n, "MACAddress") ?? "", item);
            // Address columns are string arrays; List joins them, e.g. two addresses become "a,
            // b".
            yield return new(g, "IP Addresses", List(n, "IPAddress"), item);
            yield return new(g, "Gateway", List(n, "DefaultIPGateway"), item);
            yield return new(g, "DNS Servers", List(n, "DNSServerSearchOrder"), item);
            yield return new(g, "Address From", YesNo(n, "DHCPEnabled", "DHCP", "Set by hand"), item);
        }
    }

    /// <summary>
    /// One fact per sound device, with the device name as the label and "maker (status)" as the
    /// value; TrimStart removes the leading space when the maker is missing.
    /// </summary>
    private static IEnumerable<SystemFact> Sound(string g) =>
        Query("SELECT Name, Manufacturer, Status FROM Win32_SoundDevice", Cim)
            .Select(s => new SystemFact(g, Clean(Text(s, "Name")) ?? "Sound Device",
                $"{Clean(Text(s, "Manufacturer"))} ({Text(s, "Status") ?? "Unknown"})".TrimStart()));

    private static IEnumerable<SystemFact> Performance(string g)
    {
        // TickCount64 counts milliseconds since the system started.
        yield return new(g, "Up Time", SystemReport.Uptime(TimeSpan.FromMilliseconds(Environment.TickCount64)));
        foreach (var cpu in Query("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'", Cim))
            yield return new(g, "Processor in Use", Number(cpu, "PercentProcessorTime") is { } pct ? $"{pct}%" : "");
        foreach (var sys in Query("SELECT Processes, Threads FROM Win32_PerfFormattedData_PerfOS_System", Cim))
        {
            yield return new(g, "Processes", Text(sys, "Processes") ?? "");
            yield return new(g, "Threads", Text(sys, "Threads") ?? "");
        }
        // Page file sizes are reported in MiB, so they are multiplied by 1024 × 1024 before
        // formatting.
        foreach (var page in Query("SELECT Name, AllocatedBaseSize, CurrentUsage FROM Win32_PageFileUsage", Cim))
            yield return new(g, "Page File " + Text(page, "Name"),
                $"{Bytes(Number(page, "CurrentUsage") * 1024 * 1024)} used of {Bytes(Number(page, "AllocatedBaseSize") * 1024 * 1024)}");
    }

    /// <summary>
    /// Devices without a name are skipped. The rest are sorted by class (a missing class sorts
    /// under "~") and then by name, with the class as the item. A positive ConfigManagerErrorCode
    /// is shown as a problem in place of the status.
    /// </summary>
    private static IEnumerable<SystemFact> Devices(string g) =>
        Query("SELECT Name, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity", Cim)
            .Where(d => Clean(Text(d, "Name")) is not null)
            .OrderBy(d => Text(d, "PNPClass") ?? "~").ThenBy(d => Text(d, "Name"))
            .Select(d => new SystemFact(g, Clean(Text(d, "Name"))!,
                Number(d, "ConfigManagerErrorCode") is > 0 and var code ? $"Problem (code {code})" : Text(d, "Status") ?? "Unknown",
                Text(d, "PNPClass") ?? "Other"));

    /// <summary>
    /// Only drivers with both a device name and a version are listed; the value is the version
    /// followed by the provider and date, omitting whichever of those two is empty.
    /// </summary>
    private static IEnumerable<SystemFact> Drivers(string g) =>
        Query("SELECT DeviceName, DeviceClass, DriverVersion, DriverProviderName, DriverDate FROM Win32_PnPSignedDriver", Cim)
            .Where(d => Clean(Text(d, "DeviceName")) is not null && Text(d, "DriverVersion") is not null)
            .OrderBy(d => Text(d, "DeviceClass") ?? "~").ThenBy(d => Text(d, "DeviceName"))
            .Select(d => new SystemFact(g, Clean(Text(d, "DeviceName"))!,
                $"{Text(d, "DriverVersion")} ({string.Join(", ", new[] { Clean(Text(d, "DriverProviderName")), Date(d, "DriverDate", "d") }.Where(p => !string.IsNullOrEmpty(p)))})",
                Text(d, "DeviceClass") ?? "Other"));

    /// <summary>A value under HKEY_LOCAL_MACHINE as text; null when it can't be read.</summary>
    [SupportedOSPlatform("windows")]
    private static string? Machine(string key, string value)
    {
        // A missing key makes OpenSubKey return null, which ?. carries through to a null result.
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(value)?.ToString();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // An access or I/O failure is treated the same as a missing value.
            return null;
        }
    }

    /// <summary>A WMI date column in local time; empty when missing or unreadable.</summary>
    private static string Date(Dictionary<string, object?> row, string name, string format = "g")
    {
        // The WMI value is a DMTF date string converted to local time; "g" gives date and time,
        // and callers pass "d" for the date alone.
        try
        {
            return Text(row, name) is { Length: > 0 } wmi
                ? ManagementDateTimeConverter.ToDateTime(wmi).ToString(format, CultureInfo.CurrentCulture)
                : "";
        }
        catch (ArgumentOutOfRangeException)
        {
            // A date string the converter rejects as out of range gives "" rather than failing the
            // section.
            return "";
        }
    }

    /// <summary>
    /// Null, zero and negative sizes give "", so the fact is dropped by Collect's filter.
    /// </summary>
    private static string Bytes(long? bytes) => bytes is > 0 and var b ? ByteSize.Format(b) : "";

    /// <summary>
    /// Only a real boolean is shown; a missing or non-boolean value gives "".
    /// </summary>
    private static string YesNo(Dictionary<string, object?> row, string name, string yes, string no) =>
        row.GetValueOrDefault(name) is bool on ? (on ? yes : no) : "";

    /// <summary>An array column (addresses, servers) as one comma-separated value.</summary>
    private static string List(Dictionary<string, object?> row, string name) =>
        row.GetValueOrDefault(name) is string[] values ? string.Join(", ", values) : Text(row, name) ?? "";
}
