using System.IO;
using System.Windows.Media;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;
using QuameRa.App.Views;

namespace QuameRa.App.ViewModels;

public sealed class DiskEntry
{
	private IReadOnlyList<DiskEntry>? _inner;

	public DiskEntry(DiskNode folder, long whole) : this(folder.Name, folder.Bytes, folder.Files, folder.MainKind, whole)
		=> Folder = folder;

	public DiskEntry(DiskFile file, long whole) : this(file.Name, file.Bytes, 1, file.Kind, whole)
		=> File = file;

	public DiskEntry(string name, long bytes, long files, FileKind kind, long whole)
	{
		Name = name;
		Bytes = bytes;
		FileCount = files;
		Kind = kind;
		// A zero whole gives 0 rather than dividing by zero; 250 bytes of a 1,000-byte parent
		// gives 25.
		Share = whole > 0 ? 100.0 * bytes / whole : 0;
	}

	public DiskNode? Folder { get; }
	public DiskFile? File { get; }

	public string Name { get; }
	/// <summary>How many bytes this takes up.</summary>
	public long Bytes { get; }
	/// <summary>How many files this holds, itself included.</summary>
	public long FileCount { get; }
	public FileKind Kind { get; }
	/// <summary>How big a part of its parent it is, as a percentage.</summary>
	public double Share { get; }

	public string Size => ByteSize.Format(Bytes);
	/// <summary>
	/// Any share above zero but under 0.1 shows as "&lt;0.1%" so it never rounds to "0%"; only an
	/// exact zero shows "0%".
	/// </summary>
	public string ShareText => Share < 0.1 && Share != 0 ? "<0.1%" : $"{Share:0.#}%";
	public string Files => File is null ? FileCount.ToString("N0") : "";
	public string Location => File is null ? Folder?.Path ?? "" : Path.GetDirectoryName(File.Path) ?? "";
	public string? FullPath => File?.Path ?? (Folder is null || Folder.IsGroup ? null : Folder.Path);

	public Brush Fill => DiskColors.Fill(Kind);

	public string Glyph => Folder switch
	{
		null when File is null => "\uE8B9", // More
		null => "\uE8A5",                   // Page
		{ IsDrive: true } => "\uEDA2",      // Server
		_ => "\uE8B7",                      // Folder
	};

	/// <summary>What is inside, put together once and kept.</summary>
	public IReadOnlyList<DiskEntry> Inner => _inner ??= BuildInner();

	/// <summary>The smaller files kept together, if that is what this is.</summary>
	public IReadOnlyList<DiskFile>? LooseFiles { get; init; }

	/// <summary>True when there is something inside to look at.</summary>
	public bool HasInside => (Folder is not null && (Folder.Children.Count > 0 || LooseFiles is { Count: > 1 }));

	private IReadOnlyList<DiskEntry> BuildInner()
	{
		// File entries and "Smaller Files" entries have nothing inside.
		if (Folder is not { } folder) return Array.Empty<DiskEntry>();

		// Only the first 120 children are taken, and empty ones are dropped; shares are measured
		// against this folder.
		var list = folder.Children.Take(120).Where(c => c.Bytes > 0).Select(c => new DiskEntry(c, folder.Bytes)).ToList();
		if (LooseFiles is { } loose)
		{
			list.AddRange(loose.Take(60).Where(f => f.Bytes > 0).Select(f => new DiskEntry(f, folder.Bytes)));
			// Files past the first 60 are folded into one "Smaller Files" entry.
			if (loose.Count > 60) list.Add(Rest(loose.Skip(60).ToList(), folder.Bytes));
		}
		else if (folder.OwnBytes > 0)
		{
			// Without a loose list, the folder's own files appear as a single entry.
			list.Add(new DiskEntry(folder.OwnFiles == 1 ? "1 File" : $"{folder.OwnFiles:N0} Files",
				folder.OwnBytes, folder.OwnFiles, folder.OwnMainKind, folder.Bytes));
		}
		return list;
	}

	/// <summary>Files that are too small to stand out on their own, taken in all at once.</summary>
	public static DiskEntry Rest(IReadOnlyList<DiskFile> files, long whole)
	{
		var kinds = new long[FileKinds.All.Count];
		// Each kind's number must be below FileKinds.All.Count, or this indexes past the array.
		foreach (var f in files) kinds[(int)f.Kind] += f.Bytes;
		// Ties, including an empty list where every total is zero, go to the lowest kind value,
		// because OrderByDescending keeps the original order.
		var kind = (FileKind)Enumerable.Range(0, kinds.Length).OrderByDescending(i => kinds[i]).First();

		return new DiskEntry($"{files.Count:N0} Smaller Files", files.Sum(f => f.Bytes), files.Count, kind, whole);
	}

	/// <summary>What to show about it off to the side.</summary>
	public IEnumerable<string> Details
	{
		get
		{
			yield return Size + ", " + ShareText + " of this folder";

			if (Folder is { } folder)
			{
				var files = folder.Files == 1 ? "1 file" : $"{folder.Files:N0} files";
				// The folder count is left out when it is zero, and the main kind when there are
				// no files.
				yield return (folder.Folders == 0 ? files :
					files + " in " + (folder.Folders == 1 ? "1 folder" : $"{folder.Folders:N0} folders"))
					+ (folder.Files > 0 ? $", mostly {folder.MainKind}" : "");
				if (!folder.IsGroup) yield return folder.Path;
				yield return "Click to look inside.";
			}
			else if (File is { } file)
			{
				yield return $"{file.Kind}, changed {file.Modified:d}";
				yield return Location;
			}
			else yield return $"Smaller files kept together, mostly {Kind}";
		}
	}
}
