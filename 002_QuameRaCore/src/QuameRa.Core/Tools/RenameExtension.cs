namespace QuameRa.Core.Tools;

/// <summary>
/// What a batch rename does with file extensions.
/// </summary>
public enum RenameExtension
{
    /// <summary>Leave the extension as it is.</summary>
    Unchanged = 0,
    /// <summary>Change it to another extension.</summary>
    Change = 1,
    /// <summary>Make it lower case.</summary>
    Lower = 2,
    /// <summary>Make it upper case.</summary>
    Upper = 3,
}
