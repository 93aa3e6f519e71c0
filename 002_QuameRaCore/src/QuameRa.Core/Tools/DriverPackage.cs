namespace QuameRa.Core.Tools;

/// <summary>A driver package in the Windows driver store, as its INF file describes it.</summary>
/// <param name="PublishedName">The name Windows published it under, such as "oem12.inf".</param>
/// <param name="Provider">Who made the package.</param>
/// <param name="Class">The device class name, such as "Display".</param>
/// <param name="ClassGuid">The device class GUID, in lower case.</param>
/// <param name="Date">The driver's date, as DriverVer writes it (mm/dd/yyyy).</param>
/// <param name="Version">The driver's version, as DriverVer writes it.</param>
/// <param name="Description">The first device it is for, or the provider and class.</param>
/// <param name="Devices">Every device it names.</param>
public sealed record DriverPackage(
    string PublishedName, string Provider, string Class, string ClassGuid,
    string Date, string Version, string Description, IReadOnlyList<string> Devices)
{
    /// <summary>The device class name, shown where no better label is known.</summary>
    public string ClassName => Class;
}
