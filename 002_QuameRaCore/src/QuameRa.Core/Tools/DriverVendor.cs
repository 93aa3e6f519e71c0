namespace QuameRa.Core.Tools;

/// <summary>
/// The hardware makers whose drivers the tools know.
/// </summary>
public enum DriverVendor
{
    /// <summary>AMD.</summary>
    Amd = 0,
    /// <summary>Intel.</summary>
    Intel = 1,
    /// <summary>NVIDIA.</summary>
    Nvidia = 2,
    /// <summary>Realtek.</summary>
    Realtek = 3,
}
