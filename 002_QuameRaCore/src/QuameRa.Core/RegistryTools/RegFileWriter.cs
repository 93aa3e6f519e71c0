using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace QuameRa.Core.RegistryTools;

/// <summary>
/// Builds the text of a .reg file the way regedit exports one: the "Windows Registry Editor
/// Version 5.00" header, a [key] line per key, and each value in its own notation (a quoted string,
/// dword:, or hex bytes tagged with the value's type), long hex lists wrapped with a trailing
/// backslash. The text is meant to be saved as UTF-16, as regedit saves it.
/// </summary>
public sealed class RegFileWriter
{
    // regedit keeps every line within 80 columns, continuation lines indented by two spaces.
    private const int LineWidth = 80;

    private readonly StringBuilder _text = new("Windows Registry Editor Version 5.00\r\n");

    /// <summary>Starts a key section; the values written next belong to it.</summary>
    public void BeginKey(string displayKeyPath) =>
        _text.Append("\r\n[").Append(displayKeyPath).Append("]\r\n");

    /// <summary>
    /// Writes one value as RegistryKey.GetValue returned it: a string, a string array, an int, a
    /// long or bytes, according to <paramref name="kind"/>. An empty or null name is the default value (@).
    /// </summary>
    public void WriteValue(string name, RegistryValueKind kind, object? value)
    {
        switch (kind)
        {
            case RegistryValueKind.String:
                var text = value as string ?? "";
                // A line break or NUL would end the line early; such a string is written as its bytes.
                if (text.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)
                    WriteHex(name, "hex(1):", Utf16(text));
                else
                    _text.Append(Name(name)).Append('=').Append(Quote(text)).Append("\r\n");
                break;
            case RegistryValueKind.ExpandString:
                WriteHex(name, "hex(2):", Utf16(value as string ?? ""));
                break;
            case RegistryValueKind.MultiString:
                var strings = value as string[] ?? [];
                WriteHex(name, "hex(7):", Utf16(string.Concat(strings.Select(s => s + "\0"))));
                break;
            case RegistryValueKind.DWord:
                _text.Append(Name(name)).Append("=dword:")
                    .Append(unchecked((uint)Convert.ToInt64(value ?? 0, CultureInfo.InvariantCulture)).ToString("x8", CultureInfo.InvariantCulture))
                    .Append("\r\n");
                break;
            case RegistryValueKind.QWord:
                WriteHex(name, "hex(b):", BitConverter.GetBytes(Convert.ToInt64(value ?? 0L, CultureInfo.InvariantCulture)));
                break;
            case RegistryValueKind.Binary:
                WriteHex(name, "hex:", value as byte[] ?? []);
                break;
            default:
                // None, or a type RegistryKey can't name: the bytes as they are, untyped.
                WriteHex(name, "hex(0):", value as byte[] ?? []);
                break;
        }
    }

    /// <summary>Writes a value with its original type number, for types RegistryKey doesn't know.</summary>
    public void WriteRawValue(string name, uint type, byte[] data) =>
        WriteHex(name, "hex(" + type.ToString("x", CultureInfo.InvariantCulture) + "):", data);

    /// <summary>The whole file, ending with the blank line regedit ends it with.</summary>
    public override string ToString() => _text + "\r\n";

    // A string's UTF-16 bytes with the terminating NUL the registry stores.
    private static byte[] Utf16(string text) => Encoding.Unicode.GetBytes(text + "\0");

    private static string Name(string? name) => string.IsNullOrEmpty(name) ? "@" : Quote(name);

    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    // "name"=hex(n):00,11,... wrapped so no line passes the width, each broken line ending in "\".
    private void WriteHex(string name, string tag, byte[] data)
    {
        var line = new StringBuilder(Name(name)).Append('=').Append(tag);
        for (int i = 0; i < data.Length; i++)
        {
            bool last = i == data.Length - 1;
            var piece = data[i].ToString("x2", CultureInfo.InvariantCulture) + (last ? "" : ",");
            // Room is kept for the backslash that would end the line if the next byte doesn't fit.
            if (line.Length + piece.Length + (last ? 0 : 1) > LineWidth)
            {
                _text.Append(line).Append("\\\r\n");
                line.Clear().Append("  ");
            }
            line.Append(piece);
        }
        _text.Append(line).Append("\r\n");
    }
}
