using System;
using System.Collections.Generic;
using System.IO;

namespace QuameRa.Core.Tools;

/// <summary>A file the batch renamer considers. Immutable so a plan can be
/// previewed and then executed without the metadata drifting underneath it.</summary>
/// <param name="Path">Full path of the file as found.</param>
/// <param name="Size">File size in bytes.</param>
/// <param name="Modified">Last-write time.</param>
/// <param name="Created">Creation time.</param>
/// <param name="Taken">EXIF DateTaken when the caller resolved one (photos); null
/// for files with no image metadata.</param>
public sealed record RenameFile(string Path, long Size, DateTime Modified, DateTime Created, DateTime? Taken = null)
{
    /// <summary>Bare file name (with extension).</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Folder holding the file.</summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

/// <summary>The rules a user sets up before planning a batch rename.</summary>
public sealed class RenameRules
{
    /// <summary>The default, a no-op pattern (keeps the name as found).</summary>
    public const string DefaultPattern = "{name}";

    /// <summary>Text to replace in the name.</summary>
    public string Find { get; set; } = "";

    /// <summary>What to put in its place (empty deletes).</summary>
    public string Replace { get; set; } = "";

    /// <summary>
    /// A template for the whole new name. Default (<see cref="DefaultPattern"/>)
    /// is a no-op.
    /// </summary>
    public string Pattern { get; set; } = DefaultPattern;

    /// <summary>Match letter case when finding text.</summary>
    public bool MatchCase { get; set; }

    /// <summary>Treat <see cref="Find"/> as a regular expression.</summary>
    public bool UseRegex { get; set; }

    /// <summary>Re-case the finished name.</summary>
    public RenameCase Case { get; set; } = RenameCase.Unchanged;

    /// <summary>What to do with the file extension.</summary>
    public RenameExtension Extension { get; set; } = RenameExtension.Unchanged;

    /// <summary>The replacement extension when <see cref="Extension"/> is
    /// <see cref="RenameExtension.Change"/>.</summary>
    public string NewExtension { get; set; } = "";

    /// <summary>Collapse runs of whitespace and trim ends.</summary>
    public bool TidySpaces { get; set; } = true;

    /// <summary>First number a <c>{n}</c> token takes.</summary>
    public int Start { get; set; } = 1;

    /// <summary>Increment between successive <c>{n}</c> values.</summary>
    public int Step { get; set; } = 1;

    /// <summary>Minimum digit width a <c>{n}</c> value is zero-padded to.</summary>
    public int Digits { get; set; } = 1;

    /// <summary>The order <c>{n}</c> is assigned in.</summary>
    public RenameOrder Order { get; set; } = RenameOrder.Name;
}

/// <summary>One row of a rename plan.</summary>
public sealed record RenamePlanItem(RenameFile File, string NewName, RenameState State, string Note)
{
    /// <summary>Full path the file would be given.</summary>
    public string NewPath => Path.Combine(File.Folder, NewName);
}

/// <summary>A single rename a run actually made, in application order, so it can be undone.</summary>
public sealed record RenameMove(string From, string To);

/// <summary>Result of applying a plan.</summary>
/// <param name="Done">Renames carried out, in application order (so an undo can walk them back).</param>
/// <param name="Failed">Renames that could not be made, with the reason.</param>
public sealed record RenameOutcome(IReadOnlyList<RenameMove> Done, IReadOnlyList<(string Path, string Reason)> Failed);
