namespace QuameRa.Core.Tools;

/// <summary>
/// The order a batch rename numbers files in.
/// </summary>
public enum RenameOrder
{
    /// <summary>By date created.</summary>
    Created = 0,
    /// <summary>By date modified.</summary>
    Modified = 1,
    /// <summary>By name.</summary>
    Name = 2,
    /// <summary>By size.</summary>
    Size = 3,
}
