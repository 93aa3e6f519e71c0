namespace QuameRa.Core.Tools;

/// <summary>
/// Where one file stands in a batch rename.
/// </summary>
public enum RenameState
{
    /// <summary>Ready to rename.</summary>
    Ready = 0,
    /// <summary>The name stays the same.</summary>
    Unchanged = 1,
    /// <summary>The new name has a problem.</summary>
    Problem = 2,
    /// <summary>The file can't be renamed and keeps its name.</summary>
    Blocked = 3,
}
