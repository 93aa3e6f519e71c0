using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.Models;

/// <summary>One large file in the list, ticked to be moved to the Recycle Bin.</summary>
public sealed class LargeFileItem : ObservableObject
{
    private bool _isChecked;

    public LargeFileItem(LargeFile file)
    {
        Path = file.Path;
        Bytes = file.Size;
        Modified = file.Modified;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// A root path has no directory, so this shows "" rather than null.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public long Bytes { get; }
    public string Size => ByteSize.Format(Bytes);
    public DateTime Modified { get; }

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}
