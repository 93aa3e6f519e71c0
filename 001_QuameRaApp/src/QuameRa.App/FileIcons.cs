using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// The real icons of files and programs, as Explorer shows them, for list rows: the program a
/// command line starts, the program a cleaning target belongs to, and the icon loading itself,
/// done off the UI thread. <see cref="ProgramIcons"/> finds the file for an installed program.
/// </summary>
public static class FileIcons
{
    // Apart, so that ProgramOf runs without loading WPF.
    private static class Loaded
    {
        public static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The program a command line starts: the full path of the file it names (an .exe, or a .lnk
    /// from a Startup folder), with a bare name looked up where Windows would find it. "" when the
    /// command names nothing that can be found.
    /// </summary>
    public static string ProgramOf(string command)
    {
        var path = CommandLine.CheckablePath(Environment.ExpandEnvironmentVariables(command ?? "")).Trim().Trim('"');
        if (path.Length == 0) return "";
        if (Path.IsPathFullyQualified(path)) return path;
        var name = Path.HasExtension(path) ? path : path + ".exe";
        var folders = new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var folder in folders.Where(f => f.Length > 0 && Path.IsPathFullyQualified(f)))
        {
            var full = Path.Combine(folder, name);
            if (File.Exists(full)) return full;
        }
        return "";
    }

    /// <summary>The program a cleaning target cleans up after: the first of its program files that is on this PC, or "".</summary>
    public static string ProgramOf(CleanTarget target) =>
        target.AppFiles.FirstOrDefault(File.Exists) ?? "";

    /// <summary>
    /// Gives every item the icon of the file <paramref name="pathOf"/> names, in the background;
    /// each icon is handed to <paramref name="set"/> on the UI thread. The path may end in an icon
    /// index (<c>C:\a\b.exe,2</c>, as Uninstall's DisplayIcon writes it). Items whose icon can't be
    /// found keep the one they have.
    /// </summary>
    public static void LoadInto<T>(IReadOnlyList<T> items, Func<T, string> pathOf, Action<T, ImageSource?> set)
    {
        var ui = Application.Current.Dispatcher;
        _ = Task.Run(() =>
        {
            foreach (var item in items)
            {
                ImageSource? icon;
                try { icon = Of(pathOf(item)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
                if (icon is null) continue;
                ui.BeginInvoke(() => set(item, icon));
            }
        });
    }

    /// <summary>The icon of a file, or the numbered icon inside it; null when there is none.</summary>
    public static ImageSource? Of(string path)
    {
        var (file, index) = Parse(path);
        if (file.Length == 0) return null;
        return Loaded.Cache.GetOrAdd($"{file}|{index}", _ => Extract(file, index) ?? (index == 0 ? ShellIcon(file) : null));
    }

    /// <summary>Splits Uninstall's DisplayIcon value into the file and icon index: "C:\a\b.exe,0".</summary>
    internal static (string path, int index) Parse(string? displayIcon)
    {
        var value = Environment.ExpandEnvironmentVariables(displayIcon ?? "").Trim();
        var index = 0;
        var comma = value.LastIndexOf(',');
        if (comma > 0 && int.TryParse(value[(comma + 1)..].Trim(), out var i))
        {
            index = i;
            value = value[..comma];
        }
        value = value.Trim().Trim('"');
        return Path.IsPathFullyQualified(value) && File.Exists(value) ? (value, index) : ("", 0);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out IntPtr large, out IntPtr small, uint count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    private const uint ShgfiIcon = 0x100, ShgfiLargeIcon = 0x0;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    internal static ImageSource? Extract(string path, int index)
    {
        var small = IntPtr.Zero;
        var large = IntPtr.Zero;
        try
        {
            if (ExtractIconEx(path, index, out large, out small, 1) == 0) return null;
            var handle = large != IntPtr.Zero ? large : small;
            return handle == IntPtr.Zero ? null : ToImage(handle);
        }
        catch (Exception e) when (e is COMException or ArgumentException or ExternalException or IOException) { return null; }
        finally
        {
            if (small != IntPtr.Zero) DestroyIcon(small);
            if (large != IntPtr.Zero) DestroyIcon(large);
        }
    }

    // The icon Explorer shows for any file, a shortcut or a document as much as a program.
    private static ImageSource? ShellIcon(string path)
    {
        var info = new ShFileInfo();
        try
        {
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon) == IntPtr.Zero
                || info.Icon == IntPtr.Zero) return null;
            return ToImage(info.Icon);
        }
        catch (Exception e) when (e is COMException or ArgumentException or ExternalException) { return null; }
        finally
        {
            if (info.Icon != IntPtr.Zero) DestroyIcon(info.Icon);
        }
    }

    private static ImageSource ToImage(IntPtr icon)
    {
        var source = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
        source.Freeze();
        return source;
    }
}
