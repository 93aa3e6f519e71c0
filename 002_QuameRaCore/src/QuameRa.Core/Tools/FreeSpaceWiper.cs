/*
 * Fills a volume's free space with filler files inside a temporary work folder, one pass at a
 * time, and deletes them after each pass. Wipe records each run in a shared list guarded by Gate.
 * StopAll, which runs on process exit, cancels the runs it finds there and waits for them to
 * finish cleaning up. WipeCore gets each pass's byte pattern from WipeMethods.ForCount and writes
 * 4 MiB chunks into files of up to 1 GiB. A pass ends when it reaches its target byte count or,
 * when no limit is given, when the disk reports it is full.
 */
using System.Security.Cryptography;

namespace QuameRa.Core.Tools;

public sealed record WipeProgress(int Pass, int Passes, long BytesWritten, long BytesTotal);

/// <summary>
/// Затирание свободного места по образцу <c>cipher /w</c>: заливка файлами-заполнителями,
/// пока на томе не закончится место.
/// </summary>
public static class FreeSpaceWiper
{
    public const string WorkFolderName = "QuameRa-Wipe.tmp";
    const int ChunkSize = 4 * 1024 * 1024;
    const long FillerFileSize = 1024L * 1024 * 1024;

    static readonly object Gate = new();
    static readonly List<(CancellationTokenSource Cts, ManualResetEventSlim Done)> Running = new();

    static FreeSpaceWiper()
    {
        // При выходе из процесса просим прогоны остановиться и ждём, пока освободится рабочая папка.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopAll(TimeSpan.FromSeconds(30));
    }

    internal static void StopAll(TimeSpan wait)
    {
        List<(CancellationTokenSource Cts, ManualResetEventSlim Done)> now;
        // The list is copied under the lock so that Cancel and Wait run outside Gate. Wipe's
        // finally block needs Gate to remove its own entry, so waiting while holding the lock
        // would stall every run until the timeout.
        lock (Gate) now = Running.ToList();
        foreach (var running in now)
        {
            try { running.Cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        // Each Wait ends when that run sets Done or when the timeout passes, so with several runs
        // the total wait can be up to the number of runs times wait.
        foreach (var running in now) running.Done.Wait(wait);
    }

    /// <param name="limitBytes">Сколько заливать; без него — всё свободное место.</param>
    public static long Wipe(string root, int passes, Func<long> freeBytes, IProgress<WipeProgress>? progress = null,
        CancellationToken ct = default, long? limitBytes = null)
    {
        if (passes < 1) throw new ArgumentOutOfRangeException(nameof(passes));
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The event is set only after WipeCore's own cleanup has finished, which tells StopAll
        // that the work folder has already been deleted.
        var registration = (run, new ManualResetEventSlim());
        lock (Gate) Running.Add(registration);
        try { return WipeCore(root, passes, freeBytes, progress, run.Token, limitBytes); }
        finally
        {
            lock (Gate) Running.Remove(registration);
            registration.Item2.Set();
        }
    }

    static long WipeCore(string root, int passes, Func<long> freeBytes, IProgress<WipeProgress>? progress,
        CancellationToken ct, long? limitBytes)
    {
        var work = Path.Combine(root, WorkFolderName);
        long total = 0;

        // Остатки прерванного прогона сносим, но не через ссылку: иначе удалилась бы чужая папка.
        if (Directory.Exists(work) && new DirectoryInfo(work).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException($"{work} is a link, so free space wasn't wiped.");
        DeleteWorkFolder(work);
        var schedule = WipeMethods.ForCount(passes);
        try
        {
            for (var pass = 1; pass <= passes; pass++)
            {
                Directory.CreateDirectory(work);
                // Без заданного предела заливаем всё свободное место, какое есть сейчас.
                var toFill = limitBytes ?? Math.Max(freeBytes(), 1);
                long written = 0;
                var chunk = new byte[ChunkSize];
                var wipePass = schedule[pass - 1];
                if (!wipePass.IsRandom) Array.Fill(chunk, wipePass.Fill!.Value);

                var index = 0;
                var full = false;
                // full can only become true when no limit is set. With limitBytes, a disk-full
                // IOException is not caught here, so it propagates and ends the wipe after the
                // finally block cleans up.
                while (!full && written < toFill)
                {
                    ct.ThrowIfCancellationRequested();
                    // Files are named fill00000.tmp, fill00001.tmp and so on. CreateNew will not
                    // reuse a name, and the folder was emptied before the pass began.
                    var path = Path.Combine(work, $"fill{index++:D5}.tmp");
                    try
                    {
                        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                            bufferSize: 1, FileOptions.WriteThrough);
                        long inFile = 0;
                        while (inFile < FillerFileSize && written < toFill)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (wipePass.IsRandom) RandomNumberGenerator.Fill(chunk);
                            // Each write is the smallest of the chunk size, the room left in the
                            // current file and the bytes left in the pass. For example, with
                            // toFill = 5 MiB the pass writes 4 MiB and then 1 MiB.
                            var size = (int)Math.Min(chunk.Length, Math.Min(FillerFileSize - inFile, toFill - written));
                            stream.Write(chunk, 0, size);
                            inFile += size;
                            written += size;
                            // This reports progress about every 64 MiB. After the sixteenth 4 MiB
                            // write, written is 64 MiB, the remainder is 0, and 0 is less than
                            // size.
                            if (written % (16L * ChunkSize) < size) progress?.Report(new WipeProgress(pass, passes, written, toFill));
                        }
                        stream.Flush(flushToDisk: true);
                    }
                    catch (IOException e) when (limitBytes == null && IsDiskFull(e))
                    {
                        // Свободного места не осталось: именно этого и добиваемся.
                        full = true;
                    }
                }
                // Writing nothing at all counts as a failure only when the target is above 16 MiB;
                // smaller targets pass without an error.
                if (written == 0 && toFill > 16L * 1024 * 1024) throw new IOException("Nothing could be written to the drive, so free space wasn't wiped.");
                total += written;
                // Both counts are set to written, so the pass shows as complete even when the disk
                // filled up before reaching toFill.
                progress?.Report(new WipeProgress(pass, passes, written, written));
                DeleteWorkFolder(work);
            }
        }
        finally { DeleteWorkFolder(work); }
        return total;
    }

    static bool IsDiskFull(IOException e)
    {
        // The low 16 bits of HResult hold the Win32 error code.
        var error = e.HResult & 0xFFFF;
        return error is 0x27 or 0x70; // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL
    }

    static void DeleteWorkFolder(string work)
    {
        // Delete failures are swallowed so that cleanup inside a finally block does not replace
        // the exception that is already propagating.
        try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
