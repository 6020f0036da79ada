/*
 * Tests comparing an Amiga volume with a Windows folder, searching disks and folders by name and
 * by contents, and turning search text into bytes. A test disk is built in three steps: write a
 * blank ADF, analyse it, then add files with AmigaDosWriter and analyse the result again, so the
 * files are read back through the normal readers. Folder files go under a temporary root that
 * belongs to each test instance. BlankAdf is also shared with the DAT tests as a known image.
 */
using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Views;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Tests;

public sealed class CompareTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("compare").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string Put(string path, string text, DateTime? date = null)
    {
        string full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        // The date matters because the comparison checks dates: "Touched" differs from the disk
        // only by one day.
        if (date is { } d) File.SetLastWriteTime(full, d);
        return full;
    }

    /// <summary>An empty OFS disk: a DOS boot block, the root at 880 and its bitmap at 881, every other block free.</summary>
    internal static byte[] BlankAdf(string name)
    {
        // 901,120 bytes = 1,760 blocks of 512; block 880 is the middle of the disk.
        var adf = new byte[901120];
        "DOS\0"u8.CopyTo(adf);
        Span<byte> root = adf.AsSpan(880 * 512, 512), bitmap = adf.AsSpan(881 * 512, 512);
        BinaryPrimitives.WriteUInt32BigEndian(root, 2);                      // a header block
        BinaryPrimitives.WriteUInt32BigEndian(root[12..], 72);               // its hash table's size
        BinaryPrimitives.WriteUInt32BigEndian(root[312..], 0xFFFFFFFF);      // the bitmap is valid
        BinaryPrimitives.WriteUInt32BigEndian(root[316..], 881);
        // The name is stored as a length byte at 432 followed by its characters from 433.
        root[432] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(root[433..]);
        BinaryPrimitives.WriteInt32BigEndian(root[508..], 1);                // the root
        // Each block from 2 to 1759 except root and bitmap is marked free. Block b is bit b-2,
        // held in big-endian longwords after the 4-byte checksum. For example, b = 2 sets 0x01 in
        // byte 7, and b = 33 (bit 31) sets 0x80 in byte 4.
        for (int b = 2; b < 1760; b++)
            if (b is not (880 or 881)) bitmap[4 + (b - 2) / 32 * 4 + 3 - (b - 2) % 32 / 8] |= (byte)(1 << (b - 2) % 8);
        // The root keeps its checksum at 20 and the bitmap at 0. Both are computed last, after
        // every other byte is set.
        Checksum(root, 20);
        Checksum(bitmap, 0);
        return adf;

        static void Checksum(Span<byte> block, int at)
        {
            uint sum = 0;
            for (int i = 0; i < 512; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
            // The field is still zero while summing, so storing the negated sum makes the 128
            // longwords add up to zero.
            BinaryPrimitives.WriteUInt32BigEndian(block[at..], 0u - sum);
        }
    }

    DiskAnalysis Disk(params AddItem[] items)
    {
        string blank = Path.Combine(root, "blank.adf"), full = Path.Combine(root, "disk.adf");
        File.WriteAllBytes(blank, BlankAdf("Work"));
        // The blank image and its analysed volume are what AmigaDosWriter adds the items to. The
        // null arguments leave out the optional virus and DAT checks.
        DiskImage empty = DiskReaders.Open(blank);
        var volume = (AmigaVolume)DiskAnalysis.Run(empty, null, null, null, CancellationToken.None).Volume;
        File.WriteAllBytes(full, AmigaDosWriter.AddFiles(empty, volume, volume.Root, items));
        // The written bytes are saved and opened afresh, so the test reads what was actually
        // written.
        return DiskAnalysis.Run(DiskReaders.Open(full), null, null, null, CancellationToken.None);
    }

    static AddItem Item(string name, string text, DateTime date) => new() { Name = name, Date = date, Data = Encoding.ASCII.GetBytes(text) };

    static readonly DateTime When = new(1990, 5, 1, 12, 0, 0);

    [Fact]
    public void ADiskAndAFolderCompareFileByFileAndAreCounted()
    {
        // Each side has 6 entries: four files, the "s" directory and its one file. Same, s and
        // Startup-Sequence match (3). Touched differs only in date, Changed differs in bytes,
        // Missing exists only on the disk and extra only in the folder.
        DiskAnalysis disk = Disk(Item("Same", "same bytes", When), Item("Changed", "one", When), Item("Touched", "kept", When),
                                 Item("Missing", "only here", When),
                                 new AddItem { Name = "s", Date = When, Children = [Item("Startup-Sequence", "echo hi", When)] });
        Put("there/Same", "same bytes", When);
        Put("there/s/Startup-Sequence", "echo hi", When);
        Put("there/Changed", "two", When);
        Put("there/Touched", "kept", When.AddDays(1));
        Put("there/extra", "only there", When);
        var steps = new List<string>();

        CompareRow tree = FileCompare.Compare(SideEntry.FromVolume(disk.Volume),
                                              SideEntry.FromFolder(Path.Combine(root, "there"), CancellationToken.None),
                                              new Step(steps), CancellationToken.None);

        Assert.Equal(new CompareCounts(Here: 6, There: 6, Same: 3, Details: 1, Different: 1, OnlyHere: 1, OnlyThere: 1),
                     CompareCounts.Of(tree.Descendants()));
        Dictionary<string, CompareRow> rows = tree.Children.ToDictionary(r => r.Name);
        // "one" and "two" differ in their first byte, so the offset is 0.
        Assert.Equal((CompareMark.Different, "The bytes differ from offset 0"), (rows["Changed"].Mark, rows["Changed"].Explanation));
        Assert.Equal((CompareMark.Details, "The same bytes, but the date differs"), (rows["Touched"].Mark, rows["Touched"].Explanation));
        Assert.Equal(CompareMark.OnlyHere, rows["Missing"].Mark);
        // A disk location is the volume name, a colon, then the path.
        Assert.Equal("Work:s/Startup-Sequence", Assert.Single(rows["s"].Children).Here!.Location);
        // The progress reporter receives the relative path of each file as it is compared.
        Assert.Contains("s/Startup-Sequence", steps);
        Assert.Equal("same bytes", Encoding.ASCII.GetString(rows["Same"].Here!.Read()));
    }

    [Fact]
    public void DiskSearchFindsByNameAndByBytes()
    {
        DiskAnalysis disk = Disk(new AddItem { Name = "c", Date = When, Children = [Item("Dir", "dir code", When), Item("List", "list code", When)] },
                                 new AddItem { Name = "s", Date = When, Children = [Item("Startup-Sequence", "c/dir\nc/list", When)] });
        var hits = new List<SearchHit>();
        var places = new List<string>();

        // "*i*" matches Dir and List but not Startup-Sequence. Five entries are examined: c, Dir,
        // List, s, Startup-Sequence. Each directory visited is reported, the root first.
        int looked = FileSearch.Disk(disk.Volume, disk.Volume.Root, new NamePattern("*i*"), null, hits.Add, places.Add, CancellationToken.None);
        // "#?" matches any name, so only the bytes decide: just Startup-Sequence holds "c/list".
        // Its hit is added after the two name hits.
        FileSearch.Disk(disk.Volume, disk.Volume.Root, new NamePattern("#?"), IFF.Pattern("c/list"), hits.Add, _ => { }, CancellationToken.None);

        Assert.Equal(5, looked);
        Assert.Equal(["Work:", "Work:c", "Work:s"], places);
        Assert.Equal([("Dir", "Work:c"), ("List", "Work:c"), ("Startup-Sequence", "Work:s")], hits.Select(h => (h.Name, h.Where)));
        Assert.Equal("s/Startup-Sequence", ((DiskEntry)hits[^1].Target).Path);
    }

    [Theory]
    [InlineData("Text", new byte[] { 0x54, 0x65, 0x78, 0x74 })]
    [InlineData("\"$ café\"", new byte[] { 0x24, 0x20, 0x63, 0x61, 0x66, 0xE9 })]
    [InlineData("$4E75 4e71", new byte[] { 0x4E, 0x75, 0x4E, 0x71 })]
    [InlineData("0x000003F3", new byte[] { 0, 0, 3, 0xF3 })]
    public void ThePatternIsTextOrHex(string text, byte[] bytes) => Assert.Equal(bytes, IFF.Pattern(text));

    [Theory]
    [InlineData("$4E7", "two digits")]
    [InlineData("$4G", "'G' is not a hex digit")]
    [InlineData("0x", "Give the hex digits")]
    [InlineData("\"\"", "Give some text")]
    [InlineData("Grüße → dir", "'→' is not in the Amiga's character set")]
    public void APatternThatAsksForNoBytesIsRefused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<FormatException>(() => IFF.Pattern(text)).Message);

    [Fact]
    public void WindowsSearchFindsByNameAndByBytesAndCountsWhatItLookedAt()
    {
        Put("c/Dir", "dir code\u0001");
        Put("c/List", "list code");
        Put("s/Startup-Sequence", "c/dir\nc/list");
        // NEEDLE starts at 1,048,574, two bytes before the 1 MiB mark.
        Put("big.bin", new string('x', (1 << 20) - 2) + "NEEDLE");   // across the seam of two reads
        var hits = new List<SearchHit>();

        int looked = FileSearch.Windows(root, new NamePattern("*i*"), null, hits.Add, _ => { }, CancellationToken.None);
        // Six entries are examined: the c and s folders and four files. The hits come in
        // file-system order, so they are sorted before comparing.
        Assert.Equal(6, looked);
        Assert.Equal(["big.bin", "Dir", "List"], hits.Select(h => h.Name).Order(StringComparer.OrdinalIgnoreCase));

        hits.Clear();
        // An empty name pattern limits nothing, so every file is searched for the bytes. Targets
        // are full Windows paths.
        FileSearch.Windows(root, new NamePattern(""), IFF.Pattern("c/list"), hits.Add, _ => { }, CancellationToken.None);
        FileSearch.Windows(root, new NamePattern("*.bin"), IFF.Pattern("NEEDLE"), hits.Add, _ => { }, CancellationToken.None);
        Assert.Equal([Path.Combine(root, "s", "Startup-Sequence"), Path.Combine(root, "big.bin")], hits.Select(h => (string)h.Target));

        // A token that is already cancelled makes the search throw rather than return.
        Assert.Throws<OperationCanceledException>(() =>
            FileSearch.Windows(root, new NamePattern("*"), null, hits.Add, _ => { }, new CancellationToken(true)));
    }

    /// <summary>
    /// The steps are recorded synchronously. Progress&lt;T&gt; would post each report through a
    /// captured context, so the list might not be filled by the time the asserts run.
    /// </summary>
    sealed class Step(List<string> steps) : IProgress<string>
    {
        public void Report(string value) => steps.Add(value);
    }
}
