using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.KnownDumps;


namespace DiskAnalyzer.Tests;

public static class ProbeKit
{
    static void WL(string m) => File.AppendAllText("/tmp/probe/out.txt", m + "\n");
    public static string Dir = Directory.CreateTempSubdirectory("probe").FullName;
    public static string F(string n, byte[] b) { var p = Path.Combine(Dir, n); File.WriteAllBytes(p, b); return p; }

    public static void Show(string path)
    {
        try
        {
            var disk = DiskReaders.Open(path);
            var a = DiskAnalysis.Run(disk, new VirusChecker(Path.Combine(Dir, "none.library"), Path.Combine(Dir, "nowork")), new DatLibrary(Path.Combine(Dir, "nodats")), null!, default);
            WL($"{path}: {disk.Format} {disk.Geometry} vol={a.Volume.GetType().Name} {a.Volume.FileSystemName} name={a.Volume.Name}");
            foreach (var e in a.Volume.AllEntries) WL($"  entry {e.Path} {e.Type} {e.Size} -> {a.Volume.ReadFile(e).Length}");
            foreach (var p in a.Volume.Problems) WL("  problem " + p.Text);
            var kinds = a.Volume.Blocks.GroupBy(b => b.Kind).Select(g => $"{g.Key}:{g.Count()}");
            WL("  kinds " + string.Join(" ", kinds));
            for (int h = 0; h < 2; h++) WL("  grid" + h + " " + new string(Enumerable.Range(0, 83).Select(c => a.Marks[c, h].Symbol).ToArray()));
            WL("  unchecked: " + string.Join("; ", a.Unchecked));
            WL("  eval: " + string.Join(" | ", a.Evaluation!.WorkingChecks.Concat(a.Evaluation.ChangeChecks).Select(c => $"{c.Name}={c.Result}:{c.Detail}")));
            WL("  report: " + Report.Text(a).Length);
        }
        catch (Exception e) { WL(path + " THREW " + e); }
    }

    public static byte[] D64()
    {
        var f = new byte[683 * 257];
        int hdr = 357 * 256;
        f[hdr] = 18; f[hdr + 1] = 1; f[hdr + 2] = 0x41;
        for (int t = 1; t <= 35; t++) { int n = Cbm1541.SectorsOn(t); f[hdr + 4 * t] = (byte)n; for (int s = 0; s < n; s++) f[hdr + 4 * t + 1 + s / 8] |= (byte)(1 << s % 8); }
        // file on 17/0 used
        f[hdr + 4 * 17] -= 1; f[hdr + 4 * 17 + 1] &= 0xFE;
        f[hdr + 4 * 18] = 0; f[hdr + 4 * 18 + 1] = 0; f[hdr + 4 * 18 + 2] = 0; f[hdr + 4 * 18 + 3] = 0;
        f.AsSpan(hdr + 0x90, 27).Fill(0xA0);
        Encoding.ASCII.GetBytes("TEST").CopyTo(f, hdr + 0x90);
        f[hdr + 0xA2] = (byte)'A'; f[hdr + 0xA3] = (byte)'B'; f[hdr + 0xA5] = (byte)'2'; f[hdr + 0xA6] = (byte)'A';
        int dir = 358 * 256; f[dir] = 0; f[dir + 1] = 0xFF;
        f[dir + 2] = 0x82; f[dir + 3] = 17; f[dir + 4] = 0;
        f.AsSpan(dir + 5, 16).Fill(0xA0);
        Encoding.ASCII.GetBytes("HELLO").CopyTo(f, dir + 5);
        f[dir + 30] = 1;
        int file = (16 * 21) * 256; f[file] = 0; f[file + 1] = 11; Encoding.ASCII.GetBytes("0123456789").CopyTo(f, file + 2);
        f.AsSpan(683 * 256).Fill(1);
        f[683 * 256 + 5] = 5;
        return f;
    }

    static void Sum(Span<byte> b, int at)
    {
        BinaryPrimitives.WriteInt32BigEndian(b[at..], 0);
        int sum = 0;
        for (int i = 0; i < 512; i += 4) sum += BinaryPrimitives.ReadInt32BigEndian(b[i..]);
        BinaryPrimitives.WriteInt32BigEndian(b[at..], -sum);
    }

