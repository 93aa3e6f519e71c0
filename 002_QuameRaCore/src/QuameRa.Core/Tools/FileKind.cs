namespace QuameRa.Core.Tools;

/// <summary>
/// The kinds a file is grouped under.
/// </summary>
public enum FileKind
{
    /// <summary>Archives.</summary>
    Archives = 0,
    /// <summary>Documents.</summary>
    Documents = 1,
    /// <summary>Music.</summary>
    Music = 2,
    /// <summary>Anything else.</summary>
    Other = 3,
    /// <summary>Pictures.</summary>
    Pictures = 4,
    /// <summary>Programs.</summary>
    Programs = 5,
    /// <summary>Videos.</summary>
    Videos = 6,
}
