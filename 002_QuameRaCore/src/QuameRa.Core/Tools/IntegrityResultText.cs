namespace QuameRa.Core.Tools;

/// <summary>Names and tones for an integrity check's result.</summary>
public static class IntegrityResultText
{
    public static string Name(IntegrityResult r) => r switch
    {
        IntegrityResult.Healthy => "No Problems",
        IntegrityResult.Repaired => "Repaired",
        IntegrityResult.Attention => "Needs Attention",
        IntegrityResult.ProblemsFound => "Problems Found",
        IntegrityResult.RestartNeeded => "Restart Needed",
        IntegrityResult.Finished => "Finished",
        IntegrityResult.CouldNotCheck => "Couldn't Check",
        IntegrityResult.NotSupported => "Not Supported",
        _ => "Not Checked",
    };

    /// <summary>The tone of the status colour.</summary>
    public static string Tone(IntegrityResult r) => r switch
    {
        IntegrityResult.Healthy or IntegrityResult.Repaired => "good",
        IntegrityResult.ProblemsFound => "bad",
        _ => "warn",
    };
}
