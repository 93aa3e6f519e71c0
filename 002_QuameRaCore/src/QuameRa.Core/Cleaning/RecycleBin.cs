using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace QuameRa.Core.Cleaning;

/// <summary>
/// Bac à recyclage via les API Shell (SHQueryRecycleBin / SHEmptyRecycleBin).
/// Windows seulement — plateforme cible de la boîte à outils.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class RecycleBin
{
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [LibraryImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO info);

    [LibraryImport("shell32.dll", EntryPoint = "SHEmptyRecycleBinW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint flags);

    /// <summary>Taille totale (octets) et nombre d'éléments du bac utilisateur courant.</summary>
    public static (long Bytes, long Items) Query()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        var hr = SHQueryRecycleBin(null, ref info);
        if (hr != 0) return (0, 0); // bac absent/inaccessible
        return (info.i64Size, info.i64NumItems);
    }

    /// <summary>Vide le bac de l'utilisateur courant (sans confirmation ni bruit).</summary>
    public static bool Empty()
    {
        var hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        // S_OK, ou E_UNEXPECTED (0x8000FFFF) quand le bac est déjà vide.
        return hr == 0 || hr == unchecked((int)0x8000FFFF);
    }
}
