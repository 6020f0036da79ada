/*
 * Unpacks a DMS archive into a disk image of 80 cylinders, each 2 heads by 11 or 22 sectors of 512
 * bytes. Read checks the header and then walks the cylinder records in order. It passes each
 * packed payload to one Unpacker, whose window and tables carry over to the next record unless
 * that record's flags clear bit 0 or the record is skipped, fails to unpack or is an extra record.
 * Good and bad cylinders go into one flat buffer, with a state for each cylinder, and are then cut
 * into sectors. Bits feeds every decoder most significant bit first, and Huffman decodes the HEAVY
 * tables.
 */
namespace DiskAnalyzer.Disks;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// A Disk Masher System archive: a 56-byte "DMS!" header, then one "TR" record per cylinder, each
/// packed in one of the DMS modes (NOCOMP, SIMPLE, QUICK, MEDIUM, DEEP, HEAVY1, HEAVY2) and guarded
/// by a CRC-16 over the packed bytes and a byte sum over the unpacked ones. Extra records carry a
/// banner (cylinder 0xFFFF) and a FILEID.DIZ (cylinder 80).
/// </summary>
public static class DmsDisk
{
    /// <summary>
    /// The archive header's CRC covers bytes 4 to 53 and is stored at 54. A record header's CRC
    /// covers its first 18 bytes and is stored at 18.
    /// </summary>
    private const int HeaderLength = 56, TrackHeaderLength = 20, Cylinders = 80, SectorSize = 512;
    private const int FlagEncrypted = 2, FlagHighDensity = 16;

    /// <summary>
    /// Indexed by the mode number found in the header and in each record; the switch in Unpack uses
    /// the same numbering, 0 to 6.
    /// </summary>
    private static readonly string[] Modes = ["NOCOMP", "SIMPLE", "QUICK", "MEDIUM", "DEEP", "HEAVY1", "HEAVY2"];

    /// <summary>The sum of the bytes, as DMS checks each unpacked cylinder.</summary>
    public static ushort Sum16(ReadOnlySpan<byte> data)
    {
        // The sum wraps modulo 65536, because a ushort is added to: 300 bytes of 0xFF give 76500 -
        // 65536 = 10964.
        ushort sum = 0;
        foreach (var b in data) sum += b;
        return sum;
    }

    /// <summary>The CRC-16 DMS guards its headers and packed data with: reflected, polynomial 0xA001, from 0.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            // Each byte goes into the low 8 bits, and then eight right shifts each XOR in 0xA001
            // when the bit shifted out was 1.
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public static DiskImage Read(string path, byte[] file, Checksums sha)
    {
        // The message tells a DMS header cut short apart from a file that is not DMS at all.
        if (file.Length < HeaderLength || !file.AsSpan(0, 4).SequenceEqual("DMS!"u8))
            throw new DiskFormatException(file.Length < HeaderLength && file.AsSpan().StartsWith("DMS!"u8)
                ? $"the DMS archive ends after {file.Length} bytes, inside its header"
                : "not a DMS archive: it does not start with DMS!");
        var span = (ReadOnlySpan<byte>)file;
        // Reads big-endian at absolute file offsets, so record fields are read as pos + n.
        ushort U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(at));

        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>();
        // A wrong header CRC is only noted; reading goes on.
        if (Crc16(span[4..54]) != U16(54))
            notes.Add("the archive header's CRC is wrong");
        // Header offsets: flags at 10, first and last cylinder at 16 and 18 (shown as a fact
        // only), version at 46, disk type at 50 and mode at 52.
        int info = U16(10), low = U16(16), high = U16(18), version = U16(46), diskType = U16(50), mode = U16(52);
        if (diskType == 7)
            throw new DiskFormatException("an FMS archive of files, not a DMS disk");
        bool hd = (info & FlagHighDensity) != 0;
        // cylinderBytes is heads × sectors × 512: 2 × 11 × 512 = 11264 for DD, and 22528 for HD.
        int spt = hd ? 22 : 11, cylinderBytes = 2 * spt * SectorSize;
        // The date is read as Unix seconds; 0 means no date is shown.
        uint date = BinaryPrimitives.ReadUInt32BigEndian(span[12..]);

