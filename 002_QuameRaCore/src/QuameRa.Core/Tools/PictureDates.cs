using System.Buffers.Binary;
using System.Globalization;

namespace QuameRa.Core.Tools;

/// <summary>
/// When a photo was taken, as the camera wrote it into the picture's Exif data (DateTimeOriginal).
/// Read straight from the file's bytes: JPEG files, and raw files built like TIFF.
/// </summary>
public static class PictureDates
{
    // The Exif data sits at the start of the file; this much is read at most.
    private const int HeadBytes = 256 * 1024;

    private const ushort ExifDirectory = 0x8769, DateTimeOriginal = 0x9003, DateTimeDigitized = 0x9004;

    /// <summary>When the picture at <paramref name="path"/> was taken, or null when it doesn't say or can't be read.</summary>
    public static DateTime? Taken(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[(int)Math.Min(stream.Length, HeadBytes)];
            stream.ReadExactly(head);
            return FromBytes(head);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static DateTime? FromBytes(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 8 && (b[0] == 'I' && b[1] == 'I' || b[0] == 'M' && b[1] == 'M')) return FromTiff(b);
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;

        // JPEG: the Exif data is an APP1 segment before the picture itself.
        var at = 2;
        while (at + 4 <= b.Length)
        {
            if (b[at] != 0xFF) return null;
            var marker = b[at + 1];
            if (marker == 0xFF) { at++; continue; }
            if (marker is 0xD9 or 0xDA) return null;
            var length = BinaryPrimitives.ReadUInt16BigEndian(b[(at + 2)..]);
            if (length < 2) return null;
            if (marker == 0xE1 && at + 10 <= b.Length && b.Slice(at + 4, 6).SequenceEqual("Exif\0\0"u8))
                return FromTiff(b[(at + 10)..Math.Min(b.Length, at + 2 + length)]);
            at += 2 + length;
        }
        return null;
    }

    private static DateTime? FromTiff(ReadOnlySpan<byte> t)
    {
        if (t.Length < 8) return null;
        var little = t[0] == 'I';
        if (U16(t, 2, little) != 42) return null;
        if (Entry(t, U32(t, 4, little), ExifDirectory, little) is not { } entry) return null;
        var exif = U32(t, entry + 8, little);
        return Date(t, exif, DateTimeOriginal, little) ?? Date(t, exif, DateTimeDigitized, little);
    }

    /// <summary>Where the entry for <paramref name="tag"/> is in the directory at <paramref name="directory"/>, or null.</summary>
    private static long? Entry(ReadOnlySpan<byte> t, long directory, ushort tag, bool little)
    {
        if (directory < 8 || directory + 2 > t.Length) return null;
        var count = U16(t, directory, little);
        for (var i = 0; i < count; i++)
        {
            var entry = directory + 2 + 12L * i;
            if (entry + 12 > t.Length) return null;
            if (U16(t, entry, little) == tag) return entry;
        }
        return null;
    }

    private static DateTime? Date(ReadOnlySpan<byte> t, long directory, ushort tag, bool little)
    {
        if (Entry(t, directory, tag, little) is not { } entry) return null;
        var at = U32(t, entry + 8, little);
        if (U32(t, entry + 4, little) < 19 || at + 19 > t.Length) return null;
        var text = System.Text.Encoding.ASCII.GetString(t.Slice((int)at, 19));
        return DateTime.TryParseExact(text, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            ? when : null;
    }

    private static ushort U16(ReadOnlySpan<byte> t, long at, bool little) => at + 2 > t.Length ? (ushort)0
        : little ? BinaryPrimitives.ReadUInt16LittleEndian(t[(int)at..]) : BinaryPrimitives.ReadUInt16BigEndian(t[(int)at..]);

    private static uint U32(ReadOnlySpan<byte> t, long at, bool little) => at + 4 > t.Length ? 0
        : little ? BinaryPrimitives.ReadUInt32LittleEndian(t[(int)at..]) : BinaryPrimitives.ReadUInt32BigEndian(t[(int)at..]);
}
