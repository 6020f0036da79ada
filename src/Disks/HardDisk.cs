using System.Buffers.Binary;
using System.IO;
using DiskAnalyzer.Fat;

namespace DiskAnalyzer.Disks;

/// <summary>
/// An Amiga hard disk image: a Rigid Disk Block with its partition list and the filesystems
/// it stores, or, where no RDB turns up, a hard file read as one partition spanning the file.
/// A dump whose 16-bit words are swapped is recognised by its RDB and read swapped back.
/// </summary>
public sealed class HardDisk
{
    /// <summary>The file the image was read from.</summary>
    public string Path { get; }

    /// <summary>The partition table, in order (#145).</summary>
    public IReadOnlyList<Partition> Partitions { get; }

    /// <summary>RDB-declared filesystems: each FSHD's DosType+version and the code size from LSEGs (#145).</summary>
    public IReadOnlyList<StoredFileSystem> FileSystems { get; }

    /// <summary>Everything this file is, as the Disks tab lists them (#145).</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Facts { get; }

    /// <summary>Everything that looks wrong about the file's format; an empty list for most real files (#145).</summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>True when the file's 16-bit words were found swapped, so it was read swapped back.</summary>
    public bool Swapped { get; }

    /// <summary>False for a hard file with no RDB at all, read as a single partition.</summary>
    public bool HasRdb { get; }

    private readonly byte[] bytes;
    private readonly Checksums fileSums;
    private HardDisk(string path, byte[] bytes, Checksums sha, bool swapped, bool rdb,
        List<Partition> partitions, List<StoredFileSystem> fs, List<KeyValuePair<string, string>> facts, List<string> notes)
    {
        Path = path; this.bytes = bytes; fileSums = sha; Swapped = swapped; HasRdb = rdb;
        Partitions = partitions; FileSystems = fs; Facts = facts; Notes = notes;
    }

    /// <summary>A DosType as text: its four characters, or the first three and the last byte's number, as in DOS\1.</summary>
    public static string DosTypeText(uint t)
    {
        byte[] c = [(byte)(t >> 24), (byte)(t >> 16), (byte)(t >> 8), (byte)t];
        string head = System.Text.Encoding.ASCII.GetString(c, 0, 3);
        return c[3] >= 32 ? System.Text.Encoding.ASCII.GetString(c) : $"{head}\\{c[3]}";
    }

