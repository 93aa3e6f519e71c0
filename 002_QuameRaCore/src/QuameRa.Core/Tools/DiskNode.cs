namespace QuameRa.Core.Tools;

/// <summary>A file on the disk, which is what the mover needs: the folder walk counts
/// these and remembers only the bytes, because a node is a folder and a file has none
/// of its own.</summary>
public sealed record DiskFile(string Path, string Name, long Bytes, DateTime Modified)
{
    /// <summary>The kind the file COUNTS as, by its name — never by looking inside it.
    /// Reading a couple of hundred thousand files to learn what they are would make the
    /// display the very thing it exists to help.</summary>
    public FileKind Kind => FileKinds.Of(Name);
}

/// <summary>A folder's own spot in the disk, and its spot of everything under it.
/// THE TOTALS ARE KEPT WHERE THEY ARE READ, NOT WORKED OUT EACH TIME: re-adding a
/// folder's whole subtree every time the display reads it would be the expensive way
/// of reading a number the scan already had.</summary>
public sealed class DiskNode
{
    public string Name { get; }
    private readonly string? _path;
    /// <summary>
    /// A node built without a path takes its parent's path plus its own name.
    /// </summary>
    public string Path => _path ?? System.IO.Path.Combine(Parent!.Path, Name);
    public DiskNode? Parent { get; }
    public List<DiskNode> Children { get; } = [];

    /// <summary>Bytes per <see cref="FileKind"/>, over everything under this node.</summary>
    public long[] KindBytes { get; } = new long[FileKinds.All.Count];
    /// <summary>Bytes per <see cref="FileKind"/> in the files living DIRECTLY in this node.</summary>
    public long[] OwnKindBytes { get; } = new long[FileKinds.All.Count];

    public DiskNode(string name, string path, DiskNode? parent)
    {
        Name = name;
        _path = path;
        Parent = parent!;
    }

    /// <summary>A display's anchor — not a place on any disk: it has its own name
    /// instead of a path.</summary>
    internal DiskNode(string name, DiskNode? parent) { Name = name; Parent = parent!; }

    /// <summary>True for an anchor (<see cref="DiskNode(string, DiskNode)"/> has no
    /// place of its own).</summary>
    public bool IsGroup { get; internal init; }

    /// <summary>True on a node that stands for a whole DRIVE.</summary>
    public bool IsDrive { get; internal init; }
    public bool FileTable { get; internal set; }

    /// <summary>Bytes in files living DIRECTLY in this node.</summary>
    public long OwnBytes { get; internal set; }
    /// <summary>How many files live directly in this node.</summary>
    public int OwnFiles { get; internal set; }
    /// <summary>Everything under this node, itself included.</summary>
    public long Bytes { get; internal set; }
    /// <summary>Files in this node and under it.</summary>
    public long Files { get; internal set; }
    /// <summary>Folders under this node, itself excluded.</summary>
    public long Folders { get; internal set; }
    /// <summary>Reparse points found below this node and not descended into.</summary>
    public int Skipped { get; internal set; }

    /// <summary>The kind that holds the most of this node's bytes — what its drawn
    /// area is painted with.</summary>
    public FileKind MainKind => MainOf(KindBytes);
    internal static FileKind MainOf(long[] bytes)
    {
        // The scan starts at Other and replaces only on a strictly larger count. So all zeros, or
        // a tie with Other, gives Other, and among other tied kinds the lowest number wins.
        var largest = (int)FileKind.Other;
        for (var i = 0; i < bytes.Length; i++)
            if (bytes[i] > bytes[largest]) largest = i;
        return (FileKind)largest;
    }
    public FileKind OwnMainKind => MainOf(OwnKindBytes);

    /// <summary>From the top of the tree down to this node, one entry per level.</summary>
    public IReadOnlyList<DiskNode> Trail()
    {
        var nodes = new List<DiskNode>();
        // The walk goes from this node upward; reversing it puts the root first.
        for (DiskNode? n = this; n != null; n = n.Parent) nodes.Add(n);
        nodes.Reverse();
        return nodes;
    }

    /// <summary>A file left its folder — a move, or the file gone from here: its
    /// bytes are taken off this node's own counts and off this node and every folder
    /// above it, so every number that says how much is here is the truth again
    /// without a rescan. Each folder above is then re-sorted by <see cref="BySize"/>,
    /// because the child it holds shrank.</summary>
    public void FileRemoved(DiskFile file)
    {
        // Own counts belong to this node alone. The loop below takes the same bytes and file off
        // every total from here to the root.
        OwnBytes -= file.Bytes;
        OwnFiles--;
        // Indexing by the kind's number relies on kinds being numbered 0 upward, in the order of
        // FileKinds.All.
        OwnKindBytes[(int)file.Kind] -= file.Bytes;
        for (DiskNode? n = this; n != null; n = n.Parent)
        {
            n.Bytes -= file.Bytes;
            n.Files--;
            n.KindBytes[(int)file.Kind] -= file.Bytes;
        }
        // The sort starts at this node's parent, since this node's own children did not change
        // size.
        for (var at = this; at.Parent is { } parent; at = parent)
            parent.Children.Sort(BySize);
    }

    /// <summary>Largest first, names settling a tie.</summary>
    internal static int BySize(DiskNode a, DiskNode b)
    {
        // Sizes are compared b against a, so larger comes first. Equal sizes fall back to a
        // case-insensitive name order.
        var size = b.Bytes.CompareTo(a.Bytes);
        return size != 0 ? size : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }
}
