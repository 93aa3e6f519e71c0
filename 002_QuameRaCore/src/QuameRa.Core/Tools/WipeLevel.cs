namespace QuameRa.Core.Tools;

/// <summary>
/// How thoroughly data is wiped.
/// </summary>
public enum WipeLevel
{
    /// <summary>A quick wipe.</summary>
    Quick = 0,
    /// <summary>A thorough wipe.</summary>
    Thorough = 1,
    /// <summary>A secure wipe.</summary>
    Secure = 2,
}
