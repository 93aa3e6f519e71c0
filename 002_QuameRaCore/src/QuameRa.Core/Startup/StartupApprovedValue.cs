namespace QuameRa.Core.Startup;

/// <summary>
/// The <c>StartupApproved</c> values Windows reads to decide whether a startup entry runs. Kept as
/// pure data handling, with no registry access, so the layout can be tested on all platforms
/// rather than only where the registry exists.
///
/// The first byte is the enabled flag: 02 (or 06) means enabled, 03 (or 07) means disabled, zero
/// means the user has not decided and the entry's own state decides. When disabled, the last
/// eight bytes hold the FILETIME of when it was switched off.
/// </summary>
public static class StartupApprovedValue
{
    /// <summary>
    /// Whether an existing value says the entry is enabled. Empty, a run of zeroes (the user has
    /// not decided), and any first byte with its lowest bit clear all count as enabled.
    /// </summary>
    public static bool IsEnabled(byte[]? data) => data is null || data.Length == 0 || (data[0] & 1) == 0;

    /// <summary>
    /// The value to write when switching an entry on or off: 12 bytes that start with the flag and,
    /// when disabling, the FILETIME time of switching off.
    /// </summary>
    public static byte[] Create(bool enabled, DateTime? whenUtc = null)
    {
        // The value is always 12 bytes. Bytes 1 to 3 stay zero, and bytes 4 to 11 hold the
        // FILETIME when disabling.
        var data = new byte[12];
        // Enabling writes 2 rather than zero, so the value records an explicit choice instead of
        // "not decided".
        data[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled)
            BitConverter.GetBytes((whenUtc ?? DateTime.UtcNow).ToFileTimeUtc()).CopyTo(data, 4);
        return data;
    }
}
