namespace QuameRa.Core.Util;

/// <summary>
/// Reads the command lines Windows stores in the registry (uninstall strings, Run values, server
/// paths) apart into the program they start and what is passed to it. Installers often write the
/// program's path unquoted even where it holds spaces, so an unquoted path is read up to the end of
/// the first name with a program's extension, the way Windows itself finds the program.
/// </summary>
public static class CommandLine
{
    // The extensions a stored command's program, or a registered server, ends with.
    private static readonly string[] ProgramExtensions =
        [".exe", ".com", ".bat", ".cmd", ".dll", ".ocx", ".cpl", ".scr", ".msc", ".sys", ".ax"];

    /// <summary>
    /// The path of the program a command line names, without quotes or arguments, so it can be
    /// checked on disk; "" when there is no command. Environment names are left as written.
    /// </summary>
    public static string CheckablePath(this string? command) =>
        string.IsNullOrWhiteSpace(command) ? "" : Split(command).File;

    /// <summary>
    /// The program a command line starts and the arguments after it, both trimmed. A quoted program
    /// ends at its closing quote; an unquoted path with spaces ends after its program extension;
    /// anything else ends at the first space.
    /// </summary>
    public static (string File, string Arguments) Split(string command)
    {
        var text = command.Trim();
        if (text.Length == 0)
            return ("", "");

        if (text[0] == '"')
        {
            // An unclosed quote takes the rest of the line as the program, with no arguments.
            int close = text.IndexOf('"', 1);
            return close < 0
                ? (text[1..].Trim(), "")
                : (text[1..close].Trim(), text[(close + 1)..].Trim());
        }

        int space = text.IndexOfAny([' ', '\t']);
        if (space < 0)
            return (text, "");

        // Only a path (a first word with a folder in it) can run on past a space, and only when its
        // first word isn't already a whole program name.
        var first = text[..space];
        // A first word without a backslash, or one already ending in an extension like
        // "C:\App\run.exe /x", splits at the first space.
        if (first.Contains('\\') && !HasProgramExtension(first))
        {
            foreach (var end in ProgramEnds(text))
            {
                // An extension end inside a longer name, like ".com" in "C:\My.company\x.exe", is
                // skipped because a letter follows it.
                if (end == text.Length || char.IsWhiteSpace(text[end]))
                    return (text[..end], text[end..].Trim());
            }
        }
        // When no extension ends at white space or at the end of the line, the line still splits
        // at the first space.
        return (first, text[space..].Trim());
    }

    private static bool HasProgramExtension(string name) =>
        ProgramExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    // Every place, in order, where a program extension ends in the text.
    private static IEnumerable<int> ProgramEnds(string text)
    {
        // Ends come out in text order, so Split takes the shortest program name that ends at white
        // space.
        for (int at = text.IndexOf('.'); at >= 0; at = text.IndexOf('.', at + 1))
        {
            foreach (var e in ProgramExtensions)
            {
                // Case-insensitive and in place, so "UNINST.EXE" matches; an extension running
                // past the end of the text compares unequal instead of throwing.
                if (string.Compare(text, at, e, 0, e.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    yield return at + e.Length;
            }
        }
    }
}
