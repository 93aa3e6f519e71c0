namespace QuameRa.Core.Tools;

/// <summary>A graphics adapter (or a maker's sound card) Windows has a driver installed for.</summary>
/// <param name="Name">The device's name, such as "NVIDIA GeForce RTX 4070".</param>
/// <param name="Vendor">Whose driver it takes, or null for a maker the Driver Cleaner doesn't know.</param>
/// <param name="Provider">Who made the installed driver.</param>
/// <param name="DriverVersion">The installed driver's version, or "".</param>
/// <param name="DriverDate">The installed driver's date, or "".</param>
public sealed record GraphicsAdapter(string Name, DriverVendor? Vendor, string Provider, string DriverVersion, string DriverDate);
