namespace QuameRa.Core.Tools;

/// <summary>What a file is, by its name. Only what is NAMED — the content is not
/// looked at, because reading a couple of hundred thousand files to learn what
/// they are would make this useless next to the user.</summary>
public static class FileKinds
{
    /// <summary>Each kind once, in a FIXED order. A kind's own number in every table
    /// is its index here, so the order is part of the format and goes nowhere.</summary>
    public static readonly IReadOnlyList<FileKind> All = Enum.GetValues<FileKind>();

    /// <summary>
    /// Built once; endings carry their leading dot and match regardless of case.
    /// </summary>
    private static readonly Dictionary<string, FileKind> ByExtension = Build();

    /// <summary>Which kind a file is counted as. One kind each, by its ending: a
    /// <c>.tar.gz</c> is an archive, not a program, and is counted once.</summary>
    public static FileKind Of(string fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName), out var kind) ? kind : FileKind.Other;

    private static Dictionary<string, FileKind> Build()
    {
        Dictionary<string, FileKind> map = new(StringComparer.OrdinalIgnoreCase);
        void Add(FileKind kind, string list)
        {
            foreach (var ext in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map["." + ext] = kind;
        }

        Add(FileKind.Archives, "7z ace arj bak bz2 cab gz img iso lz lzh lzma rar tar tbz2 tgz vhd vhdx vmdk wim xz z zip zst");
        Add(FileKind.Documents, "csv doc docm docx epub htm html json md mobi odp ods odt one pdf ppt pptm pptx pst ost rtf tex txt xls xlsm xlsx xml xps");
        Add(FileKind.Music, "aac aif aiff alac ape flac m4a mid midi mp3 ogg opus wav wma");
        Add(FileKind.Pictures, "arw avif bmp cr2 cr3 dng gif heic heif ico jfif jpeg jpg nef orf png psd raf raw svg tga tif tiff webp");
        Add(FileKind.Programs, "appx appxbundle bat cmd com cpl dll drv efi exe jar lib mui msi msix msixbundle msp msu ocx pdb ps1 pyd so sys");
        Add(FileKind.Videos, "3gp avi flv m2ts m4v mkv mov mp4 mpeg mpg mts ts vob webm wmv");
        // No Other list: whatever is left is Other.
        return map;
    }
}