    /// <summary>Reads a whole file as an Amiga RDB disk image and names what is in it (#145), or,
    /// with no RDB in its first blocks, as exactly one partition spanning the whole file.
    /// Nothing here copies the file unless its words have to be swapped back.</summary>
    public static HardDisk Read(string path, byte[] file, Checksums sha)
    {
        // L captures the variable file, not its value, so once the swap replaces file at 71 every
        // later read sees the swapped copy.
        uint L(int block, int offset) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(block * 512 + offset));
        string BStr(int block, int offset, int max)
        {
            // The first byte is the string's length, capped at max so a bad count stays inside the
            // field: a count of 40 with max 31 reads 31 characters.
            int n = Math.Min(file[block * 512 + offset], max);
            return System.Text.Encoding.Latin1.GetString(file, block * 512 + offset + 1, n);
        }
        // A fixed-width field, padded out with zeros or spaces.
        string Fixed(int block, int offset, int p) => System.Text.Encoding.Latin1.GetString(file, block * 512 + offset, p).TrimEnd('\0', ' ');
        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>();
        bool swapped = false;
        int block0 = FindRdsk(file);
        // Only the 16 blocks FindRdsk looks at are swapped for the test, so a hard file with no
        // RDB costs an 8 KB copy rather than a copy of the whole image.
        if (block0 < 0 && FindRdsk(SwapWords(file, 16 * 512)) >= 0)
        {
            file = SwapWords(file, file.Length);
            swapped = true;
            block0 = FindRdsk(file);
            facts.Add(new("Byte order", "16-bit words swapped in the dump; read swapped back"));
        }
        var parts = new List<Partition>();
        var fs = new List<StoredFileSystem>();
        if (block0 < 0)
        {
            // No RDB at all: a hard file, read as one partition over the whole image.
            uint dosType = file.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(file) : 0;
            long total = file.Length / 512;
            if (file.AsSpan().IndexOfAnyExcept((byte)0) < 0)
                notes.Add("every byte of the image is zero: nothing was ever written to it");
            // The fallback partition starts at block 0 and covers every whole 512-byte block. Its
            // high cylinder assumes 32 blocks per cylinder: 4096 blocks gives cylinders 0 to 127.
            parts.Add(new("", dosType, 0, total, 2, 512, 1, 32, 0, (int)(total / (long)32) - 1, false, 0, -1));
            facts.Add(new("Layout", "hard file: one partition, no RDB"));
            return new(path, file, sha, swapped, false, parts, fs, facts, notes);
        }
        var disk = file.AsSpan();
        bool diskSumOk = BlockSumOk(file, block0);
        int sectorSize = (int)L(block0, 16);
        facts.Add(new("RDB", $"block {block0}{(diskSumOk ? "" : ", checksum wrong")}"));
        facts.Add(new("Drive", $"{Fixed(block0, 160, 8)} {Fixed(block0, 168, 16)} {Fixed(block0, 184, 4)}".Trim()));
        facts.Add(new("Geometry", $"{L(block0, 64)} cylinders, {L(block0, 72)} heads, {L(block0, 68)} sectors, {sectorSize}-byte blocks"));
        if (!diskSumOk) notes.Add("the RDB block " + block0 + "'s checksum is wrong");
        if (sectorSize != 512) notes.Add($"the RDB gives {sectorSize}-byte blocks; this reader takes 512");
        // The partition list: each PART's own window, Name, DosType and environment (#145).
        var seen = new HashSet<uint>();
        uint part = L(block0, 28);
        // The list ends at 0xFFFFFFFF. The ulong sum keeps a huge block number from wrapping, and
        // a block must lie wholly inside the file. Since a byte array's length fits an int, b *
        // 512 below can't overflow. seen stops a list that links back on itself.
        while (part != 0xFFFFFFFFu && (long)(part * 512UL + 512) <= file.Length && seen.Add(part))
        {
            int b = (int)part;
            // Stop here instead of following a next-link out of a block that isn't a PART.
            if (!disk.Slice(b * 512, 4).SequenceEqual("PART"u8)) { notes.Add($"block {part} in the partition list is not a PART block"); break; }
            if (!BlockSumOk(file, b)) notes.Add($"PART block {part}'s checksum is wrong");
            int env = b * 512 + 128;
            uint at(int q) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(env + 4 * q));
            // Entries are read by index from the environment table at byte 128; at(0) is the
            // table's highest index, so entries 15 and 16 are read only when the table reaches
            // them.
            int vectors = (int)at(3), size = (int)at(5), maskWords = (int)at(6);
            int low = (int)at(9), high = (int)at(10), reserved = (int)at(1) * 4;
            uint dos = at(0) >= 16 ? (uint)(int)at(16) : 0x444F5300u;
            int flags = at(0) >= 15 ? (int)at(15) : 0;
            // Both ends are in blocks, cylinder times at(3) times at(5). With low 2, high 79, 2
            // and 11 this gives start 44 and count 1716.
            long blk = (long)low * vectors * size, count = (long)(high - low + 1) * vectors * size;
            parts.Add(new(BStr(b, 36, 31), dos, blk, count, maskWords, reserved, vectors, size, low, high,
                (L(b, 20) & 1u) != 0, flags, b));
            part = L(b, 16);
        }
        // The filesystems the RDB stores (#145).
        seen.Clear();
        uint fsh = L(block0, 32);
        while (fsh != 0xFFFFFFFFu && (long)(fsh * 512UL + 512) <= file.Length && seen.Add(fsh))
        {
            int b = (int)fsh;
            if (!disk.Slice(b * 512, 4).SequenceEqual("FSHD"u8)) { notes.Add($"block {fsh} in the filesystem list is not an FSHD block"); break; }
            bool codeSumOk = BlockSumOk(file, b);
            var code = new List<byte>();
            int lsegs = 0;
            var seenLseg = new HashSet<uint>();
            uint lseg = L(b, 72);
            while (lseg != 0xFFFFFFFFu && (long)(lseg * 512UL + 512) <= file.Length && seenLseg.Add(lseg))
            {
                // A broken LSEG chain also marks the code's checksum wrong, so the facts and notes
                // report it.
                if (!disk.Slice((int)lseg * 512, 4).SequenceEqual("LSEG"u8)) { notes.Add($"block {lseg} in a filesystem's code is not an LSEG block"); codeSumOk = false; break; }
                codeSumOk &= BlockSumOk(file, (int)lseg);
                int dataWords = (int)L((int)lseg, 4);
                // The data starts after a 20-byte header. The block's own longword count, at most
                // 128, sets the length: 128 gives 492 bytes. A count under 5, or one that went
                // negative in the int cast, adds nothing.
                code.AddRange(file.AsSpan((int)lseg * 512 + 20, Math.Max(0, Math.Min(dataWords, 128) * 4 - 20)).ToArray());
                lsegs++;
                lseg = L((int)lseg, 16);
            }
            // The code of all LSEGs is joined first, so a version string split across two blocks
            // is still found. The version's high 16 bits are shown as the major number and the low
            // 16 bits as the minor.
            fs.Add(new(L(b, 32), L(b, 36), lsegs, VersionString(code.ToArray()), codeSumOk));
            if (!codeSumOk) notes.Add($"the filesystem stored at block {fsh} has a block with a wrong checksum");
            fsh = L(b, 16);
        }
        facts.Add(new("Layout", $"RDB, {parts.Count} partition{(parts.Count == 1 ? "" : "s")}"));
        foreach (var f in fs)
            facts.Add(new("Filesystem", $"{DosTypeText(f.DosType)} {f.Version >> 16}.{f.Version & 0xFFFF}" + (f.VersionString is null ? "" : " (" + f.VersionString + ")") + $", {f.Blocks} blocks of code" + (f.ChecksumsRight ? "" : ", a checksum wrong")));
        return new(path, file, sha, swapped, true, parts, fs, facts, notes);
    }

    private static int FindRdsk(byte[] file)
    {
        // The RDB may sit in any of the first 16 blocks; a block cut short by the end of the file
        // isn't tested.
        for (int b = 0; b < 16 && b * 512 + 512 <= file.Length; b++)
            if (file.AsSpan(b * 512, 4).SequenceEqual("RDSK"u8)) return b;
        return -1;
    }

    private static byte[] SwapWords(byte[] file, int length)
    {
        var o = new byte[Math.Min(length, file.Length)];
        for (int i = 0; i + 1 < o.Length; i += 2) { o[i] = file[i + 1]; o[i + 1] = file[i]; }
        return o;
    }

    private static bool BlockSumOk(byte[] file, int block)
    {
        // The block's second longword is how many longwords the sum covers; a count outside 2 to
        // 128 can't fit a 512-byte block. The sum wraps as uint and holds only when it comes to
        // zero.
        int o = block * 512, n = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(o + 4));
        if (n < 2 || n > 128) return false;
        uint sum = 0;
        for (int i = 0; i < n; i++) sum += BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(o + 4 * i));
        return sum == 0;
    }

    private static string? VersionString(byte[] code)
    {
        int i = code.AsSpan().IndexOf("$VER: "u8);
        if (i < 0) return null;
        int j = i + 6;
        while (j < code.Length && code[j] is >= 32 and < 127) j++;
        return System.Text.Encoding.ASCII.GetString(code, i + 6, j - i - 6).Trim();
    }

    /// <summary>The extensions a file picker offers a hard disk image under (#145).</summary>
    public static readonly string[] Extensions = [".hdf", ".dd", ".hdz", ".img"];

    /// <summary>The partition's device read through the same analysis every image gets, its
    /// reads clipped to where the file ends (#145).</summary>
    public DiskImage Open(Partition p)
    {
        // Only blocks the file holds are read. A 1000-block file with a partition at 900 of 200
        // blocks gives 100, and the note below says the image ends 100 blocks short.
        long count = p.FirstBlock < 0 ? 0 : Math.Max(0, Math.Min(p.Blocks, bytes.Length / 512 - p.FirstBlock));
        var notes = new List<string>(Notes);
        if (count < p.Blocks) notes.Add($"the image ends {p.Blocks - count:N0} blocks before the partition does");
        if (p.BlockSize != 512) notes.Add($"the partition uses {p.BlockSize}-byte blocks; this reader takes 512");
        var facts = new List<KeyValuePair<string, string>>(Facts);
        if (p.PartBlock >= 0) // a hard file's single partition has no PART block, so there is no partition window to report
        {
            facts.Add(new("Partition", $"{p.Name} · {p.DosTypeText} · cylinders {p.LowCylinder}–{p.HighCylinder} · {p.Blocks:N0} blocks · {(p.Bootable ? $"bootable, priority {p.BootPriority}" : "not bootable")}"));
            facts.Add(new("Envelope", $"{p.Surfaces} surfaces · {p.BlocksPerTrack} blocks a track · {p.Reserved} reserved"));
        }
        // Every divisor and dimension is at least 1, so a zero in the environment table can't
        // divide by zero. 1716 blocks over 2 × 11 gives 78 cylinders.
        var geo = new DiskGeometry((int)Math.Max(1, p.Blocks / Math.Max(1, p.Surfaces * p.BlocksPerTrack)), Math.Max(1, p.Surfaces), Math.Max(1, p.BlocksPerTrack));
        var sectors = new BlockList(bytes, p.FirstBlock, (int)count);
        string name = p.PartBlock >= 0 ? Path + "::" + p.Name : Path;
        string label = p.PartBlock >= 0 ? "Hard disk partition (" + (Swapped ? "word-swapped " : "") + "RDB)" : "Hard file";
        // A HardDisk built from a partial read has no file checksums, so its partitions can't be
        // opened.
        return new(name, label, geo, sectors, bytes.Length, fileSums ?? throw new InvalidOperationException("only the start of the file was read"), false, 1, notes, null, facts)
            { IsHardDisk = true, Reserved = Math.Max(1, p.Reserved) };
    }

    /// <summary>A partition's sectors, read from the file already in memory as they are asked for.</summary>
    private sealed class BlockList(byte[] bytes, long first, int count) : IReadOnlyList<SectorRead>
    {
        public int Count => count;
        /// <summary>
        /// The uint cast turns a negative index into a large one, so one comparison rejects both
        /// ends. Each read copies its 512 bytes out of the image.
        /// </summary>
        public SectorRead this[int index] => (uint)index < count
            ? new(index, SectorState.Unchecked, bytes.AsSpan((int)((first + index) * 512), 512).ToArray())
            : throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator<SectorRead> GetEnumerator()
        {
            for (int i = 0; i < count; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