        // For example, version 111 shows as "DMS 1.11".
        if (version != 0) facts.Add(new("Packed by", $"DMS {version / 100}.{version % 100:D2}"));
        if (date != 0) facts.Add(new("Packed", DateTimeOffset.FromUnixTimeSeconds(date).UtcDateTime.ToString("yyyy-MM-dd HH:mm")));
        facts.Add(new("Compression", mode < Modes.Length ? Modes[mode] : $"mode {mode}"));
        facts.Add(new("Disk type", diskType switch
        {
            0 or 1 => "OFS", 2 => "FFS", 3 => "OFS international", 4 => "FFS international",
            5 => "OFS directory cache", 6 => "FFS directory cache", _ => $"type {diskType}"
        }));
        facts.Add(new("Cylinders", $"{low}–{high}"));
        if ((info & FlagEncrypted) != 0)
            notes.Add("the archive is encrypted; cylinders that do not unpack to their checksum are shown as bad");

        // The buffer always covers all 80 cylinders. Cylinders the archive lacks stay zero and
        // keep the state NotInImage.
        var data = new byte[Cylinders * cylinderBytes];
        var states = new SectorState[Cylinders];
        Array.Fill(states, SectorState.NotInImage);
        // One unpacker serves all records, so state can carry from cylinder to cylinder.
        var unpacker = new Unpacker();
        int pos = HeaderLength;
        // The loop needs a whole 20-byte record header. Fewer bytes left over are reported after
        // the loop.
        while (pos + TrackHeaderLength <= file.Length)
        {
            var head = span.Slice(pos, TrackHeaderLength);
            if (head[0] != 'T' || head[1] != 'R')
            {
                // DMS archives often end in padding or a text; anything else after the tracks is noted.
                if (span[pos..].IndexOfAnyExcept((byte)0) >= 0)
                    notes.Add($"{file.Length - pos:N0} bytes after the last cylinder are not a cylinder record");
                // Setting pos to the file's end keeps the check after the loop from reporting a
                // cut-off header.
                pos = file.Length;
                break;
            }
            if (Crc16(head[..18]) != U16(pos + 18))
            {
                notes.Add($"the cylinder record at byte {pos:N0} has a wrong header CRC; the rest of the archive is not read");
                pos = file.Length;
                break;
            }
            // Record fields: cylinder at +2, packed size at +6, size after the first stage at +8,
            // unpacked size at +10, flags at +12, mode at +13, sum at +14 and CRC at +16.
            int number = U16(pos + 2), packedLength = U16(pos + 6), stageLength = U16(pos + 8), length = U16(pos + 10);
            int flags = head[12], trackMode = head[13];
            ushort sum = U16(pos + 14), crc = U16(pos + 16);
            pos += TrackHeaderLength;
            if (pos + packedLength > file.Length)
            {
                notes.Add($"the file ends inside cylinder {number}'s data, {pos + packedLength - file.Length:N0} bytes short");
                pos = file.Length;
                break;
            }
            var packed = file.AsSpan(pos, packedLength).ToArray();
            pos += packedLength;
            // A wrong CRC does not stop unpacking, so the checksum can still be reported.
            bool crcOk = Crc16(packed) == crc;

            // A normal record is a cylinder below 80 with more than 2048 bytes. The other records
            // kept are the banner (0xFFFF), number 80, and number 0 with exactly 1024 bytes. Every
            // other record is skipped.
            bool normal = number < Cylinders && length > 2048;
            if (!normal && number != 0xFFFF && number != Cylinders && !(number == 0 && length == 1024))
            {
                notes.Add($"cylinder {number} is past the {Cylinders} a disk holds; it is left out");
                // The reset keeps state from earlier cylinders from reaching the record after this
                // one, which was never unpacked.
                unpacker.Reset();
                continue;
            }

            byte[]? unpacked;
            try { unpacked = unpacker.Unpack(packed, stageLength, length, trackMode, flags); }
            catch (InvalidDataException ex)
            {
                unpacked = null;
                // After a failure the shared window is unreliable, so it starts afresh for the
                // next record.
                unpacker.Reset();
                notes.Add($"cylinder {number} does not unpack: {ex.Message}");
            }
            // A cylinder counts as good only if the packed CRC matched, unpacking succeeded and
            // the byte sum matched.
            bool good = crcOk && unpacked is not null && Sum16(unpacked) == sum;
            if (!crcOk) notes.Add($"cylinder {number}'s packed data has a wrong CRC");
            else if (unpacked is not null && !good) notes.Add($"cylinder {number} unpacks to a wrong checksum");

            if (normal)
            {
                if (states[number] != SectorState.NotInImage)
                    notes.Add($"cylinder {number} is in the archive twice; the later copy is used");
                if (length != cylinderBytes)
                    notes.Add($"cylinder {number} unpacks to {length:N0} bytes, where a cylinder is {cylinderBytes:N0}");
                var target = data.AsSpan(number * cylinderBytes, cylinderBytes);
                // Clearing means a failed or short unpack leaves zeros, not bytes from an earlier
                // copy.
                target.Clear();
                // Unpack returns exactly length bytes. Bytes past a cylinder are dropped, and a
                // short cylinder keeps a zero tail.
                unpacked?.AsSpan(0, Math.Min(length, cylinderBytes)).CopyTo(target);
                // Unchecked marks data present with matching checksums; DataChecksum marks a bad
                // cylinder.
                states[number] = good ? SectorState.Unchecked : SectorState.DataChecksum;
                continue;
            }

            // The text is read as Latin-1 with NULs removed and then trimmed; a failed unpack
            // gives empty text.
            string text = unpacked is null ? "" : Encoding.Latin1.GetString(unpacked).Replace("\0", "").Trim();
            if (number == 0xFFFF) facts.Add(new("Banner", text));
            else if (number == Cylinders) facts.Add(new("FILEID.DIZ", text));
            else notes.Add("a 1,024-byte advertising boot block stands before cylinder 0");
            // Extra records never pass window state on to the cylinder after them.
            unpacker.Reset();
        }
        // True when the loop stopped with 1 to 19 bytes left.
        if (pos < file.Length && pos + TrackHeaderLength > file.Length)
            notes.Add($"the file ends {file.Length - pos} bytes into a cylinder record's header");
        // Counts every cylinder with a record, bad ones included.
        int held = states.Count(s => s != SectorState.NotInImage);
        if (held < Cylinders)
            notes.Add($"the archive holds {held} of the {Cylinders} cylinders");