    /// <summary>An FFS volume of the given blocks (2 reserved) at first: root, bitmap, one file "Hello" of one block.</summary>
    public static void AmigaDos(byte[] disk, int first, int blocks, byte[] content)
    {
        Span<byte> B(int n) => disk.AsSpan((first + n) * 512, 512);
        "DOS\x01"u8.CopyTo(B(0));
        int root = (2 + blocks - 1) / 2;
        void L(int n, int at, int v) => BinaryPrimitives.WriteInt32BigEndian(B(n)[at..], v);
        L(root, 0, 2); L(root, 12, 72); L(root, 312, -1); L(root, 316, root + 1); L(root, 508, 1);
        B(root)[432] = 4; "Work"u8.CopyTo(B(root)[433..]);
        int hash = 5; foreach (var c in "HELLO") hash = (hash * 13 + c) & 0x7FF;
        L(root, 24 + hash % 72 * 4, root + 2);
        Sum(B(root), 20);
        int f = root + 2;
        L(f, 0, 2); L(f, 4, f); L(f, 8, 1); L(f, 16, f + 1); L(f, 308, f + 1); L(f, 324, content.Length); L(f, 500, root); L(f, 508, -3);
        B(f)[432] = 5; "Hello"u8.CopyTo(B(f)[433..]);
        Sum(B(f), 20);
        content.CopyTo(B(f + 1));
        for (int n = 2; n < blocks; n++) if (n < root || n > f + 1) B(root + 1)[4 + (n - 2) / 8] |= (byte)(1 << ((n - 2) % 32 / 8 == 0 ? 0 : 0));
        // bitmap: bit per block from block 2, set = free
        var bm = B(root + 1);
        bm.Clear();
        for (int n = 2; n < blocks; n++)
        {
            bool used = n == root || n == root + 1 || n == f || n == f + 1;
            if (used) continue;
            int r = n - 2;
            int at = 4 + r / 32 * 4;
            BinaryPrimitives.WriteUInt32BigEndian(bm[at..], BinaryPrimitives.ReadUInt32BigEndian(bm[at..]) | 1u << (r % 32));
        }
        Sum(bm, 0);
    }


    public static byte[] D71()
    {
        var g = DiskGeometry.Zoned(70, 1, new ValueList<int>(Enumerable.Range(1, 70).Select(t => CbmDrives.SectorsOn(CommodoreDrive.C1571, t))), 256);
        var f = new byte[g.Blocks * 256];
        int B(int t, int s) => g.Block(t - 1, 0, s) * 256;
        int hdr = B(18, 0);
        f[hdr] = 18; f[hdr + 1] = 1; f[hdr + 2] = 0x41; f[hdr + 3] = 0x80;
        for (int t = 1; t <= 70; t++)
        {
            int n = CbmDrives.SectorsOn(CommodoreDrive.C1571, t);
            bool[] used = new bool[n];
            if (t == 18) { used[0] = used[1] = true; }
            if (t == 53) for (int s2 = 0; s2 < n; s2++) used[s2] = true;
            if (t == 36) used[0] = true;
            int free = used.Count(u => !u);
            if (t <= 35) { f[hdr + 4 * t] = (byte)free; for (int s2 = 0; s2 < n; s2++) if (!used[s2]) f[hdr + 4 * t + 1 + s2 / 8] |= (byte)(1 << s2 % 8); }
            else { f[hdr + 0xDD + t - 36] = (byte)free; for (int s2 = 0; s2 < n; s2++) if (!used[s2]) f[B(53, 0) + (t - 36) * 3 + s2 / 8] |= (byte)(1 << s2 % 8); }
        }
        f.AsSpan(hdr + 0x90, 27).Fill(0xA0);
        Encoding.ASCII.GetBytes("SIDES").CopyTo(f, hdr + 0x90);
        f[hdr + 0xA2] = (byte)'A'; f[hdr + 0xA3] = (byte)'B'; f[hdr + 0xA5] = (byte)'2'; f[hdr + 0xA6] = (byte)'A';
        int dir = B(18, 1); f[dir] = 0; f[dir + 1] = 0xFF;
        f[dir + 2] = 0x82; f[dir + 3] = 36; f[dir + 4] = 0;
        f.AsSpan(dir + 5, 16).Fill(0xA0);
        Encoding.ASCII.GetBytes("SIDE2").CopyTo(f, dir + 5);
        f[dir + 30] = 1;
        int file = B(36, 0); f[file] = 0; f[file + 1] = 11; Encoding.ASCII.GetBytes("0123456789").CopyTo(f, file + 2);
        return f;
    }
}
