using System.IO;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>The unattended clean pass: the categories the user ticked, or the default ones when nothing was saved.</summary>
public static class AutoClean
{
    public static void Run()
    {
        HashSet<string>? selected = Settings.Current.CheckedTargets is { } t ? [.. t] : null;
        var (freed, done) = RunItems(TargetRun.Catalog().Where(t => selected?.Contains(t.Id) ?? t.EnabledByDefault));
        ActivityLog.Write("Cleaner", $"Cleaned {done} item(s) without a window (Windows startup or jump list), {ByteSize.Format(freed)} freed.");
    }

    /// <summary>Shared by the scheduled pass and the jump list. Targets that carry a warning never run unattended; a target that can't be analyzed or cleaned is skipped, not fatal.</summary>
    public static (long Freed, int Targets) RunItems(IEnumerable<CleanTarget> targets)
    {
        long freed = 0;
        var done = 0;
        foreach (var target in targets.Where(t => t.Warning.Length == 0))
        {
            try
            {
                var run = new TargetRun(target);
                var bytes = run.Clean(CancellationToken.None).Bytes;
                if (!run.Ran) continue;   // skipped targets are not recorded
                Settings.Current.History.Record(target.Id, DateTime.UtcNow, bytes);
                freed += bytes;
                done++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        Settings.Current.Save();   // one write for the run, not one per target
        return (freed, done);
    }
}
