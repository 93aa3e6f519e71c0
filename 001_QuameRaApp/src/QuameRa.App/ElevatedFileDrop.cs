using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using QuameRa.App.ViewModels;

namespace QuameRa.App;

/// <summary>
/// Lets files dragged from Explorer reach a window running as administrator. Windows keeps a
/// standard program's messages away from an elevated one, so the drop is let through the message
/// filter and taken as the older WM_DROPFILES, then handed to the page on show.
/// </summary>
public static class ElevatedFileDrop
{
    private const int WmDropFiles = 0x0233, WmCopyData = 0x004A, WmCopyGlobalData = 0x0049;
    private const uint MsgfltAllow = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr filterStatus);

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(IntPtr hwnd, bool accept);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder? file, uint size);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(IntPtr drop);

    /// <summary>
    /// Takes drops on <paramref name="w"/> (after its handle exists) for the page
    /// <paramref name="target"/> returns. Does nothing without administrator rights, where the
    /// ordinary drag and drop works.
    /// </summary>
    public static void Attach(Window w, Func<IFileDropTarget?> target)
    {
        if (!Elevation.IsAdministrator || HwndSource.FromHwnd(new WindowInteropHelper(w).Handle) is not { } source)
            return;

        foreach (var message in new[] { WmDropFiles, WmCopyData, WmCopyGlobalData })
            ChangeWindowMessageFilterEx(source.Handle, (uint)message, MsgfltAllow, IntPtr.Zero);
        DragAcceptFiles(source.Handle, true);

        source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != WmDropFiles) return IntPtr.Zero;
            handled = true;
            var paths = Read(wParam);
            if (paths.Count > 0 && target() is { } page)
                _ = page.DropAsync(paths);
            return IntPtr.Zero;
        });
    }

    // The dropped paths, and the drop's memory freed.
    private static List<string> Read(IntPtr drop)
    {
        var paths = new List<string>();
        try
        {
            uint count = DragQueryFile(drop, uint.MaxValue, null, 0);
            for (uint i = 0; i < count; i++)
            {
                var path = new StringBuilder((int)DragQueryFile(drop, i, null, 0) + 1);
                if (DragQueryFile(drop, i, path, (uint)path.Capacity) > 0) paths.Add(path.ToString());
            }
        }
        finally { DragFinish(drop); }
        return paths;
    }
}
