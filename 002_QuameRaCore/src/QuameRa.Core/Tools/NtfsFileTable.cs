using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace QuameRa.Core.Tools;

/// <summary>A folder tree read from a drive's NTFS file table. Every file record carries its size, so folders are totalled without being visited, and the largest files are kept while the table is read. A drive not read this way falls to the ordinary walk.</summary>
internal static class NtfsFileTable
{
    private const int RootRecord = 5, FirstUserRecord = 16;
    private const uint ReparsePoint = 0x400;
    private const long RecordMask = 0xFFFFFFFFFFFFL;     // a reference carries its sequence number in the upper sixteen bits; the record number is what is left
    private const int ChunkBytes = 4 * 1024 * 1024;

    /// <summary>Walk a drive from its file table. Returns false when the path is not a drive root, the drive is not a fixed or removable one, the volume is not NTFS, or it cannot be opened for reading: the caller walks then.</summary>
    public static bool TryScanDrive(DiskNode top, int largestCount, ConcurrentBag<List<DiskFile>> largest, DiskScanProgress progress, CancellationToken ct)
    {
        // Only a bare drive root such as "C:\" (three characters, letter and colon) is read this
        // way.
        if (!OperatingSystem.IsWindows() || !top.IsDrive || top.Path.Length != 3 || top.Path[1] != ':' || !char.IsAsciiLetter(top.Path[0])) return false;
        try
        {
            DriveType type = new DriveInfo(top.Path).DriveType;
            if (type is not (DriveType.Removable or DriveType.Fixed)) return false;    // network, optical and RAM volumes never come this way
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
        // The device name is built from the drive letter and colon, such as \\.\C:.
        return TryScan("\\\\.\\" + top.Path[..2], top, largestCount, largest, progress, ct);
    }

    /// <summary>Read <paramref name="volume"/> (a device such as <c>\\.\C:</c>) from its table into <paramref name="top"/>. False when the table cannot be read or has no usable root directory.</summary>
    internal static bool TryScan(string volume, DiskNode top, int largestCount, ConcurrentBag<List<DiskFile>> largest, DiskScanProgress progress, CancellationToken ct)
    {
        Table table;
        try
        {
            // Others may keep reading, writing and deleting on the volume while it is read.
            using var handle = File.OpenHandle(volume, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            progress.Current = "Reading the file table of " + top.Path;
            table = Read(handle, largestCount, progress, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException) { return false; }
        // The root must have been read as a directory, or there is nothing to build on.
        if (table == null || !table.Dirs.TryGetValue(RootRecord, out Dir root) || !root.Seen) return false;
        largest.Add(table.Build(top));
        DiskAnalyzer.Total(top);
        top.FileTable = true;      // totalled from the table
        return true;
    }

    /// <summary>Every file under <paramref name="root"/> from the file table, with its path, for the value checker. A folder is entered only when <paramref name="keepFolder"/> allows it. Null when the volume cannot be read as NTFS or the table has no usable root: the caller then falls to the walk.</summary>
    internal static List<TableFile> TryList(string volume, string root, Func<string, FileAttributes, bool> keepFolder, CancellationToken ct)
    {
        Table table;
        try
        {
            using var handle = File.OpenHandle(volume, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Zero largest files and a throwaway progress: only the file list is wanted.
            table = Read(handle, 0, new(), ct, keepFiles: true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException) { return null; }
        if (table?.Files == null || !table.Dirs.TryGetValue(RootRecord, out Dir rootDir) || !rootDir.Seen) return null;

        // A folder whose parent chain never reaches the root is never placed, so its files are
        // dropped below.
        Dictionary<long, List<long>> children = [];
        foreach (var (record, d) in table.Dirs)
            if (d.Seen && !d.Reparse && record != RootRecord && record >= FirstUserRecord && d.Parent >= 0)
            {
                if (!children.TryGetValue(d.Parent, out var list)) children[d.Parent] = list = [];
                list.Add(record);
            }
        Dictionary<long, string> paths = new() { [RootRecord] = root };
        Queue<long> queue = new();
        queue.Enqueue(RootRecord);
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            long at = queue.Dequeue();
            if (!children.TryGetValue(at, out var under)) continue;
            foreach (long record in under)
            {
                if (paths.ContainsKey(record)) continue;
                Dir d = table.Dirs[record];
                string path = Path.Combine(paths[at], d.Name);
                // A refused folder gets no path, so nothing beneath it is listed.
                if (!keepFolder(path, (FileAttributes)d.Attributes)) continue;     // the caller's folder rules
                paths[record] = path;
                queue.Enqueue(record);
            }
        }

        List<TableFile> files = new(table.Files.Count);
        foreach (FileRecord f in table.Files)
            if (paths.TryGetValue(f.Parent, out string dir))
            {
                DateTime modified;
                // A time outside DateTime's range becomes MinValue rather than failing the list.
                try { modified = DateTime.FromFileTimeUtc(f.Modified); }
                catch (ArgumentOutOfRangeException) { modified = DateTime.MinValue; }
                files.Add(new(Path.Combine(dir, f.Name), f.Size, modified, (FileAttributes)f.Attributes));
            }
        return files;
    }

    /// <summary>One file a drive's table lists, with its place on the drive. The size is the file's logical size, and the time is of the last write; the attributes keep what the file wears (hidden, system, reparse).</summary>
    internal readonly record struct TableFile(string Path, long Size, DateTime LastWriteUtc, FileAttributes Attributes);

    /// <summary>A file as the table lists it, kept for <see cref="TryList"/>: its name, the record of its folder, its size, last write and attributes.</summary>
    private readonly record struct FileRecord(string Name, long Parent, long Size, long Modified, uint Attributes);

    // The volume's geometry, read from its boot sector.
    private sealed record Volume(int SectorSize, int ClusterSize, long MftCluster, int RecordSize);

    private static Volume ReadBoot(SafeFileHandle handle)
    {
        // 4096 bytes is a multiple of every sector size accepted below.
        byte[] sector = new byte[4096];
        ReadExactly(handle, sector, 0);
        // The OEM name at offset 3 must be "NTFS" padded to eight bytes.
        if (Encoding.ASCII.GetString(sector, 3, 8) != "NTFS    ") return null;                 // not NTFS
        int sectorSize = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(11));
        int sectorsPerCluster = sector[13];
        if (sectorSize is not (512 or 1024 or 2048 or 4096)) return null;
        // A sectors-per-cluster byte above 128 holds a negative power of two, so the cluster is
        // 2^(256 − byte) bytes. For example, 244 gives 1 << 12 = 4096, and 512-byte sectors at 8
        // per cluster also give 4096.
        long cluster = sectorsPerCluster <= 128 ? (long)sectorSize * sectorsPerCluster : 1L << (256 - sectorsPerCluster);
        // The cluster must be a power of two, from one sector up to 2 MiB.
        if (cluster < sectorSize || cluster > 2 * 1024 * 1024 || (cluster & (cluster - 1)) != 0) return null;
        long mft = BinaryPrimitives.ReadInt64LittleEndian(sector.AsSpan(48));
        int raw = (sbyte)sector[64];
        // The signed byte counts clusters per record when positive, and is a negative power of two
        // when not. For example, −10 gives 1 << 10 = 1024-byte records.
        long record = raw > 0 ? raw * cluster : 1L << -raw;
        if (record < 512 || record > 64 * 1024 || (record & (record - 1)) != 0 || mft <= 0) return null;
        return new(sectorSize, (int)cluster, mft, (int)record);
    }

    private static Table Read(SafeFileHandle handle, int largestCount, DiskScanProgress progress, CancellationToken ct, bool keepFiles = false)
    {
        Volume volume = ReadBoot(handle);
        if (volume == null) return null;
        int record = volume.RecordSize;
        // At least one sector, so the read of record zero is sector-sized even when records are
        // smaller. For example, 1024-byte records on 4096-byte sectors read 4096.
        byte[] buffer = new byte[Math.Max(record, volume.SectorSize)];

        // Record zero describes the file table itself; its $DATA says where the table lies on the disk.
        ReadExactly(handle, buffer, volume.MftCluster * volume.ClusterSize);
        Span<byte> rec0 = buffer.AsSpan(0, record);
        if (!Fixup(rec0)) return null;                       // a torn record zero: the walk takes the drive instead
        var mftRuns = new List<(long Vcn, long Lcn, long Count)>();
        if (!MftRuns(rec0, mftRuns, out long mftLength, out bool rec0HasList)) return null;

        Runs mft = new(handle, volume.ClusterSize, mftRuns);

        // Once the table has outgrown record zero, the rest of its $DATA runs lie in records named by its $ATTRIBUTE_LIST.
        if (rec0HasList && !MoreMftRuns(rec0, mft, record, mftRuns)) return null;

        // Records are capped at int.MaxValue so the record count fits an int.
        long records = Math.Min(mftLength / record, int.MaxValue);
        // Record 5 must lie within the table. The runs together must also span every record to be
        // read.
        if (records <= RootRecord || mftRuns.Sum(r => r.Count) * (long)volume.ClusterSize < records * record) return null;   // a map shorter than the table: left to the walk

        Table table = new(largestCount, keepFiles);
        Dictionary<long, Entry> bases = []; // records whose attributes are spread over several, keyed by the base record they belong to
        long chunk = Math.Max(ChunkBytes, Math.Max(record, volume.ClusterSize));
        // The extra cluster holds the round-up of the last chunk.
        byte[] stage = new byte[chunk + volume.ClusterSize];
        long end = records * record, offset = 0;
        while (offset < end)
        {
            ct.ThrowIfCancellationRequested();
            long length = Math.Min(chunk, end - offset);
            // Rounded up to whole clusters. The read stays inside the map, because the check above
            // counts whole clusters, and the stage has a spare cluster to hold it.
            long ending = (length + volume.ClusterSize - 1) / volume.ClusterSize * volume.ClusterSize;
            mft.Read(offset, stage.AsSpan(0, (int)ending));
            for (int at = 0; at + record <= length; at += record)
            {
                long index = (offset + at) / record;
                Span<byte> r = stage.AsSpan(at, record);
                if (!Fixup(r)) continue;                     // a torn or unused record is skipped
                Entry entry = Parse(r, index, out long owner);
                if (entry == null) continue;
                // A record with an attribute list, or an extension record of another file, is only
                // complete once every record has been read. The base can come before or after its
                // extensions.
                if (owner == index && !entry.HasList)
                {
                    if (entry.InUse) table.Add(index, entry, progress);
                    continue;
                }
                if (!bases.TryGetValue(owner, out Entry joined)) bases[owner] = joined = new();
                // Only the base record's flags, attributes and time are trusted. Take runs after
                // them, so a name, parent or size from an extension record read earlier is kept.
                if (owner == index) { joined.HasBase = true; joined.InUse = entry.InUse; joined.IsDir = entry.IsDir; joined.Attributes = entry.Attributes; joined.Modified = entry.Modified; }
                joined.Take(entry);
            }
            // The chunk is 4 MiB, a multiple of every allowed record size (at most 64 KiB), so no
            // record straddles two chunks.
            offset += chunk;
        }
        // Files whose attributes are spread over several records are added once every record has been read.
        foreach (var (index, joined) in bases)
            if (joined.HasBase && joined.InUse) table.Add(index, joined, progress);
        return table;
    }

    /// <summary>Undo the update sequence fixup, restoring the two bytes each sector's last two held when the record was written. Returns false when the record is not a valid file record.</summary>
    internal static bool Fixup(Span<byte> r)
    {
        if (r.Length < 48 || BinaryPrimitives.ReadUInt32LittleEndian(r) != 0x454C4946) return false;      // "FILE"
        int array = BinaryPrimitives.ReadUInt16LittleEndian(r[4..]), count = BinaryPrimitives.ReadUInt16LittleEndian(r[6..]);
        if (count < 2 || array + count * 2 > r.Length) return false;
        // The update sequence count includes the signature itself, so there are count − 1 sectors.
        // For example, a 1024-byte record with count 3 has 512-byte strides, and the bytes at 510
        // and 1022 must match the signature before the saved pairs are put back.
        int sector = r.Length / (count - 1);
        if (sector < 0x100 || sector * (count - 1) != r.Length) return false;
        ushort signature = BinaryPrimitives.ReadUInt16LittleEndian(r[array..]);
        for (int i = 1; i < count; i++)
        {
            int end = i * sector - 2;
            if (BinaryPrimitives.ReadUInt16LittleEndian(r[end..]) != signature) return false;
            r[end] = r[array + 2 * i];
            r[end + 1] = r[array + 2 * i + 1];
        }
        return true;
    }

    private static List<(uint Type, int At, int Length)> AttributesOf(ReadOnlySpan<byte> r)
    {
        List<(uint Type, int At, int Length)> attributes = [];
        int at = BinaryPrimitives.ReadUInt16LittleEndian(r[20..]);
        // Clamped so a corrupt used-length cannot send reads past the record.
        int used = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(r[24..]), (uint)r.Length);
        while (at + 16 <= used)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(r[at..]);
            if (type == 0xFFFFFFFF) break;                   // end of attributes
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(r[(at + 4)..]);
            // An attribute shorter than its header would never advance; the scan stops instead.
            if (length < 16 || at + length > used) break;
            attributes.Add((type, at, length));
            at += length;
        }
        return attributes;
    }

    /// <summary>The resident value of an attribute, or an empty span for a value that lives outside the record.</summary>
    private static ReadOnlySpan<byte> Value(ReadOnlySpan<byte> a)
    {
        // Byte 8 is the non-resident flag.
        if (a[8] != 0 || a.Length < 24) return [];
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(a[16..]), offset = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
        if ((long)offset + length > a.Length) return [];
        return a.Slice(offset, length);
    }

    private static Entry Parse(ReadOnlySpan<byte> r, long index, out long owner)
    {
        int flags = BinaryPrimitives.ReadUInt16LittleEndian(r[22..]);
        long reference = BinaryPrimitives.ReadInt64LittleEndian(r[32..]) & RecordMask;   // zero for the base record itself
        owner = reference == 0 ? index : reference;
        var entry = new Entry { InUse = (flags & 1) != 0, IsDir = (flags & 2) != 0 };
        int best = -1;
        foreach (var (type, at, length) in AttributesOf(r))
        {
            var a = r.Slice(at, length);
            switch (type)
            {
                case 0x10 /* standard information */:
                    var info = Value(a);
                    // Standard information holds the last write time at offset 8 and the file
                    // attributes at offset 32.
                    if (info.Length >= 36) { entry.Modified = BinaryPrimitives.ReadInt64LittleEndian(info[8..]); entry.Attributes = BinaryPrimitives.ReadUInt32LittleEndian(info[32..]); }
                    break;
                case 0x20 /* attribute list */:
                    entry.HasList = true;
                    break;
                case 0x30 /* file name */:
                    var name = Value(a);
                    if (name.Length >= 66)
                    {
                        int nameLength = name[64], nameSpace = name[65];
                        if (nameSpace != 2 && 66 + nameLength * 2 <= name.Length)
                        {
                            // Namespace 2 is the DOS-only short name and is skipped above. Win32
                            // names (1 and 3) outrank POSIX names (0), and the first name of a
                            // given rank stays, since the test is strictly greater.
                            int rank = nameSpace is 1 or 3 ? 2 : 1;          // long name outranks the short DOS name
                            if (rank > best)
                            {
                                best = rank;
                                entry.Name = Encoding.Unicode.GetString(name.Slice(66, nameLength * 2));
                                // The first eight bytes of a file name value are the parent's
                                // reference; masking leaves its record number.
                                entry.Parent = BinaryPrimitives.ReadInt64LittleEndian(name) & RecordMask;
                            }
                        }
                    }
                    break;
                case 0x80 /* data */:
                    // Byte 9 is the attribute's name length.
                    if (a[9] != 0) break;                        // a named stream is not the file
                    // A resident value's length is the file size. If no unnamed $DATA is found,
                    // Size stays −1 and is counted as zero.
                    if (a[8] == 0) entry.Size = BinaryPrimitives.ReadUInt32LittleEndian(a[16..]);
                    else if (a.Length >= 64 && BinaryPrimitives.ReadInt64LittleEndian(a[16..]) == 0)
                        entry.Size = BinaryPrimitives.ReadInt64LittleEndian(a[48..]);   // only the extent starting at VCN zero carries the size
                    break;
            }
        }
        return entry;
    }

    /// <summary>The $MFT's own data runs from record zero, its length, and whether record zero has an attribute list naming further records.</summary>
    private static bool MftRuns(ReadOnlySpan<byte> rec0, List<(long Vcn, long Lcn, long Count)> runs, out long length, out bool hasList)
    {
        length = 0;
        hasList = false;
        bool found = false;
        foreach (var (type, at, attributeLength) in AttributesOf(rec0))
        {
            var a = rec0.Slice(at, attributeLength);
            if (type == 0x20) hasList = true;
            // Record zero's name-list flag is noted whatever the attribute's type.
            if (type != 0x80 || a[9] != 0 || a[8] == 0 || a.Length < 64) continue;       // only the unnamed, non-resident stream of the table's data
            if (BinaryPrimitives.ReadInt64LittleEndian(a[16..]) != 0) continue;        // a later extent comes with the attribute list
            length = BinaryPrimitives.ReadInt64LittleEndian(a[56..]);
            if (!DecodeRuns(a, 0, runs)) return false;
            found = true;
        }
        return found && length > 0;
    }

    /// <summary>The rest of the $MFT's data runs: record zero's $ATTRIBUTE_LIST names the records holding the later $DATA extents, each by its starting VCN. Those records are read through the runs known so far, in VCN order, and their runs added.</summary>
    private static bool MoreMftRuns(ReadOnlySpan<byte> rec0, Runs mft, int recordSize, List<(long Vcn, long Lcn, long Count)> runs)
    {
        // Every $DATA extent the list places outside record zero, by its starting VCN and the record that holds it.
        List<(long Vcn, long Reference)> listings = [];
        foreach (var (type, at, attributeLength) in AttributesOf(rec0))
        {
            if (type != 0x20) continue;
            var payload = Value(rec0.Slice(at, attributeLength));
            if (payload.IsEmpty) return false;
            for (int offset = 0; offset + 26 <= payload.Length;)    // the fixed portion of every entry is 26 bytes; a name may follow
            {
                uint entryType = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
                int entryLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[(offset + 4)..]);
                if (entryLength < 26 || offset + entryLength > payload.Length) return false;
                long start = BinaryPrimitives.ReadInt64LittleEndian(payload[(offset + 8)..]);
                long reference = BinaryPrimitives.ReadInt64LittleEndian(payload[(offset + 16)..]) & RecordMask;    // zero for an attribute still housed in record zero, already placed by the first pass
                // The byte at offset 6 is the name length; only entries for the unnamed $DATA
                // stream are kept.
                if (entryType == 0x80 && payload[offset + 6] == 0 && reference != 0) listings.Add((start, reference));
                offset += entryLength;
            }
        }
        // Each record is read through the runs known so far, since a record can sit in a run only just discovered.
        byte[] stage = new byte[Math.Max(recordSize, mft.ClusterSize) + mft.ClusterSize];
        // In VCN order, so each listed extension record lies in clusters already mapped by the
        // extents before it.
        foreach (var (vcn, reference) in listings.OrderBy(p => p.Vcn))
        {
            long start = reference * recordSize;
            // The record is read from the cluster holding its start. For example, with 4096-byte
            // clusters and 1024-byte records, reference 37 starts at 37888, begin is 36864, and
            // last is 4096, which fits the stage of record-or-cluster plus a cluster.
            long begin = start / mft.ClusterSize * mft.ClusterSize;
            long last = (start + recordSize - begin + mft.ClusterSize - 1) / mft.ClusterSize * mft.ClusterSize;
            // The byte count runs from the cluster start, so begin + last is the furthest byte
            // read.
            if (!mft.Covers(begin + last)) return false;                  // a reference outside the mapped table is left to the walk
            mft.Read(begin, stage.AsSpan(0, (int)last));
            Span<byte> r = stage.AsSpan((int)(start - begin), recordSize);
            if (!Fixup(r)) return false;
            bool done = false;
            foreach (var (type, at, attributeLength) in AttributesOf(r))
            {
                var a = r.Slice(at, attributeLength);
                if (type != 0x80 || a[9] != 0 || a[8] == 0) continue;
                if (BinaryPrimitives.ReadInt64LittleEndian(a[16..]) != vcn) continue;
                if (!DecodeRuns(a, vcn, runs)) return false;
                done = true;
            }
            if (!done) return false;
            // Runs holds the same list that DecodeRuns just grew, so its sorted copy is rebuilt
            // before the next lookup.
            mft.Refresh();                                        // the records that follow may lie in the runs just added
        }
        return true;
    }

