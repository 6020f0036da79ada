using System.Buffers.Binary;
using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Tracks;

/// <summary>
/// AmigaDOS sectors in MFM cells: after the 0x4489 0x4489 sync, the info long (format, track,
/// sector, sectors to the gap), a 16-byte label, the header and data checksums and 512 data bytes,
/// each block stored as its odd bits and then its even bits.
/// </summary>
public static class AmigaMfm
{
    /// <summary>The two sync words, as 32 cells.</summary>
    public const uint Sync = 0x44894489;
    /// <summary>The raw longs after the sync: info 2, label 8, checksums 4, data 256.</summary>
    const int RawLongs = 270;
    const uint DataBits = 0x55555555;

    /// <summary>
    /// Every sync in the cells and the sector after it, whether its header checks out or not;
    /// a sector cut off by the end of the cells is left out.
    /// </summary>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes)
    {
        var hits = new List<SectorHit>();
        var b = bits.Bits;
        int end = bits.Count;
        uint shift = 0;
        var raw = new uint[RawLongs];
        for (int i = 0; i < end; i++)
        {
            shift = shift << 1 | b[i];
            if (i < 31 || shift != Sync) continue;
            int start = i - 31, at = i + 1;
            if (at + RawLongs * 32 > end) break;
            for (int k = 0; k < RawLongs; k++) raw[k] = Long(b, at + k * 32);

            uint info = Join(raw[0], raw[1]);
            var label = new byte[16];
            for (int k = 0; k < 4; k++) Put(label, k * 4, Join(raw[2 + k], raw[6 + k]));
            var data = new byte[512];
            for (int k = 0; k < 128; k++) Put(data, k * 4, Join(raw[14 + k], raw[142 + k]));

            uint headerComputed = Checksum(raw, 0, 10), dataComputed = Checksum(raw, 14, RawLongs);
            uint headerStored = Join(raw[10], raw[11]), dataStored = Join(raw[12], raw[13]);

            long time = bits.Times[start];
            hits.Add(new SectorHit
            {
                Bit = start, Time = time, Revolution = Revolution(indexTimes, time),
                Format = (byte)(info >> 24), Track = (byte)(info >> 16), Sector = (byte)(info >> 8), SectorsToGap = (byte)info,
                Label = label,
                HeaderChecksumStored = headerStored, HeaderChecksumComputed = headerComputed, HeaderOk = headerStored == headerComputed,
                DataChecksumStored = dataStored, DataChecksumComputed = dataComputed, DataOk = dataStored == dataComputed,
                Data = data,
            });
        }
        return hits;
    }

    /// <summary>
    /// A sector as <see cref="FindSectors"/> reads it, before its clock cells are added: the raw
    /// longs of the info long, an empty label, the header and data checksums and the data.
    /// </summary>
    internal static uint[] Encode(uint info, ReadOnlySpan<byte> data)
    {
        var raw = new uint[RawLongs];
        Split(raw, 0, 1, info);
        for (int k = 0; k < 128; k++) Split(raw, 14 + k, 142 + k, BinaryPrimitives.ReadUInt32BigEndian(data[(k * 4)..]));
        Split(raw, 10, 11, Checksum(raw, 0, 10));
        Split(raw, 12, 13, Checksum(raw, 14, RawLongs));
        return raw;
    }

    /// <summary>A checksum as AmigaDOS takes it: the raw longs XORed, their data bits kept.</summary>
    static uint Checksum(uint[] raw, int from, int to)
    {
        uint sum = 0;
        for (int k = from; k < to; k++) sum ^= raw[k];
        return sum & DataBits;
    }

    /// <summary>A long as its odd bits in one raw long and its even bits in another: <see cref="Join"/> undone.</summary>
    static void Split(uint[] raw, int odd, int even, uint v)
    {
        raw[odd] = v >> 1 & DataBits;
        raw[even] = v & DataBits;
    }

    /// <summary>32 cells from the given one, the first the highest bit.</summary>
    static uint Long(byte[] cells, int at)
    {
        uint v = 0;
        for (int k = 0; k < 32; k++) v = v << 1 | cells[at + k];
        return v;
    }

    /// <summary>A long from the raw long holding its odd bits and the one holding its even bits.</summary>
    static uint Join(uint odd, uint even) => (odd & DataBits) << 1 | even & DataBits;

    static void Put(byte[] to, int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(to.AsSpan(at), v);

    /// <summary>The revolution a time falls in: the last index at or before it; -1 before the first.</summary>
    internal static int Revolution(IReadOnlyList<long> indexTimes, long time)
    {
        int r = -1;
        while (r + 1 < indexTimes.Count && indexTimes[r + 1] <= time) r++;
        return r;
    }
}
