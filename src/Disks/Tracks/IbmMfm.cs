using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Tracks;

/// <summary>
/// IBM (ISO) MFM sectors in cells: an ID address mark (A1 A1 A1 FE, cylinder, head, record, size
/// code, CRC) and, within the gap after it, a data address mark (A1 A1 A1 FB, or F8 deleted), the
/// data and its CRC. The CRCs are CRC-CCITT (0x1021, from 0xFFFF) over the marks and what follows.
/// </summary>
public static class IbmMfm
{
    /// <summary>Three A1 bytes with their missing clock: 0x4489 three times, 48 cells.</summary>
    const ulong Sync = 0x448944894489;
    const ulong SyncMask = 0xFFFFFFFFFFFF;
    /// <summary>How far after the ID field its data mark may start: gap 2 and its sync, with room.</summary>
    const int DataWithin = 64 * 16;

    /// <summary>
    /// Every ID field in the cells and the data field after it. Track is C*2+H and Sector R-1;
    /// a header whose CRC fails is kept with HeaderOk false.
    /// </summary>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes)
    {
        var hits = new List<SectorHit>();
        var b = bits.Bits;
        int end = bits.Count;
        ulong shift = 0;
        for (int i = 0; i < end; i++)
        {
            shift = shift << 1 | b[i];
            if (i < 47 || (shift & SyncMask) != Sync) continue;
            int at = i + 1;
            if (at + 7 * 16 > end) break;
            if (Byte(b, at) != 0xFE) continue;
            var id = new IbmIdam
            {
                Cyl = Byte(b, at + 16), Head = Byte(b, at + 32), Sec = Byte(b, at + 48), No = Byte(b, at + 64),
                Crc = (ushort)(Byte(b, at + 80) << 8 | Byte(b, at + 96)),
            };
            ushort headerComputed = Crc([0xA1, 0xA1, 0xA1, 0xFE, id.Cyl, id.Head, id.Sec, id.No]);

            // The data field: the next sync within reach, if its mark is a data mark.
            byte[] data = [];
            ushort dataStored = 0, dataComputed = 0;
            bool dataOk = false;
            int from = at + 7 * 16;
            ulong look = 0;
            for (int j = from; j < Math.Min(end, from + DataWithin); j++)
            {
                look = look << 1 | b[j];
                if (j - from < 47 || (look & SyncMask) != Sync) continue;
                int d = j + 1;
                int size = 128 << (id.No & 7);
                if (d + (3 + size) * 16 > end) break;
                byte mark = Byte(b, d);
                if (mark is not (0xFB or 0xF8)) break;
                var field = new byte[4 + size];
                field[0] = field[1] = field[2] = 0xA1;
                field[3] = mark;
                for (int k = 0; k < size; k++) field[4 + k] = Byte(b, d + 16 + k * 16);
                data = field[4..];
                dataStored = (ushort)(Byte(b, d + 16 + size * 16) << 8 | Byte(b, d + 32 + size * 16));
                dataComputed = Crc(field);
                dataOk = dataStored == dataComputed;
                break;
            }

            int start = i - 47;
            long time = bits.Times[start];
            hits.Add(new SectorHit
            {
                Ibm = true, Bit = start, Time = time, Revolution = AmigaMfm.Revolution(indexTimes, time),
                Format = 0xFE, Track = id.Cyl * 2 + id.Head, Sector = id.Sec - 1,
                HeaderChecksumStored = id.Crc, HeaderChecksumComputed = headerComputed, HeaderOk = id.Crc == headerComputed,
                DataChecksumStored = dataStored, DataChecksumComputed = dataComputed, DataOk = dataOk,
                Data = data,
            });
        }
        return hits;
    }

    /// <summary>The byte 16 cells hold: the data cells, every second one from the second.</summary>
    static byte Byte(byte[] cells, int at)
    {
        int v = 0;
        for (int k = 1; k < 16; k += 2) v = v << 1 | cells[at + k];
        return (byte)v;
    }

    /// <summary>CRC-CCITT: polynomial 0x1021, starting at 0xFFFF, highest bit first.</summary>
    static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        ushort crc = 0xFFFF;
        foreach (byte x in bytes)
        {
            crc ^= (ushort)(x << 8);
            for (int k = 0; k < 8; k++)
                crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
