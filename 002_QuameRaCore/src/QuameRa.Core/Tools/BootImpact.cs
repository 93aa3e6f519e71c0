namespace QuameRa.Core.Tools;

/// <summary>
/// How much an entry slows down starting the computer.
/// </summary>
public enum BootImpact
{
    /// <summary>No impact.</summary>
    None = 0,
    /// <summary>Low impact.</summary>
    Low = 1,
    /// <summary>Medium impact.</summary>
    Medium = 2,
    /// <summary>High impact.</summary>
    High = 3,
}
