using System.Runtime.InteropServices;
using System.Windows;

namespace QuameRa.App;

/// <summary>Retries 10 times, 100 ms apart, because another program holding the clipboard open is normal on a healthy machine.</summary>
public static class ClipboardHelper
{
    public static bool TryCopy(string text)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // copy: true keeps the text on the clipboard after this program exits.
            try { Clipboard.SetDataObject(text, copy: true); return true; }
            catch (Exception e) when (e is COMException or ExternalException)
            {
                // The wait also follows the tenth failure, so a fully busy clipboard blocks the
                // calling thread about one second.
                Thread.Sleep(100);
            }
        }
        // Only clipboard-busy exceptions are retried; any other exception propagates.
        return false;
    }

    /// <summary>
    /// Uses the same retry rule as TryCopy.
    /// </summary>
    public static bool Clear()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try { Clipboard.Clear(); return true; }
            catch (Exception e) when (e is COMException or ExternalException)
            {
                Thread.Sleep(100);
            }
        }
        return false;
    }

    /// <summary>Copies the text, or tells the user why nothing was copied.</summary>
    public static bool CopyOrExplain(string text)
    {
        if (TryCopy(text)) return true;
        Dialogs.Error("Another program is using the clipboard right now, so nothing was copied. Close clipboard tools or remote desktop windows and try again.");
        return false;
    }
}
