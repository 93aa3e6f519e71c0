using System.IO;
using Microsoft.Win32;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>Checksum files: one beside each file, or one list of many files.</summary>
public sealed partial class HashCheckerViewModel
{
    /// <summary>The ending a checksum file of each kind gets, as sha256sum and md5sum lists are named.</summary>
    private static string Ending(HashKind kind) => "." + kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Writes a checksum file of the shown kind beside each file (<c>name.iso.sha256</c>), so the
    /// file can be checked again later, here or with any other checker.
    /// </summary>
    private void CreateHashFiles(IReadOnlyList<HashFileRow> rows)
    {
        var kind = ShownKind;
        // Rows without a hash of the shown kind are skipped without a word.
        var hashed = rows.Where(r => r.Hashes?.ContainsKey(kind) == true).ToList();
        if (hashed.Count == 0) return;

        // Existing files are counted so the user is asked once. Confirming replaces them all,
        // since WriteAllText overwrites.
        var there = hashed.Count(r => File.Exists(r.Path + Ending(kind)));
        if (there > 0 && !Dialogs.Confirm($"{there} of these files already {(there == 1 ? "has" : "have")} a {Ending(kind)} file beside {(there == 1 ? "it" : "them")}. Replace {(there == 1 ? "it" : "them")}?", "Create Hash Files"))
            return;

        var made = 0;
        var failed = new List<string>();
        foreach (var row in hashed)
        {
            try
            {
                File.WriteAllText(row.Path + Ending(kind), HashChecker.ChecksumLine(row.Hashes![kind], row.Name) + Environment.NewLine);
                made++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add($"{row.Name}: {(ex is UnauthorizedAccessException ? "Access denied" : ex.Message)}");
            }
        }
        if (made > 0) ActivityLog.Write("Hash Checker", $"{HashChecker.Name(kind)} file(s) created beside {made} file(s)");
        // The single-file wording is used only when exactly one was saved and none failed.
        Summary = made == 1 && failed.Count == 0
            ? $"Saved {hashed[0].Name}{Ending(kind)} beside the file."
            : $"Saved {made:N0} {HashChecker.Name(kind)} file(s), each beside its file.";
        if (failed.Count > 0)
            Dialogs.Error($"{failed.Count} hash file(s) couldn't be saved:\n\n" + string.Join("\n", failed.Take(10)));
    }

    /// <summary>
    /// Saves the shown kind of hash of the ticked files (or the selected ones, or all) as one
    /// checksum list, such as SHA256SUMS, naming each file from the list's own folder.
    /// </summary>
    private void SaveChecksumFile()
    {
        var kind = ShownKind;
        var rows = Picked(all: true).Where(r => r.Hashes?.ContainsKey(kind) == true).ToList();
        if (rows.Count == 0) return;

        var folders = rows.Select(r => r.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var dialog = new SaveFileDialog
        {
            Title = "Save a Checksum File",
            FileName = rows.Count == 1 ? rows[0].Name + Ending(kind) : kind.ToString().ToUpperInvariant() + "SUMS",
            Filter = $"{HashChecker.Name(kind)} Lists (*{Ending(kind)}, *SUMS)|*{Ending(kind)};*SUMS|All Files (*.*)|*.*",
        };
        // The dialog starts in the files' folder only when they all share one that still exists.
        if (folders.Count == 1 && Directory.Exists(folders[0])) dialog.InitialDirectory = folders[0];
        if (dialog.ShowDialog() != true) return;

        // "" when the chosen path has no directory part.
        var listFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
        var lines = rows.Select(r =>
        {
            var relative = Path.GetRelativePath(listFolder, r.Path);
            // A file outside the list's folder (a ".." result, or a rooted one from another drive)
            // is written with its full path. Inside, the path uses forward slashes: a list in
            // C:\dl naming C:\dl\iso\a.iso writes "iso/a.iso".
            var name = relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? r.Path : relative.Replace('\\', '/');
            return HashChecker.ChecksumLine(r.Hashes![kind], name);
        });
        try
        {
            File.WriteAllLines(dialog.FileName, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error("The checksum file couldn't be saved: " + ex.Message);
            return;
        }
        ActivityLog.Write("Hash Checker", $"Checksum list saved: {dialog.FileName} ({rows.Count} file(s))");
        Summary = $"Saved the {HashChecker.Name(kind)} of {rows.Count:N0} file(s) to {Path.GetFileName(dialog.FileName)}.";
    }
}
