using System.IO;
using QuameRa.Core.Util;

namespace QuameRa.Core.Startup;

/// <summary>
/// Explains why a startup entry came back after it was removed, and how to stop it coming back.
/// </summary>
public static class StartupComeback
{
    public const string TurnOffTip =
        "To stop it coming back, open the program and turn off its own startup setting (often " +
        "called \"Start with Windows\", \"Launch at startup\", \"Open at login\" or \"Run when my " +
        "computer starts\"; look in its Settings, Preferences or Options). Or turn the entry off " +
        "here instead of removing it: programs put their own entry back, but leave Windows' " +
        "on/off switch alone, so off stays off.";

    /// <param name="program">What the entry starts: an exe, a script handed to an interpreter, or a command line.</param>
    /// <param name="writtenAt">
    /// When this entry was last changed. A program that started after this can't be the one that
    /// put the entry back.
    /// </param>
    /// <param name="running">Programs running when the change was noticed.</param>
    public static string Explain(string? program, DateTime? writtenAt, IEnumerable<RunningProgram> running)
    {
        if (string.IsNullOrWhiteSpace(program))
            return "QuameRa couldn't tell which program this entry starts, so it can't " +
                   "say what put it back. " + TurnOffTip;

        // Only a value that starts with a quote is split, so that arguments after the closing
        // quote drop out of the name and folder.
        if (program.TrimStart().StartsWith('"')) program = CommandLine.Split(program).File;
        var exe = FileName(program);
        var runningPrograms = running.ToList();
        // A program counts when it was already running at the time of the write. An unknown time
        // on either side also counts, so missing data never rules a program out. For example, with
        // a write at 10:00, a program started at 10:05 is excluded. Among the matches, the one
        // that started earliest wins, and unknown start times sort last.
        bool WrittenAfter(RunningProgram p) =>
            writtenAt is null || p.Started is null || p.Started <= writtenAt;

        // The program itself running is the most common cause: many programs write their own
        // startup entry every time they run, so turning Start with Windows off in their settings
        // is what makes it stick. It is judged by the program's name.
        var itself = runningPrograms
            .Where(p => SameName(p.Name, exe) && WrittenAfter(p))
            .OrderBy(p => p.Started ?? DateTime.MaxValue)
            .FirstOrDefault();
        if (itself is not null)
            return $"{exe} was running when it came back{StartedText(itself)}. It most likely " +
                   $"puts its entry back each time it starts. {TurnOffTip}";

        // A program from the same folder, still running, is the next strongest sign: most
        // programs keep their updater and background helpers in their own installation
        // folder, and those are what write to Startup. An entry that starts something from
        // Windows' own folder is never matched this way.
        var from = Folder(program);
        var parent = Folder(from);
        // GetFolderPath can return empty. The Windows-folder exclusion is then skipped.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // A helper in the program's own folder or a subfolder of it belongs to it, as does one
        // directly in the folder above.
        bool InFolder(string file, string folder, bool deep = true)
        {
            // This rejects empty folders and drive roots such as "C:" or "C:\". Otherwise a
            // program at a drive root would claim every program on that drive.
            if (folder.Length < 4) return false; // not a real folder, so nothing can be "in" it
            var dir = Folder(file);
            // Trailing backslashes are trimmed on both sides, so "C:\Apps\" and "C:\Apps" compare
            // equal.
            if (string.Equals(dir.TrimEnd('\\'), folder.TrimEnd('\\'),
                              StringComparison.OrdinalIgnoreCase)) return true;
            // The appended backslash stops "C:\App" from matching "C:\Apps2".
            return deep && dir.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // Windows' own folder is not evidence: programs running from there are Windows' components.
        var eligible = windows.Length > 0 && InFolder(program, windows, true) ? null
            : runningPrograms
                .Where(p => p.Path is not null && !SameName(p.Name, exe) && WrittenAfter(p)
                    && (InFolder(p.Path, from) || InFolder(p.Path, parent, deep: false)))
                .OrderBy(p => p.Started ?? DateTime.MaxValue)
                .FirstOrDefault();
        if (eligible is not null)
            return $"{eligible.Name}, from the same program folder as {exe}, was running when it " +
                   $"came back{StartedText(eligible)}. It is most likely the program's updater or " +
                   $"helper putting the entry back. {TurnOffTip}";

        return $"{exe} wasn't running when QuameRa noticed, so an updater, a background " +
               "service or a scheduled task most likely put it back (often after an update). " +
               TurnOffTip;
    }

    /// <summary>
    /// The "g" format follows the current culture.
    /// </summary>
    private static string StartedText(RunningProgram p) =>
        p.Started is DateTime t ? $" (it started {t:g})" : "";

    /// <summary>True when two paths name the same program, ignoring folder, extension and case.</summary>
    private static bool SameName(string a, string b) => string.Equals(
        WithoutExtension(FileName(a)), WithoutExtension(FileName(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>A path's file name, without needing the path to be real.</summary>
    private static string FileName(string path)
    {
        // No separator gives -1, so the whole string is returned.
        var slash = path.LastIndexOfAny(['\\', '/']);
        return path[(slash + 1)..];
    }

    /// <summary>A path's folder, or empty for a bare name.</summary>
    private static string Folder(string path)
    {
        var slash = path.LastIndexOfAny(['\\', '/']);
        // A separator at index 0 also gives empty, the same as a bare name.
        return slash > 0 ? path[..slash] : "";
    }

    private static string WithoutExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        // Requiring dot > 0 keeps names like ".hidden" whole. Only the last extension goes:
        // "a.b.exe" becomes "a.b".
        return dot > 0 ? name[..dot] : name;
    }
}