        var geometry = new DiskGeometry(Cylinders, 2, spt);
        var sectors = new SectorRead[geometry.Blocks];
        for (int block = 0; block < sectors.Length; block++)
            sectors[block] = new SectorRead(block, states[block / (2 * spt)],
                data.AsSpan(block * SectorSize, SectorSize).ToArray());
        return new DiskImage(path, "DMS", geometry, sectors, file.Length, sha, false, 1, notes, null, facts);
    }

    /// <summary>
    /// The DMS decrunchers. They share one text window, and with bit 0 of a cylinder's flags set
    /// they keep their state for the next cylinder.
    /// </summary>
    private sealed class Unpacker
    {
        // Beyond any copy's length, for a copy that runs past the end as DMS lets it.
        private const int Slack = 512;
        /// <summary>
        /// One 16 KiB window serves every mode. QUICK masks positions to 256 bytes, MEDIUM and DEEP
        /// to 16 KiB, and HEAVY to 4 or 8 KiB.
        /// </summary>
        private readonly byte[] text = new byte[0x4000];
        /// <summary>
        /// Each mode keeps its own write position in the shared window.
        /// </summary>
        private int quickAt, mediumAt, deepAt, heavyAt;
        /// <summary>
        /// When set, the next DEEP cylinder first builds a fresh tree.
        /// </summary>
        private bool deepFresh;

        // DEEP: the adaptive Huffman tree of LZHUF, 314 codes.
        private const int NChar = 256 - 2 + 60, T = NChar * 2 - 1, R = T - 1, MaxFreq = 0x8000;
        /// <summary>
        /// A son value of T or above is a leaf (symbol + T); a smaller one names the first of two
        /// child nodes. The extra freq entry is the sentinel that stops UpdateTree's search.
        /// </summary>
        private readonly ushort[] freq = new ushort[T + 1], son = new ushort[T], parent = new ushort[T + NChar];

        // HEAVY: static Huffman tables, kept from cylinder to cylinder unless new ones are sent.
        private Huffman? literals, positions;
        /// <summary>
        /// The copy distance used again when HEAVY reads position code np - 1.
        /// </summary>
        private int lastPosition;

        private static readonly byte[] DCode = new byte[256], DLen = new byte[256];

        /// <summary>
        /// For example, first byte 100 falls in the 80 to 143 band: DCode is 4 + 20 / 8 = 6 and
        /// DLen is 5.
        /// </summary>
        static Unpacker()
        {
            // The LZHUF position tables: the upper 6 bits of a position by its first byte, and how
            // many bits the first byte really takes.
            for (int i = 0; i < 256; i++)
                (DCode[i], DLen[i]) = i switch
                {
                    < 32 => ((byte)0, (byte)3),
                    < 80 => ((byte)(1 + (i - 32) / 16), (byte)4),
                    < 144 => ((byte)(4 + (i - 80) / 8), (byte)5),
                    < 192 => ((byte)(12 + (i - 144) / 4), (byte)6),
                    < 240 => ((byte)(24 + (i - 192) / 2), (byte)7),
                    _ => ((byte)(48 + i - 240), (byte)8)
                };
        }

        public Unpacker() => Reset();

        public void Reset()
        {
            // These start positions are restored at every reset.
            quickAt = 251;
            mediumAt = 0x3FBE;
            heavyAt = 0;
            deepAt = 0x3FC4;
            deepFresh = true;
            lastPosition = 0;
            // The clear stops at 0x3FC8, so the window's last 56 bytes keep what earlier cylinders
            // wrote.
            text.AsSpan(0, 0x3FC8).Clear();
        }

        public byte[] Unpack(byte[] packed, int stageLength, int length, int mode, int flags)
        {
            byte[] result;
            switch (mode)
            {
                case 0:
                    result = new byte[length];
                    // A payload shorter than length leaves a zero tail.
                    packed.AsSpan(0, Math.Min(length, packed.Length)).CopyTo(result);
                    break;
                case 1:
                    result = Rle(packed, length);
                    break;
                case 2:
                    // The first stage yields stageLength bytes, and RLE then expands them to
                    // length.
                    result = Rle(Quick(packed, stageLength), length);
                    break;
                case 3:
                    result = Rle(Medium(packed, stageLength), length);
                    break;
                case 4:
                    result = Rle(Deep(packed, stageLength), length);
                    break;
                case 5 or 6:
                    // HEAVY2 forces bit 3, which selects the 8 KiB window and 15 position codes;
                    // HEAVY1 keeps only bits 0 to 2. Bit 2 then selects an RLE pass.
                    var stage = Heavy(packed, mode == 6 ? flags | 8 : flags & 7, stageLength);
                    result = (flags & 4) != 0 ? Rle(stage, length) : stage.AsSpan(0, Math.Min(stage.Length, length)).ToArray();
                    // The result is padded with zeros to length.
                    if (result.Length < length) Array.Resize(ref result, length);
                    break;
                default:
                    throw new InvalidDataException($"unknown packing mode {mode}");
            }
            // With bit 0 clear, the next cylinder starts from a fresh window.
            if ((flags & 1) == 0) Reset();
            return result;
        }

        /// <summary>SIMPLE: 0x90 0 is 0x90 itself; 0x90 n b repeats b n times, and 0x90 0xFF b hi lo a 16-bit count.</summary>
        private static byte[] Rle(byte[] input, int length)
        {
            var output = new byte[length];
            int i = 0, o = 0;
            // Past the end of the input, zeros are read rather than an exception thrown.
            byte Next() => i < input.Length ? input[i++] : (byte)0;
            while (o < length)
            {
                byte a = Next();
                if (a != 0x90) { output[o++] = a; continue; }
                byte b = Next();
                if (b == 0) { output[o++] = a; continue; }
                a = Next();
                int n = b;
                // The byte to repeat comes before the 16-bit count: 90 FF 41 01 00 writes 256 ×
                // 0x41.
                if (b == 0xFF) { n = Next() << 8; n |= Next(); }
                // A run that would pass the cylinder's end stops the cylinder.
                if (o + n > length) throw new InvalidDataException("a SIMPLE run goes past the cylinder's end");
                output.AsSpan(o, n).Fill(a);
                o += n;
            }
            return output;
        }

        /// <summary>QUICK: 1 and a literal byte, or 0, a 2-bit length (2-5) and an 8-bit distance, in a 256-byte window.</summary>
        private byte[] Quick(byte[] packed, int length)
        {
            var bits = new Bits(packed);
            // Slack absorbs a last copy that runs past length.
            var output = new byte[length + Slack];
            int o = 0;
            while (o < length)
            {
                if (bits.Take(1) != 0)
                {
                    output[o++] = text[quickAt++ & 0xFF] = (byte)bits.Take(8);
                    continue;
                }
                int count = bits.Take(2) + 2;
                // Distance 0 means the byte just written, so overlapping copies repeat a byte: 0,
                // 01, 00000000 writes it 3 times.
                int from = quickAt - bits.Take(8) - 1;
                while (count-- > 0) output[o++] = text[quickAt++ & 0xFF] = text[from++ & 0xFF];
            }
            // After each cylinder, the position moves on 5 and wraps within 256.
            quickAt = (quickAt + 5) & 0xFF;
            return output;
        }

        /// <summary>MEDIUM: literals as in QUICK; copies of 3-66 bytes with LZHUF-coded lengths and positions, 16 KiB window.</summary>
        private byte[] Medium(byte[] packed, int length)
        {
            var bits = new Bits(packed);
            var output = new byte[length + Slack];
            int o = 0;
            while (o < length)
            {
                if (bits.Take(1) != 0)
                {
                    output[o++] = text[mediumAt++ & 0x3FFF] = (byte)bits.Take(8);
                    continue;
                }
                // The first 8 bits give the length: count is DCode + 3, so it ranges from 3 to 66.
                int c = bits.Take(8);
                int count = DCode[c] + 3;
                int u = DLen[c];
                // The DLen bits that byte really used are shifted out and new bits are pulled in,
                // so the next code starts right after them.
                c = ((c << u) | bits.Take(u)) & 0xFF;
                u = DLen[c];
                // The position is 6 high bits from DCode plus 8 low bits, so it reaches up to
                // 0x3FFF.
                c = (DCode[c] << 8) | (((c << u) | bits.Take(u)) & 0xFF);
                int from = mediumAt - c - 1;
                while (count-- > 0) output[o++] = text[mediumAt++ & 0x3FFF] = text[from++ & 0x3FFF];
            }
            // After each cylinder, the position moves on 66 and wraps within the window.
            mediumAt = (mediumAt + 66) & 0x3FFF;
            return output;
        }

        /// <summary>DEEP: LZHUF, adaptive Huffman codes for literals and lengths, 16 KiB window.</summary>
        private byte[] Deep(byte[] packed, int length)
        {
            var bits = new Bits(packed);
            if (deepFresh) StartTree();
            var output = new byte[length + Slack];
            int o = 0;
            while (o < length)
            {
                // Walks down from the root, with each bit choosing son or son + 1, until a leaf is
                // reached.
                int c = son[R];
                while (c < T) c = son[c + bits.Take(1)];
                c -= T;
                // The tree adapts after every symbol, before the copy's position is read.
                UpdateTree(c);
                if (c < 256)
                {
                    output[o++] = text[deepAt++ & 0x3FFF] = (byte)c;
                    continue;
                }
                // Symbol 256 gives count 3.
                int count = c - 255 + 2;
                int i = bits.Take(8);
                int high = DCode[i] << 8, u = DLen[i];
                int position = high | (((i << u) | bits.Take(u)) & 0xFF);
                int from = deepAt - position - 1;
                while (count-- > 0) output[o++] = text[deepAt++ & 0x3FFF] = text[from++ & 0x3FFF];
            }
            // After each cylinder, the position moves on 60.
            deepAt = (deepAt + 60) & 0x3FFF;
            return output;
        }

        private void StartTree()
        {
            // Every leaf starts with count 1.
            for (int i = 0; i < NChar; i++)
            {
                freq[i] = 1;
                son[i] = (ushort)(i + T);
                parent[i + T] = (ushort)i;
            }
            // Node j takes nodes i and i + 1 as children. The last node built, j = R, is the root.
            for (int i = 0, j = NChar; j <= R; i += 2, j++)
            {
                freq[j] = (ushort)(freq[i] + freq[i + 1]);
                son[j] = (ushort)i;
                parent[i] = parent[i + 1] = (ushort)j;
            }
            freq[T] = 0xFFFF;
            // 0 is where UpdateTree's upward walk ends.
            parent[R] = 0;
            deepFresh = false;
        }

        // Halves the counts and rebuilds the tree once the root reaches MaxFreq.
        private void RebuildTree()
        {
            int j = 0;
            for (int i = 0; i < T; i++)
                if (son[i] >= T)
                {
                    // Leaves move to the front with halved counts, rounded up: 5 becomes 3.
                    freq[j] = (ushort)((freq[i] + 1) / 2);
                    son[j] = son[i];
                    j++;
                }
            for (int i = 0, n = NChar; n < T; i += 2, n++)
            {
                // Each new parent is inserted at its sorted place, so freq stays in rising order.
                ushort f = freq[n] = (ushort)(freq[i] + freq[i + 1]);
                int k = n - 1;
                while (f < freq[k]) k--;
                k++;
                Array.Copy(freq, k, freq, k + 1, n - k);
                freq[k] = f;
                Array.Copy(son, k, son, k + 1, n - k);
                son[k] = (ushort)i;
            }
            // Parent links are rebuilt from son, with both children of an internal node pointing
            // back.
            for (int i = 0; i < T; i++)
            {
                int k = son[i];
                if (k >= T) parent[k] = (ushort)i;
                else parent[k] = parent[k + 1] = (ushort)i;
            }
        }

        private void UpdateTree(int symbol)
        {
            // The tree is rebuilt when the root's count reaches 0x8000.
            if (freq[R] == MaxFreq) RebuildTree();
            int c = parent[symbol + T];
            do
            {
                int k = ++freq[c];
                int l = c + 1;
                // When a count rises past its neighbour, the node swaps with the last node of
                // lower count. The parent links of both subtrees are then fixed, and the walk goes
                // on from the new place.
                if (k > freq[l])
                {
                    // freq[T] = 0xFFFF stops this scan.
                    while (k > freq[++l]) { }
                    l--;
                    freq[c] = freq[l];
                    freq[l] = (ushort)k;
                    int i = son[c];
                    parent[i] = (ushort)l;
                    if (i < T) parent[i + 1] = (ushort)l;
                    int j = son[l];
                    son[l] = (ushort)i;
                    parent[j] = (ushort)c;
                    if (j < T) parent[j + 1] = (ushort)c;
                    son[c] = (ushort)j;
                    c = l;
                }
                c = parent[c];
            } while (c != 0);
        }

        /// <summary>HEAVY1 (4 KiB window) and HEAVY2 (8 KiB): LZH with Huffman tables sent when bit 1 of the flags is set.</summary>
        private byte[] Heavy(byte[] packed, int flags, int length)
        {
            // np is the number of position codes: 14 for HEAVY1, 15 for HEAVY2.
            int np = (flags & 8) != 0 ? 15 : 14, mask = (flags & 8) != 0 ? 0x1FFF : 0x0FFF;
            var bits = new Bits(packed);
            if ((flags & 2) != 0)
            {
                // The literal table has 510 symbols (a 9-bit count and 5-bit lengths). The
                // position table has np symbols (a 5-bit count and 4-bit lengths).
                literals = ReadTable(bits, 9, 5, 510);
                positions = ReadTable(bits, 5, 4, np);
            }
            if (literals is null || positions is null)
                throw new InvalidDataException("a HEAVY cylinder uses tables no earlier cylinder sent");
            var output = new byte[length + Slack];
            int o = 0;
            while (o < length)
            {
                int c = literals.Decode(bits);
                if (c < 256)
                {
                    output[o++] = text[heavyAt++ & mask] = (byte)c;
                    continue;
                }
                // Symbol 256 gives count 3.
                int count = c - 253;
                int j = positions.Decode(bits);
                if (j != np - 1)
                {
                    // Code j above 0 takes j - 1 more bits under a leading 1: j = 5 gives 16 to
                    // 31. Code 1 takes no bits and gives 1.
                    if (j > 0) j = bits.Take(j - 1) | (1 << (j - 1));
                    lastPosition = j;
                }
                int from = heavyAt - lastPosition - 1;
                while (count-- > 0) output[o++] = text[heavyAt++ & mask] = text[from++ & mask];
            }
            return output;
        }

        // A table as HEAVY sends it: a count, then each code's length; a count of 0 is followed by
        // the one code every symbol decodes to.
        private static Huffman ReadTable(Bits bits, int countBits, int lengthBits, int symbols)
        {
            int n = bits.Take(countBits);
            // A count of 0 is followed by the one symbol, read with the same width as the count.
            if (n == 0) return new Huffman(bits.Take(countBits));
            var lengths = new byte[symbols];
            for (int i = 0; i < n; i++)
            {
                int l = bits.Take(lengthBits);
                // Lengths past the symbol count are read and dropped.
                if (i < symbols) lengths[i] = (byte)l;
            }
            return new Huffman(lengths);
        }
    }

    /// <summary>A canonical Huffman code: shorter codes first, each length's symbols in order.</summary>
    private sealed class Huffman
    {
        private readonly int single = -1;
        private readonly int[] counts = new int[33];
        private readonly int[] symbols = [];

        public Huffman(int only) => single = only;

        public Huffman(byte[] lengths)
        {
            foreach (var l in lengths) counts[l]++;
            // Length 0 marks an unused symbol.
            counts[0] = 0;
            long room = 1L << 32;
            // The code lengths must fill the code space exactly. Lengths 1, 2, 2 use 2^31 + 2^30 +
            // 2^30 = 2^32, which passes.
            for (int l = 1; l <= 32; l++) room -= (long)counts[l] << (32 - l);
            if (room != 0) throw new InvalidDataException("a HEAVY code table is not a whole code");
            // Symbols are ordered by length, then by value, which is canonical order.
            symbols = Enumerable.Range(0, lengths.Length).Where(s => lengths[s] != 0)
                .OrderBy(s => lengths[s]).ThenBy(s => s).ToArray();
        }

        public int Decode(Bits bits)
        {
            if (single >= 0) return single;
            // first is the first code of length l. With lengths A:1, B:2, C:2, bits 0 give A, bits
            // 10 give B and bits 11 give C.
            int code = 0, first = 0, index = 0;
            for (int l = 1; l <= 32; l++)
            {
                code |= bits.Take(1);
                if (code - first < counts[l]) return symbols[index + code - first];
                index += counts[l];
                first = (first + counts[l]) << 1;
                code <<= 1;
            }
            throw new InvalidDataException("a HEAVY code is not in its table");
        }
    }

    /// <summary>Bits most significant first; past the end of the data, zeros.</summary>
    private sealed class Bits
    {
        private readonly byte[] data;
        private int at, count;
        private uint buffer;

        public Bits(byte[] data)
        {
            this.data = data;
            // The buffer holds at least 16 bits before any Take.
            Fill();
        }

        public int Take(int n)
        {
            // Takes n bits from the top of the buffer; n = 0 returns 0. Refilling after each take
            // keeps up to 16 bits available.
            int value = (int)(buffer >> (count - n)) & ((1 << n) - 1);
            count -= n;
            buffer &= (1u << count) - 1;
            Fill();
            return value;
        }

        private void Fill()
        {
            while (count < 16)
            {
                // Past the data's end, zero bytes are shifted in.
                buffer = buffer << 8 | (at < data.Length ? data[at] : 0u);
                at++;
                count += 8;
            }
        }
    }
}
