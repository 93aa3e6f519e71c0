using System.IO;
using System.Runtime.InteropServices;

namespace QuameRa.Core.Startup;

/// <summary>
/// Creates, reads and repairs Windows shortcut files through the ShellLink COM object.
/// Used to keep a copy of a Startup-folder shortcut's target, and to tell whether a shortcut
/// still points at a program that exists.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static partial class ShellLink
{
    /// <summary>Creates a shortcut at <paramref name="shortcut"/> pointing at <paramref name="target"/>.</summary>
    public static void Create(string shortcut, string target, string arguments = "", string? workingFolder = null)
    {
        // The working folder, icon and save steps all go through this one COM object, and the
        // finally below releases it even when a setter or Save throws.
        var link = (IShellLinkW)new ShellLinkObject();
        try
        {
            link.SetPath(target);
            if (arguments.Length > 0) link.SetArguments(arguments);
            // Without an explicit working folder, the target's own folder is used.
            // Path.GetDirectoryName gives null for a root path, and then an empty string is set.
            link.SetWorkingDirectory(workingFolder ?? Path.GetDirectoryName(target) ?? "");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcut, true);
        }
        finally
        {
            // This releases the COM object straight away instead of at some later finalization.
            // The link must not be touched after this.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>The program a shortcut has its own icon in, and which icon within it. Empty path when there is none.</summary>
    public static (string Path, int Index) IconOf(string shortcut)
    {
        // Declared outside the try so the finally can release it. It stays null when creating the
        // object itself threw.
        IShellLinkW? link = null;
        try
        {
            link = (IShellLinkW)new ShellLinkObject();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(shortcut, 0);   // STGM_READ: never write the shortcut here

            // The buffer's capacity is passed as the limit, so a location longer than 1024
            // characters cannot come back whole.
            var path = new System.Text.StringBuilder(1024);
            link.GetIconLocation(path, path.Capacity, out var index);
            // Icon locations may hold variables such as %SystemRoot%. File.Exists does not expand
            // them, so they are expanded first.
            var loc = Environment.ExpandEnvironmentVariables(path.ToString());
            // The index only means something together with an existing file. A missing icon file
            // falls through to the target instead.
            if (loc.Length > 0 && File.Exists(loc)) return (loc, index);

            // A shortcut with no icon of its own borrows the icon of what it launches.
            path.Clear();
            // No find data is requested, so IntPtr.Zero is passed.
            link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            var target = Environment.ExpandEnvironmentVariables(path.ToString());
            return target.Length > 0 && File.Exists(target) ? (target, 0) : ("", 0);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or IOException
                                  or UnauthorizedAccessException or ArgumentException)
        {
            // Any failure to read the shortcut is reported the same way as a shortcut with no
            // icon.
            return ("", 0);
        }
        finally
        {
            if (link is not null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>Where a shortcut points. Empty when it can't be read.</summary>
    public static string TargetOf(string shortcut)
    {
        IShellLinkW? link = null;
        try
        {
            link = (IShellLinkW)new ShellLinkObject();
            // STGM_READ, so opening a .lnk never writes to it.
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(shortcut, 0);
            var sb = new System.Text.StringBuilder(1024);
            link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            // An unreadable shortcut returns empty rather than throwing. IsBroken passes this
            // result straight on.
            return Environment.ExpandEnvironmentVariables(sb.ToString());
        }
        catch (Exception e) when (e is COMException or InvalidCastException or IOException
                                  or UnauthorizedAccessException or ArgumentException)
        {
            return "";
        }
        finally
        {
            if (link is not null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>True when the shortcut's target is gone, which leaves it nothing to run.</summary>
    public static bool IsBroken(string shortcut) => Util.PathSafety.IsMissingOnFixedDrive(TargetOf(shortcut));

    /// <summary>
    /// COM calls methods by their slot, not by name. The order here must match the native interface
    /// exactly, so no entry may be moved or removed, unused ones included.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file,
                     int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path,
                             int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
