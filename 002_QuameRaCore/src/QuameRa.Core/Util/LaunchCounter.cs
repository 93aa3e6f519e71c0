namespace QuameRa.Core.Util;

/// <summary>
/// Decides which launches count toward the recorded launch count.
/// </summary>
public static class LaunchCounter
{
    /// <summary>The flag an elevated restart is started with.</summary>
    public const string RestartedArg = "--restarted";

    /// <summary>The flag a run started after an update is started with.</summary>
    public const string UpdatedArg = "--updated";

    /// <summary>
    /// True when this launch is a real start to count: either restart flag stands for a launch already counted.
    /// </summary>
    public static bool CountsAsStart(IEnumerable<string> args) =>
        !args.Any(a => a.Equals(RestartedArg, StringComparison.OrdinalIgnoreCase)
            || a.Equals(UpdatedArg, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The recorded count after one more launch, clamped at int.MaxValue so a nonsense saved value can't throw on the way up.
    /// </summary>
    public static int Next(int count) => count >= int.MaxValue ? count : Math.Max(0, count) + 1;
}
