namespace QuameRa.Core.Supporter;

/// <summary>
/// The outcome of reading one supporter code, in plain words.
/// </summary>
public enum CodeStatus
{
    /// <summary>The code checks out.</summary>
    Valid,
    /// <summary>Nothing was given.</summary>
    Empty,
    /// <summary>It isn't shaped like a code at all.</summary>
    Malformed,
    /// <summary>Its body doesn't match the signature that came with it.</summary>
    BadSignature,
    /// <summary>The code was withdrawn.</summary>
    Withdrawn,
    /// <summary>The code couldn't be verified.</summary>
    Unverifiable,
}
