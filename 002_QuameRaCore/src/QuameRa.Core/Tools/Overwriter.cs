using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuameRa.Core.Tools;

/// <summary>
/// Overwrites a device the way a secure eraser is supposed to: every pass touches the whole capacity, and
/// the last pass is read back and compared.
/// </summary>
/// <remarks>
/// Writes go through positional <c>RandomAccess</c> calls from sector-aligned native buffers, a whole
/// chunk at a time, and each pass is flushed before the next one starts.
/// </remarks>
public static class Overwriter
{
    /// <summary>Each write, a whole multiple of 4 KiB for unbuffered I/O.</summary>
    public const int Chunk = 4 * 1024 * 1024;

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FlushFileBuffers")]
    private static extern bool FlushWin(Microsoft.Win32.SafeHandles.SafeFileHandle handle);

    /// <summary>
    /// Writes the passes in <paramref name="passes"/> then reads the last one back.
    /// </summary>
    /// <returns>How many verify reads didn't match. 0 means the tool could read back exactly what it wrote last.</returns>
    public static unsafe long Run(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long length,
        IReadOnlyList<WipePass> passes, bool verifyLast, IProgress<OverwriteProgress>? progress, CancellationToken ct)
    {
        // A zero or negative length would skip every loop and report 0 mismatches for a drive
        // nothing was written to.
        if (length <= 0) throw new IOException("The drive reported no size, so it wasn't wiped.");

        // unbuffered I/O needs the buffer itself aligned in memory, which a GC array doesn't promise
        byte* wbuf = (byte*)NativeMemory.AlignedAlloc(Chunk, 4096);
        // The read buffer exists only when verifying, and only the verify loop touches it.
        byte* rbuf = verifyLast ? (byte*)NativeMemory.AlignedAlloc(Chunk, 4096) : null;
        try
        {
            var w = new Span<byte>(wbuf, Chunk);

            // a fresh key for every wipe, from which each pass's random stream is derived
            ulong baseKey = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
            for (int p = 0; p < passes.Count; p++)
            {
                WipePass pass = passes[p];
                // Each pass gets its own key, a fixed step apart. The verify pass rebuilds the
                // last key with the same formula, so the two must stay identical.
                ulong key = baseKey + (ulong)p * 0x9E3779B97F4A7C15UL;

                // A fixed pattern fills the buffer once per pass. Random passes refill it for each
                // chunk, keyed by offset, so any chunk can be regenerated on its own during
                // verify.
                if (!pass.IsRandom) w.Fill(pass.Fill!.Value);
                for (long at = 0; at < length; at += Chunk)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only the final chunk can be short: a 10 MiB drive is written as 4, 4 and 2
                    // MiB.
                    int n = (int)Math.Min(Chunk, length - at);
                    if (pass.IsRandom) FillRandom(w[..n], key, at);

                    RandomAccess.Write(handle, w[..n], at);
                    // Progress goes out every 16th chunk, or every 64 MiB, plus once when the pass
                    // ends.
                    if ((at / Chunk) % 16 == 0) progress?.Report(new(p + 1, passes.Count, pass.Name, at, length, Verifying: false));
                }
                // Each pass is flushed before the next one starts writing over it.
                FlushFileBuffers(handle);
                progress?.Report(new(p + 1, passes.Count, pass.Name, length, length, Verifying: false));
            }

            if (!verifyLast || passes.Count == 0)
                return 0;

            WipePass last = passes[^1];
            ulong lastKey = baseKey + (ulong)(passes.Count - 1) * 0x9E3779B97F4A7C15UL;
            // Reuses the write buffer, which is free once every pass has been written.
            var expected = new Span<byte>(wbuf, Chunk);
            var check = new Span<byte>(rbuf, Chunk);
            long mismatched = 0;
            if (!last.IsRandom) expected.Fill(last.Fill!.Value);
            for (long at = 0; at < length; at += Chunk)
            {
                ct.ThrowIfCancellationRequested();
                int n = (int)Math.Min(Chunk, length - at);
                if (last.IsRandom) FillRandom(expected[..n], lastKey, at);
                // A read can return fewer bytes than asked, and the missing ones count as
                // mismatches.
                int got = RandomAccess.Read(handle, check[..n], at);
                if (got < n || !check[..n].SequenceEqual(expected[..n]))
                    mismatched += Differences(check[..got], expected[..n]);
                if ((at / Chunk) % 16 == 0) progress?.Report(new(passes.Count, passes.Count, last.Name, at, length, Verifying: true));
            }
            progress?.Report(new(passes.Count, passes.Count, last.Name, length, length, Verifying: true));
            return mismatched;
        }
        finally
        {
            NativeMemory.AlignedFree(wbuf);
            if (rbuf is not null) NativeMemory.AlignedFree(rbuf);
        }
    }

    /// <summary>
    /// How far apart these two differ, counting a shorter read as every byte that wasn't there: a full
    /// read back that still came up short is a failure, and "0 mismatched" must never be what a wipe
    /// reports when nothing verified.
    /// </summary>
    private static long Differences(ReadOnlySpan<byte> got, ReadOnlySpan<byte> expected)
    {
        // Every missing byte counts: reading 3 of 8 expected bytes with one of them wrong gives 5
        // + 1 = 6.
        long n = expected.Length - got.Length;
        for (int i = 0; i < got.Length; i++) if (got[i] != expected[i]) n++;
        return n;
    }

    /// <summary>
    /// <paramref name="buffer"/> filled with deterministic pseudorandom bytes for (<paramref name="key"/>,
    /// <paramref name="offset"/>): one xoshiro256** stream for the whole buffer, drawn by whole 64-bit
    /// lanes, so the verify pass can produce the same bytes again.
    /// </summary>
    internal static void FillRandom(Span<byte> buffer, ulong key, long offset)
    {
        ulong state = key ^ (ulong)offset;
        ulong s0 = SplitMix(ref state), s1 = SplitMix(ref state), s2 = SplitMix(ref state), s3 = SplitMix(ref state);
        // Only whole 8-byte lanes are cast. A length that isn't a multiple of 8 leaves a tail,
        // which is filled below.
        var lanes = MemoryMarshal.Cast<byte, ulong>(buffer);
        for (int i = 0; i < lanes.Length; i++)
        {
            ulong result = BitOperations.RotateLeft(s1 * 5, 7) * 9;
            ulong t = s1 << 17;
            s2 ^= s0; s3 ^= s1; s1 ^= s2; s0 ^= s3;
            s2 ^= t;
            s3 = BitOperations.RotateLeft(s3, 45);
            lanes[i] = result;
        }
        // any tail that doesn't fill a whole lane comes from the seeding stream
        for (int i = lanes.Length * 8; i < buffer.Length; i++)
            buffer[i] = (byte)SplitMix(ref state);
    }

    /// <summary>One SplitMix64 draw, advancing <paramref name="x"/>.</summary>
    private static ulong SplitMix(ref ulong x)
    {
        ulong z = x += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    private static void FlushFileBuffers(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows()) FlushWin(handle);
    }
}