    /// <summary>A non-resident attribute's run list: <paramref name="vcn"/> is the first cluster of the attribute's, and the cluster numbers are added into one another as the list gives them.</summary>
    internal static bool DecodeRuns(ReadOnlySpan<byte> a, long vcn, List<(long Vcn, long Lcn, long Count)> runs)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(a[32..]);
        long lcn = 0;
        while (offset < a.Length)
        {
            byte header = a[offset];
            if (header == 0) return true;              // end of list
            int countBytes = header & 0xF, offsetBytes = header >> 4;
            // The low nibble is the length of the count and the high nibble the length of the
            // offset. For example, header 0x31 means a one-byte count and a three-byte offset.
            if (countBytes is > 8 or 0 || offsetBytes > 8 || offset + 1 + countBytes + offsetBytes > a.Length) return false;
            long count = 0;
            for (int i = 0; i < countBytes; i++) count |= (long)a[offset + 1 + i] << (8 * i);
            if (count <= 0) return false;
            // A sparse run keeps the running LCN unchanged, and Lcn −1 makes Runs.Read fill it
            // with zeros.
            if (offsetBytes == 0) runs.Add((vcn, -1, count));      // sparse: reads as zero from here
            else
            {
                long delta = 0;
                for (int i = 0; i < offsetBytes; i++) delta |= (long)a[offset + 1 + countBytes + i] << (8 * i);
                // The top bit of the last offset byte signs the delta, which is extended so a run
                // can lie before the previous one. For example, one byte 0xF0 gives −16.
                if (offsetBytes < 8 && (a[offset + countBytes + offsetBytes] & 0x80) != 0) delta |= -1L << (8 * offsetBytes);
                lcn += delta;
                if (lcn < 0) return false;
                runs.Add((vcn, lcn, count));
            }
            vcn += count;
            offset += 1 + countBytes + offsetBytes;
        }
        // A list without a zero header byte is rejected rather than taken as complete.
        return false;                               // ran off the record without its terminator
    }

    private static void ReadExactly(SafeFileHandle handle, Span<byte> dest, long offset)
    {
        while (dest.Length > 0)
        {
            int read = RandomAccess.Read(handle, dest, offset);
            if (read <= 0) throw new InvalidDataException("The drive ended early.");
            dest = dest[read..];
            offset += read;
        }
    }

    /// <summary>The file table's folders: a name, a parent, and what their own files hold, by kind.</summary>
    private sealed class Dir
    {
        public string Name = "";
        public long Parent = -1, OwnBytes;
        public int OwnFiles;
        public uint Attributes;
        public bool Seen, Reparse;   // a reparse point is not entered, as by the walk
        public long[] Kinds;
    }

    private sealed class Entry
    {
        public string Name;
        public long Parent = -1, Size = -1;
        public bool InUse, IsDir, HasBase, HasList;
        public uint Attributes;
        public long Modified;
        /// <summary>Fill in what an earlier record of the same file did not carry.</summary>
        public void Take(Entry other)
        {
            // Only fields still missing are filled.
            Name ??= other.Name;
            if (Parent < 0) Parent = other.Parent;
            if (Size < 0) Size = other.Size;
        }
    }

    /// <summary>The largest files, held with the record that names them: a directory's name is not known until every record has been read, so the files carry a reference and the tree is built after.</summary>
    private readonly record struct Candidate(long Record, string Name, long Parent, long Modified);

    /// <summary>Everything the file table holds: the folders with the sizes filled in, and a short list of the largest files with their records, held until the folders' names are known.</summary>
    private sealed class Table(int largestCount, bool keepFiles = false)
    {
        public readonly Dictionary<long, Dir> Dirs = [];
        // Every file read, kept only when a list of files is wanted.
        public readonly List<FileRecord> Files = keepFiles ? [] : null;

        // The largest files, kept while the table is read: a larger file displaces the smallest held. A margin of spare places covers files whose folder is never reached. A folder's name is not known when its file is seen, so a reference is held, and the paths are built and the list ordered when every record has been read.
        private readonly PriorityQueue<Candidate, long> _largest = new();

        private Dir DirOf(long record) => Dirs.TryGetValue(record, out var d) ? d : Dirs[record] = new();

        public void Add(long record, Entry e, DiskScanProgress progress)
        {
            if (record < FirstUserRecord && record != RootRecord) return;       // the reserved records: the file table itself, the drive's bitmap, and so on
            if (e.IsDir)
            {
                var d = DirOf(record);
                d.Seen = true;
                d.Name = e.Name ?? "";
                d.Parent = record == RootRecord ? -1 : e.Parent;   // the volume root names its own record as its parent
                d.Reparse = (e.Attributes & ReparsePoint) != 0;
                d.Attributes = e.Attributes;
                return;
            }
            if (e.Name == null || e.Parent < 0 || (e.Attributes & ReparsePoint) != 0) return;
            // Size −1 means no unnamed $DATA was found and is charged as zero.
            long size = Math.Max(0, e.Size);
            Files?.Add(new(e.Name, e.Parent, size, e.Modified, e.Attributes));
            var holder = DirOf(e.Parent);                       // its own files are charged to its node once built
            holder.OwnBytes += size;
            holder.OwnFiles++;
            (holder.Kinds ??= new long[FileKinds.All.Count])[(int)FileKinds.Of(e.Name)] += size;
            progress.Add(1, size);
            if (largestCount <= 0) return;                      // no list of largest files wanted
            var candidate = new Candidate(record, e.Name, e.Parent, e.Modified);
            // The heap's smallest size is at its head, so EnqueueDequeue drops the smallest of the
            // held files once 64 spares beyond the wanted count are full.
            if (_largest.Count < largestCount + 64) _largest.Enqueue(candidate, size);
            else if (_largest.TryPeek(out var _, out long smallest) && size > smallest) _largest.EnqueueDequeue(candidate, size);
        }

        /// <summary>Build the drive from its records: each folder becomes a node, filled from the counts gathered above, and the largest files are given their paths.</summary>
        public List<DiskFile> Build(DiskNode top)
        {
            var children = new Dictionary<long, List<long>>();
            foreach (var (record, d) in Dirs)
                if (d.Seen && !d.Reparse && record != RootRecord && record >= FirstUserRecord && d.Parent >= 0)
                {
                    if (!children.TryGetValue(d.Parent, out var list)) children[d.Parent] = list = [];
                    list.Add(record);
                }
            var nodes = new Dictionary<long, DiskNode> { [RootRecord] = top };
            Fill(top, Dirs[RootRecord]);
            var queue = new Queue<long>();
            queue.Enqueue(RootRecord);
            while (queue.Count > 0)
            {
                long at = queue.Dequeue();
                if (!children.TryGetValue(at, out var under)) continue;
                var node = nodes[at];
                foreach (long record in under)
                {
                    if (nodes.ContainsKey(record)) continue;
                    var d = Dirs[record];
                    var child = new DiskNode(d.Name, node);
                    Fill(child, d);
                    node.Children.Add(child);
                    nodes[record] = child;
                    queue.Enqueue(record);
                }
            }

            var files = new List<DiskFile>(_largest.Count);
            // Dequeued smallest first; files whose folder never became a node are skipped here.
            while (_largest.TryDequeue(out var candidate, out long size))
                if (nodes.TryGetValue(candidate.Parent, out DiskNode folder))
                {
                    DateTime modified;
                    // Local time here, while TryList converts the same field as UTC. A value
                    // outside DateTime's range becomes MinValue.
                    try { modified = DateTime.FromFileTime(candidate.Modified); }
                    catch (ArgumentOutOfRangeException) { modified = DateTime.MinValue; }
                    files.Add(new(Path.Combine(folder.Path, candidate.Name), candidate.Name, size, modified));
                }
            files.Reverse();                                    // largest first, as the walk leaves them
            // The spare places are cut only after the files whose folder was never reached have
            // gone.
            if (files.Count > largestCount) files.RemoveRange(largestCount, files.Count - largestCount);
            return files;
        }

        private static void Fill(DiskNode node, Dir d)
        {
            node.OwnBytes = d.OwnBytes;
            node.OwnFiles = d.OwnFiles;
            if (d.Kinds != null) Array.Copy(d.Kinds, node.OwnKindBytes, d.Kinds.Length);
        }
    }

    /// <summary>Reads of the file table at arbitrary offsets through its run list: each run maps a stretch of the table's clusters to the volume's, and a sparse run reads as zeros. <paramref name="dest"/> is overwritten.</summary>
    private sealed class Runs(SafeFileHandle handle, int clusterSize, List<(long Vcn, long Lcn, long Count)> runs)
    {
        public int ClusterSize { get; } = clusterSize;
        /// <summary>
        /// A sorted snapshot; it must be refreshed when the run list grows.
        /// </summary>
        private (long Vcn, long Lcn, long Count)[] _sorted = runs.OrderBy(r => r.Vcn).ToArray();

        public void Refresh() => _sorted = runs.OrderBy(r => r.Vcn).ToArray();

        /// <summary>Whether the runs read so far map the table's first <paramref name="end"/> bytes without a gap.</summary>
        public bool Covers(long end)
        {
            long next = 0;
            foreach (var r in _sorted)
            {
                // The map must start at VCN 0 and run without gaps up to the end asked for.
                if (r.Vcn != next) return false;     // a gap in the map
                next += r.Count;
                if (next * ClusterSize >= end) return true;
            }
            return false;
        }

        public void Read(long offset, Span<byte> dest)
        {
            int at = 0;
            while (dest.Length > 0)
            {
                long cluster = offset / ClusterSize;
                while (at < _sorted.Length && _sorted[at].Vcn + _sorted[at].Count <= cluster) at++;
                if (at == _sorted.Length || _sorted[at].Vcn > cluster) throw new InvalidDataException("The file table has a gap.");
                var mapped = _sorted[at];
                long inside = offset - mapped.Vcn * ClusterSize;
                // A read stops at the end of the current run and continues in the next.
                int length = (int)Math.Min(dest.Length, mapped.Count * ClusterSize - inside);
                if (mapped.Lcn < 0) dest.Slice(0, length).Clear();
                else ReadExactly(handle, dest.Slice(0, length), mapped.Lcn * ClusterSize + inside);
                dest = dest[length..];
                offset += length;
            }
        }
    }
}
