namespace QuameRa.Core.Tools;

/// <summary>
/// The method used to wipe data.
/// </summary>
public enum WipeMethod
{
    /// <summary>One pass of zeros.</summary>
    Zeros = 0,
    /// <summary>The 3-pass DoD method.</summary>
    Dod3 = 1,
    /// <summary>The 7-pass DoD method.</summary>
    Dod7 = 2,
    /// <summary>30 passes.</summary>
    Pass30 = 3,
    /// <summary>The drive's own firmware erase.</summary>
    Firmware = 4,
}
