namespace QuameRa.Core.Tools;

/// <summary>
/// How a batch rename changes the case of names.
/// </summary>
public enum RenameCase
{
    /// <summary>Leave the case as it is.</summary>
    Unchanged = 0,
    /// <summary>lower case.</summary>
    Lower = 1,
    /// <summary>Sentence case.</summary>
    Sentence = 2,
    /// <summary>Title Case.</summary>
    Title = 3,
    /// <summary>UPPER CASE.</summary>
    Upper = 4,
}
