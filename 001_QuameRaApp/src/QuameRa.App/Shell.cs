using System.Diagnostics;

namespace QuameRa.App;

/// <summary>Hands links to Windows: web pages to the browser, mailto: to the mail program, ms-settings: to Settings.</summary>
public static class Shell
{
    /// <summary>Opens <paramref name="url"/> with whatever Windows has for it. Throws
    /// <see cref="System.ComponentModel.Win32Exception"/> when nothing can open it.</summary>
    public static void OpenUrl(string url)
    {
        using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
