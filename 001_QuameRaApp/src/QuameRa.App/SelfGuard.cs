using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using QuameRa.Core.Programs;

namespace QuameRa.App;

/// <summary>
/// Recognises QuameRa's own entry on the installed-programs list (its MSI product code,
/// or the name and publisher) so the Uninstaller neither checks it for removal nor offers an
/// uninstall command: quietly uninstalling what you're running would delete the uninstaller
/// itself and strand the scheduled tasks and Windows entries.
/// </summary>
public static class SelfGuard
{
    /// <summary>
    /// Recognises a portable copy too, so one placed on a pen drive or network share is kept off
    /// the list as well as an installed one.
    /// </summary>
    public static bool IsQuameRa(InstalledProgram p)
    {
        // Product-code matches are tried first because they survive renames, and the set is built
        // once and then reused.
        if (p.IsProductCode && OurProductCodes().Contains(p.KeyName)) return true;
        // Both the name prefix and the publisher must match, so another vendor's program starting
        // with "QuameRa" is not hidden.
        if (p.Name.StartsWith("QuameRa", StringComparison.OrdinalIgnoreCase)
            && p.Publisher.Equals(Publisher, StringComparison.OrdinalIgnoreCase)) return true;
        // An empty install folder would mean no location is recorded, so it is never compared with
        // the running .exe's folder.
        var folder = UninstallFlow.InstallFolder(p);
        return folder.Length > 0 && SameFolder(folder, AppContext.BaseDirectory);
    }

    /// <summary>
    /// Paths differ in case, trailing backslashes and whether they're long ('c:\progra~1\...'
    /// against Control Panel's 'C:\Program Files\...').
    /// </summary>
    private static bool SameFolder(string a, string b)
    {
        // A malformed path from the registry counts as a different folder rather than stopping the
        // check.
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Filled on the first call and kept for the rest of the process, so products installed after
    /// that are not seen.
    /// </summary>
    private static HashSet<string>? _codes;

    /// <summary>
    /// All product codes of QuameRa installed on this machine. One upgrade code is shared
    /// by every version, so this survives upgrades.
    /// </summary>
    private static HashSet<string> OurProductCodes()
    {
        if (_codes != null) return _codes;
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // 39 characters holds a braced product-code GUID (38) plus the terminating null.
            var buffer = new StringBuilder(39);
            // A nonzero return, including the end-of-list code, ends the loop, and at most 16
            // codes are collected.
            for (uint i = 0; MsiEnumRelatedProducts(UninstallCleanup.UpgradeCode, 0, i, buffer) == 0 && i < 16; i++)
                codes.Add(buffer.ToString());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        // Also cached when msi.dll is unavailable, leaving only the name and folder checks.
        return _codes = codes;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index,
        StringBuilder productCode);

    public const string Publisher = "Morgan Fieldcrest";

    public const string Explanation =
        "QuameRa can't uninstall itself. To remove it, open Control Panel > Programs and Features "
        + "(or Settings > Apps > Installed apps), choose QuameRa and click Uninstall. That way its "
        + "own uninstall removes its scheduled tasks and Windows entries and asks about your backups.";

    /// <summary>Explains how to uninstall the app and offers to open Programs and Features.</summary>
    public static void Explain(string? extra = null)
    {
        // Only the second button, "Open Control Panel", goes on to launch anything.
        if (Dialogs.Choose(
                MessageKind.Info, "Uninstall QuameRa From Control Panel",
                (extra == null ? "" : extra + "\n\n") + Explanation,
                null, ["OK", "Open Control Panel"], 1, 0) != 1)
            return;
        try
        {
            // If Control Panel can't be started, the failure is ignored; the dialog has already
            // given the instructions.
            Process.Start(new ProcessStartInfo("control.exe", "appwiz.cpl") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
        }
    }
}
