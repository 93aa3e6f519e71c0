/*
 * Turns an integrity check's result into the words and colour tone shown for it. The label and the
 * tone are chosen separately, so only NoProblems and Repaired read "good", only RepairRecommended
 * reads "bad", and every other result reads "warn".
 */
namespace QuameRa.Core.Tools;

/// <summary>Names and tones for an integrity check's result.</summary>
public static class IntegrityResultText
{
    /// <summary>
    /// The labels don't follow the enum names: ProblemsFound reads "Needs Attention" and
    /// RepairRecommended reads "Problems Found". Any value not listed falls to "Not Checked".
    /// </summary>
    public static string Name(IntegrityResult r) => r switch
    {
        IntegrityResult.NoProblems => "No Problems",
        IntegrityResult.Repaired => "Repaired",
        IntegrityResult.ProblemsFound => "Needs Attention",
        IntegrityResult.RepairRecommended => "Problems Found",
        IntegrityResult.RepairScheduled => "Restart Needed",
        IntegrityResult.Finished => "Finished",
        IntegrityResult.CouldNotRun => "Couldn't Check",
        IntegrityResult.NotSupported => "Not Supported",
        _ => "Not Checked",
    };

    /// <summary>The tone of the status colour.</summary>
    public static string Tone(IntegrityResult r) => r switch
    {
        IntegrityResult.NoProblems or IntegrityResult.Repaired => "good",
        IntegrityResult.RepairRecommended => "bad",
        _ => "warn",
    };
}
