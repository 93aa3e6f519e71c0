using System.Globalization;

namespace QuameRa.Core.Util;

/// <summary>
/// The time a task has been running and, once its percentage moves, how long it has left. The
/// estimate is drawn from the rate since the percentage was first reported, so a task that waited
/// before it started counting isn't taken for a slow one.
/// </summary>
public sealed class ProgressClock(DateTime startedUtc)
{
    // The estimate waits for this much progress time, so the first jumpy reports don't set it.
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    /// <summary>
    /// _first is where the current run of steady or rising percentages began; _last is the latest
    /// report.
    /// </summary>
    private (double Percent, DateTime At)? _first;
    private (double Percent, DateTime At)? _last;

    /// <summary>Records the percentage done at a moment; null means not known, and drops the estimate.</summary>
    public void Report(double? percent, DateTime nowUtc)
    {
        if (percent is not { } p)
        {
            // Unknown progress clears both, so the next known report starts a fresh estimate
            // rather than averaging across the gap.
            _first = _last = null;
            return;
        }
        // Starting over (a new phase counting from 0 again) restarts the estimate too.
        if (_first is null || p < _last!.Value.Percent)
            _first = (p, nowUtc);
        // An equal or higher percentage keeps the start; a lower one has already restarted it
        // above.
        _last = (p, nowUtc);
    }

    /// <summary>
    /// "1:23 elapsed · 2:05 left". When <paramref name="rough"/> (the percentage is only an
    /// estimate) the time left is given in round minutes: "about 2 min left".
    /// </summary>
    public string Text(DateTime nowUtc, bool rough)
    {
        var text = FormatElapsed(nowUtc - startedUtc) + " elapsed";
        if (Left(nowUtc) is not { } left)
            return text;
        // Rough: 90 s → "about 2 min left" (rounded); 75 min → "about 1 h 15 min left" (hours
        // truncated).
        return text + " · " + (!rough ? FormatElapsed(left) + " left"
            : left.TotalMinutes < 1 ? "less than a minute left"
            : left.TotalHours < 1 ? $"about {Math.Round(left.TotalMinutes):0} min left"
            : $"about {(int)left.TotalHours} h {left.Minutes} min left");
    }

    /// <summary>Time left at the rate so far, counted down from the last report; null until it can be told.</summary>
    private TimeSpan? Left(DateTime nowUtc)
    {
        // No estimate before any report, or once the percentage reaches 100.
        if (_first is not { } first || _last is not { } last || last.Percent >= 100)
            return null;
        var spent = last.At - first.At;
        var done = last.Percent - first.Percent;
        // Also null when the percentage hasn't moved since the run began, which keeps the division
        // below from dividing by zero.
        if (spent < Settle || done <= 0)
            return null;
        // 20% at 0 s and 50% at 30 s give 30 s per 30%, so the remaining 50% needs 50 s; 10 s
        // after the last report, 40 s are left.
        var left = spent * ((100 - last.Percent) / done) - (nowUtc - last.At);
        // Clamped at zero when the task runs past its estimate.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>"0:05", "12:34", "1:02:03": minutes and seconds, with hours in front once there are any.</summary>
    public static string FormatElapsed(TimeSpan time)
    {
        // A negative span, as when the clock is set back, shows as "0:00".
        if (time < TimeSpan.Zero)
            time = TimeSpan.Zero;
        // Hours aren't wrapped at 24: 26 h 3 min 4 s gives "26:03:04".
        return time.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{time.Minutes}:{time.Seconds:00}");
    }
}
