namespace QuameRa.Core.Util;

/// <summary>
/// The text size setting, in percent of the normal size: from 90 to 200, in steps of 10.
/// </summary>
public static class TextSize
{
    /// <summary>
    /// Normalize clamps before it rounds, so int.MaxValue gives 200. A midpoint goes up: 125 is
    /// 12.5 steps, which rounds to 13, giving 130.
    /// </summary>
    private const int Smallest = 90, Largest = 200, Step = 10;

    /// <summary>A percent as the setting keeps it: within the range, rounded to the nearest step.</summary>
    public static int Normalize(int percent) =>
        (int)Math.Round(Math.Clamp(percent, Smallest, Largest) / (double)Step, MidpointRounding.AwayFromZero) * Step;
}
