using System.Diagnostics;
using System.IO;
using QuameRa.Core.Programs;
using QuameRa.Core.Startup;

namespace QuameRa.App;

/// <summary>
/// The one programs history the Programs page and the command line write to: every rename, deleted entry,
/// uninstall and removed leftover, each with the backup it can be put back from.
/// </summary>
public static class ProgramHistoryStore
{
    public static string Folder => Settings.Data.ProgramsHistory;

    static ProgramHistory? _history;
    /// <summary>The history, read from <see cref="Folder"/> the first time anything asks.</summary>
    public static ProgramHistory Current => _history ??= ProgramHistory.Load(Folder);

    /// <summary>Writes down one change and saves.</summary>
    public static void Add(ProgramChange change, InstalledProgram program, string detail, string? backup, string? startupKey = null) =>
        Try(() => Current.Add(change, program, detail, DateTime.Now, backup, startupKey));

    /// <summary>
    /// Writes down what the Leftovers window removed: the registry keys as one change (one backup holds them
    /// all), each startup entry on its own (each is put back on its own), and the files and folders as one.
    /// </summary>
    public static void Leftovers(InstalledProgram program, UninstallFlow.RemoveResult result)
    {
        Try(() =>
        {
            DateTime now = DateTime.Now;
            var keys = result.Done.Where(d => d.Kind == LeftoverKind.RegistryKey).ToList();
            if (keys.Count > 0)
                Current.Add(ProgramChange.LeftoverKeys, program, Lines(keys), now, result.RegistryBackup);

            foreach (Leftover entry in result.Done.Where(d => d.Kind == LeftoverKind.StartupEntry && d.Item is StartupItem))
                Current.Add(ProgramChange.LeftoverStartup, program, entry.Path, now, null, StartupRecord.KeyOf((StartupItem)entry.Item!));

            var files = result.Done.Where(d => d.Kind is LeftoverKind.Folder or LeftoverKind.Shortcut).ToList();
            if (files.Count > 0)
                Current.Add(ProgramChange.LeftoverFile, program, "Sent to the Recycle Bin:\n" + Lines(files), now);
        });
    }

    static string Lines(IEnumerable<Leftover> items) => string.Join("\n", items.Select(i => i.Path));

    /// <summary>
    /// Puts a change back: a registry change from its .reg backup, a startup entry through the startup history.
    /// Files and folders went to the Recycle Bin, so it is opened for the user to restore them from; that one
    /// returns false, as nothing was put back here. Throws UnauthorizedAccessException or IOException when it fails.
    /// </summary>
    public static bool Restore(ProgramRecord record)
    {
        if (record.Change == ProgramChange.LeftoverFile)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true })?.Dispose();
            return false;
        }

        if (record.Change == ProgramChange.LeftoverStartup)
        {
            StartupRecord entry = StartupHistoryStore.Current.Records.LastOrDefault(r => r.Key == record.StartupKey && r.IsRemoved)
                                  ?? throw new IOException("The startup history no longer holds this entry.");
            StartupHistoryStore.Restore(entry);
        }
        else
        {
            Import(record.RegistryBackup ?? throw new IOException("There is no backup of this change."));
        }

        Try(() => record.RestoredOn = DateTime.Now);
        return true;
    }

    /// <summary>Imports a .reg backup with Windows' own reg.exe, as double-clicking it would.</summary>
    static void Import(string file)
    {
        if (!File.Exists(file)) throw new IOException("The backup " + file + " is no longer there.");

        using Process process = Process.Start(new ProcessStartInfo("reg.exe", $"import \"{file}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
        }) ?? throw new IOException("reg.exe couldn't be started.");
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode == 0) return;

        error = error.Trim().Length > 0 ? error.Trim() : $"reg.exe ended with code {process.ExitCode}.";
        if (!Elevation.IsAdministrator) throw new UnauthorizedAccessException(error);
        throw new IOException(error);
    }

    //  A history that couldn't be written shouldn't throw - it's only a record. The change
    //  stays in memory, which is what the user is looking at.
    static void Try(Action change)
    {
        try { change(); Current.Save(Folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
