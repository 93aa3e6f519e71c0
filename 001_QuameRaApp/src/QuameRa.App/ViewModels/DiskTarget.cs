namespace QuameRa.App.ViewModels;

/// <summary>One thing the Disk Map can look at: a drive, or a folder you pick yourself.</summary>
public sealed record DiskTarget(IReadOnlyList<(string Path, string? Drive)> Roots, string Description);

/// <summary>One coloured bit in the splash bar: a kind of file and how much of the PC it is.</summary>
public sealed record KindShare(QuameRa.Core.Tools.FileKind Kind, long Bytes, double Share)
{
	public string Name => Kind.ToString();
	public string Size => QuameRa.Core.Util.ByteSize.Format(Bytes);
	/// <summary>
	/// At most one decimal, so 12.345 shows as "12.3%", and tiny shares show "0%".
	/// </summary>
	public string ShareText => $"{Share:0.#}%";
	public System.Windows.Media.Brush Fill => QuameRa.App.Views.DiskColors.Fill(Kind);
}
