using System.Buffers.Binary;

namespace DiskAnalyzer.Tests;

/// <summary>What the readers' and writers' tests build their images from.</summary>
static class Builders
{
    /// <summary>Bytes that differ with the seed and are the same for the same seed.</summary>
    internal static byte[] Filled(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Cells of MFM: each data bit after its clock, the clock set between two zeros.</summary>
    internal sealed class Mfm
    {
        public readonly List<byte> Cells = [];
        int prev;
        public void Data(int bit) { Cells.Add((byte)(prev == 0 && bit == 0 ? 1 : 0)); Cells.Add((byte)bit); prev = bit; }
        public void Byte(int b) { for (int i = 7; i >= 0; i--) Data(b >> i & 1); }
        public void Sync(int word = 0x4489) { for (int i = 15; i >= 0; i--) Cells.Add((byte)(word >> i & 1)); prev = word & 1; }
        public void Odd(uint v) { for (int i = 15; i >= 0; i--) Data((int)(v >> 2 * i + 1 & 1)); }
        public void Even(uint v) { for (int i = 15; i >= 0; i--) Data((int)(v >> 2 * i & 1)); }
        public void Long(uint v) { Odd(v); Even(v); }
    }

    /// <summary>The 512 bytes <see cref="AmigaTrack"/> writes in a sector.</summary>
    internal static byte[] SectorData(int track, int sector) => Filled(512, track * 100 + sector);

    static uint Sum(uint v) => (v >> 1 ^ v) & 0x55555555;

    /// <summary>An AmigaDOS track of 100,000 cells (11 sectors), as trackdisk writes it.</summary>
    internal static byte[] AmigaTrack(int track, int skip = -1, int badHeader = -1)
    {
        var m = new Mfm();
        for (int i = 0; i < 100; i++) m.Byte(0);
        for (int s = 0; s < 11; s++)
        {
            if (s == skip) continue;
            m.Byte(0); m.Byte(0); m.Sync(); m.Sync();
            uint info = 0xFF000000u | (uint)track << 16 | (uint)s << 8 | (uint)(11 - s);
            m.Long(info);
            for (int k = 0; k < 8; k++) m.Odd(0);
            m.Long(Sum(info) ^ (s == badHeader ? 1u : 0u));
            var data = SectorData(track, s);
            uint dataSum = 0;
            for (int k = 0; k < 128; k++) dataSum ^= Sum(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(k * 4)));
            m.Long(dataSum);
            for (int k = 0; k < 128; k++) m.Odd(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(k * 4)));
            for (int k = 0; k < 128; k++) m.Even(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(k * 4)));
        }
        while (m.Cells.Count < 100_000) m.Byte(0);
        return [.. m.Cells.Take(100_000)];
    }
}

/// <summary>A test class with a folder of its own for the files its tests write, deleted after each test.</summary>
public abstract class FolderTests(string prefix) : IDisposable
{
    protected readonly string folder = Directory.CreateTempSubdirectory(prefix).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes the bytes to a file of that name in the folder and gives its path.</summary>
    protected string Save(string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
