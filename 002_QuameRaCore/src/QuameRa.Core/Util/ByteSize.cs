using System.Globalization;

namespace QuameRa.Core.Util;

/// <summary>
/// Sizes the way Windows shows them: bytes below 1 KB, then KB, MB, GB, TB and PB in steps of
/// 1024, with up to three significant digits.
/// </summary>
public static class ByteSize
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>"0 bytes", "1 byte", "512 bytes", "1.5 KB", "23.4 MB", "931 GB".</summary>
    public static string Format(long bytes)
    {
        if (bytes is > -1024 and < 1024)
            return bytes == 1 ? "1 byte" : bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes";

        double value = bytes;
        int unit = -1;
        // The cap keeps the index inside Units; a long never exceeds about 8 EB.
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Three significant digits: 1536 bytes is 1.5 → "1.5 KB", 23.44 MB → "23.4 MB", 931.2 GB →
        // "931 GB".
        var digits = Math.Abs(value) switch { < 10 => "0.##", < 100 => "0.#", _ => "0" };
        return value.ToString(digits, CultureInfo.CurrentCulture) + " " + Units[unit];
    }
}
