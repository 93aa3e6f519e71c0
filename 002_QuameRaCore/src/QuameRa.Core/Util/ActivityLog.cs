using System.Globalization;

namespace QuameRa.Core.Util;

/// <summary>
/// The activity log: what QuameRa did, a timestamped line each, in a file per month in
/// <see cref="Folder"/>. Writing is best effort: a log that can't be written never stops the
/// action it records.
/// </summary>
public static class ActivityLog
{
    /// <summary>
    /// Serializes appends within this process, so lines written from different threads don't
    /// interleave in the file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Whether lines are written at all (Settings, "Keep an activity log").</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>The folder the log files go in; nothing is written while it is empty.</summary>
    public static string Folder { get; set; } = "";

    /// <summary>Appends "when [area] message" to this month's log.</summary>
    public static void Write(string area, string message)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(Folder))
            return;

        // Local time, read once, so the stamp and the month of the file agree even at midnight on
        // a month's last day.
        var now = DateTime.Now;
        // Continuation lines are indented four spaces, so only the first line of each entry starts
        // with a timestamp.
        var line = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            + $"  [{area}] " + message.ReplaceLineEndings(Environment.NewLine + "    ") + Environment.NewLine;
        // Only file-system and path errors are swallowed; any other exception still reaches the
        // caller.
        try
        {
            lock (Gate)
            {
                // Created on every write, so a folder deleted meanwhile comes back.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder,
                    "Activity " + now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            // The log is a record, not a part of the action.
        }
    }

    /// <summary>Records an error with its type, message and where it was thrown.</summary>
    public static void Error(string area, Exception ex) => Write(area, "Error: " + ex);
}
