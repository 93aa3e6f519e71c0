using System.Text;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>
/// Rules for drive serial text: whether a serial has the shape of a drive's
/// own id, and how one from an identify block is read.
/// </summary>
public static partial class SerialText
{
    /// <summary>A serial as one field stores it: trimmed and without a
    /// trailing dot.</summary>
    public static string Clean(string? raw) => (raw ?? "").Trim().TrimEnd('.').Trim();

    /// <summary>True when the cleaned serial has the shape of a drive's own id.</summary>
    public static bool IsDriveId(string serial) => serial != null && DriveId().IsMatch(Clean(serial));

    /// <summary>The identify-block text: NULs to blanks, trimmed. Null when
    /// nothing is left or a character is not printable ASCII.</summary>
    public static string? FromIdentify(ReadOnlySpan<byte> bytes)
    {
        // The NUL padding becomes blanks, so Trim removes it from both ends.
        var s = Encoding.ASCII.GetString(bytes).Replace('\0', ' ').Trim();
        // A single control character or DEL makes the whole result null rather than partly kept.
        return s.Length > 0 && s.All(c => c >= ' ' && c < 127) ? s : null;
    }

    /// <summary>Four to eight groups of four hexadecimal digits, joined by
    /// underscores.</summary>
    [GeneratedRegex("^([0-9A-Fa-f]{4}_){3,7}[0-9A-Fa-f]{4}$")]
    private static partial Regex DriveId();
}
