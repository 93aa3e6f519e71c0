namespace QuameRa.Core.Tools;

/// <summary>A folder or registry key a driver leaves behind, relative to where it lives.</summary>
/// <param name="Root">Where it lives: the name of an <see cref="Environment.SpecialFolder"/> (such as
/// "LocalApplicationData"), "LocalLow", "SystemDrive", or the hive "HKCU" or "HKLM" for a registry key.</param>
/// <param name="Relative">The path below that root.</param>
public sealed record DriverLeftover(string Root, string Relative);
