using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using QuameRa.Core.Startup;
using QuameRa.Core.Tools;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace QuameRa.App;

/// <summary>Everything the boot-time window learns that the portable core can't reach: the machine's boot instant, the startup programs, what each one cost and hogged, and the Restart/RunOnce the window needs.</summary>
public static partial class BootProbe
{
    public const string RunOnceName = "QuameRa Boot Timer";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

    /// <summary>When this boot began, counted back from uptime.</summary>
    public static DateTime BootUtc => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    public static string StateFile => Path.Combine(Settings.Data.Reports, "Boot Timer", "boot-timer.json");

    public static void SetReopen(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunOnceKey)!;
        if (on) key.SetValue(RunOnceName, $"\"{Integration.LaunchPath}\" --page=boottimer");
        else key.DeleteValue(RunOnceName, throwOnMissingValue: false);
    }

    public static void Restart()
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0") { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi) ?? throw new Win32Exception("Windows didn't start the restart.");
    }

    /// <summary>Logon time comes from WTS; where that isn't available, the start of the earliest explorer.exe in this session stands in for it.</summary>
    public static DateTime? SignInUtc()
    {
        try
        {
            if (WTSQuerySessionInformationW(nint.Zero, -1, 24, out var buf, out var bytes) && buf != nint.Zero)
                try { if (bytes >= 216 && Marshal.ReadInt64(buf, 200) is > 0 and var ft) return DateTime.FromFileTimeUtc(ft); }
                finally { WTSFreeMemory(buf); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        var sessionId = Process.GetCurrentProcess().SessionId;
        return Processes().Where(p => p.SessionId == sessionId && Path.GetFileName(p.Path).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                          .Select(p => (DateTime?)p.StartUtc).Min();
    }

    // Share of processor time that wasn't idle since the previous call; null on the first call.
    public static double? ProcessorBusy()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        var total = kernel + user;                            // Kernel time includes Idle
        var dIdle = idle - _lastIdle;
        var dTotal = total - _lastTotal;
        var first = _lastTotal == 0;
        _lastIdle = idle; _lastTotal = total;
        return !first && dTotal > 0 ? Math.Clamp(1 - (double)dIdle / dTotal, 0, 1) : null;
    }

    private static long _lastIdle, _lastTotal;

    /// <summary>Reads the boot events through wevtutil. Null if that fails; readable says whether the log could be read at all.</summary>
    public static BootTimer.WindowsBootData? ReadWindowsLog(DateTime bootUtc, out bool readable)
    {
        readable = false;
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "wevtutil.exe"))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            foreach (var a in BootTimer.QueryArgs) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return null;
            var err = p.StandardError.ReadToEndAsync();
            var text = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(15_000))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                return null;
            }
            _ = err.Result;                          // drained so disposal can't block on it
            if (p.ExitCode != 0) return null;
            readable = true;
            return BootTimer.ParseWindowsEvents(text, bootUtc);
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException) { return null; }
    }

    /// <summary>Keyed by the executable an enabled startup entry runs, following a .lnk to its target.</summary>
    public static Dictionary<string, StartupItem> StartupPrograms()
    {
        var byProgram = new Dictionary<string, StartupItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in StartupManager.List().Where(i => i.Enabled && !i.FileMissing))
        {
            var program = FileIcons.ProgramOf(item.Command);
            if (program.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) program = ShortcutTarget(program);
            if (program.Length > 0) byProgram.TryAdd(Path.GetFullPath(program), item);
        }
        return byProgram;
    }

    /// <summary>The .lnk's target, or "" when there's no shell to ask or it no longer points anywhere.</summary>
    private static string ShortcutTarget(string lnk)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return "";
            dynamic shell = Activator.CreateInstance(type)!;
            var path = (string)shell.CreateShortcut(lnk).TargetPath;
            return File.Exists(path) ? path : "";
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or RuntimeBinderException or ArgumentException or InvalidCastException) { return ""; }
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, int flags, System.Text.StringBuilder name, ref int size);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetProcessTimes(nint h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetProcessIoCounters(nint h, out IoCounters counters);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("wtsapi32", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int session, int infoClass, out nint buffer, out int bytes);
    [DllImport("wtsapi32")]
    private static extern void WTSFreeMemory(nint memory);

    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    /// <summary>One process: its session, image path, start time, processor time and disk traffic.</summary>
    public sealed record ProcessInfo(int Id, int SessionId, string Path, DateTime StartUtc, long CpuMs, long DiskBytes);
}
