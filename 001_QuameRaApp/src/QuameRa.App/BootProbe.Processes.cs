using System.Diagnostics;
using System.Text;

namespace QuameRa.App;

public static partial class BootProbe
{
    private const uint QueryLimitedInformation = 0x1000;

    /// <summary>
    /// Every process this user may look at, with its program, when it started, the processor time
    /// it has used and the bytes it has read and written. A process that can't be opened (another
    /// user's protected one, or one that has just ended) is left out.
    /// </summary>
    public static IEnumerable<ProcessInfo> Processes()
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var handle = OpenProcess(QueryLimitedInformation, false, process.Id);
                if (handle == 0) continue;
                try
                {
                    if (!GetProcessTimes(handle, out var created, out _, out var kernel, out var user)) continue;
                    var name = new StringBuilder(1024);
                    int size = name.Capacity;
                    var path = QueryFullProcessImageNameW(handle, 0, name, ref size) ? name.ToString() : "";
                    long disk = GetProcessIoCounters(handle, out var io) ? (long)(io.ReadTransferCount + io.WriteTransferCount) : 0;
                    // Process times count in 100-nanosecond ticks.
                    yield return new ProcessInfo(process.Id, process.SessionId, path, DateTime.FromFileTimeUtc(created),
                                                 (kernel + user) / TimeSpan.TicksPerMillisecond, disk);
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }
    }
}
