/*
 * Tests virus detection: bootblock and program matching against an ADF-Workshop folder and its ABR
 * XML brain files, plus how VirusChecker, XvsSignature and BootBehaviour report unavailable
 * xvs.library, xfd or sandbox support. It also covers staging and installing virus sources from
 * zip and LhA archives through VirusSources. Helpers build bootblocks with correct or wrong
 * checksums, an OFS ADF holding one file, a workshop folder tree and a stored LhA archive. A
 * module initializer points the app-data folder at a temp directory before any test runs, and each
 * test instance gets its own temp folder.
 */
using System.IO.Compression;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Infrastructure;
using DiskAnalyzer.Viruses;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Viruses.Xvs;

namespace DiskAnalyzer.Tests;

public class VirusTests : IDisposable
{
    /// <summary>AppPaths lives under LocalApplicationData, which on Linux follows XDG_DATA_HOME: tests keep it in a temp folder.</summary>
    [ModuleInitializer]
    internal static void KeepAppDataInTemp() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("da-appdata-").FullName);

    /// <summary>
    /// Each test instance gets its own folder, removed with its contents in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("da-virus-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A bootblock with the given DOS type, boot code, and a right or wrong checksum.</summary>
    static byte[] Bootblock(byte flags, string code, bool checksumRight = true)
    {
        var b = new byte[1024];
        "DOS"u8.CopyTo(b);
        b[3] = flags;
        b[11] = 0x70;   // root block 880
        Encoding.ASCII.GetBytes(code).CopyTo(b, 12);
        // The Amiga bootblock sum adds all 256 big-endian longs with end-around carry. When the
        // sum wraps below its old value, the lost carry is added back as 1.
        uint sum = 0;
        for (int i = 0; i < 1024; i += 4)
        {
            uint w = (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]), before = sum;
            sum += w;
            if (sum < before) sum++;
        }
        // The checksum field is still zero while summing, so storing ~sum makes the whole block
        // sum to 0xFFFFFFFF. Adding 1 makes it wrong by exactly one.
        uint check = ~sum + (checksumRight ? 0u : 1u);
        b[4] = (byte)(check >> 24); b[5] = (byte)(check >> 16); b[6] = (byte)(check >> 8); b[7] = (byte)check;
        return b;
    }

    /// <summary>An ADF-Workshop folder with a virus bootblock, a clean one and a virus program.</summary>
    static void WriteWorkshop(string folder, byte[] virusBoot, byte[] virusFile)
    {
        Directory.CreateDirectory(Path.Combine(folder, "database_ABB", "Virus"));
        Directory.CreateDirectory(Path.Combine(folder, "database_ABB", "Loader"));
        Directory.CreateDirectory(Path.Combine(folder, "database_EXE", "Viruses", "Link"));
        File.WriteAllBytes(Path.Combine(folder, "database_ABB", "Virus", "SCA.abb"), virusBoot);
        File.WriteAllBytes(Path.Combine(folder, "database_ABB", "Loader", "Loader.abb"), Bootblock(0, "loader"));
        File.WriteAllBytes(Path.Combine(folder, "database_EXE", "Viruses", "Link", "Lamer.exe"), virusFile);
        File.WriteAllText(Path.Combine(folder, "database_EXE", "readme.txt"), "");
    }

    /// <summary>
    /// An OFS disk: the bootblock, the root (880) and its bitmap (881), and one file in the root
    /// (header 882, data 883).
    /// </summary>
    static byte[] Adf(byte[] bootblock, string name, byte[] file)
    {
        var adf = new byte[901120];
        bootblock.CopyTo(adf, 0);
        // The ADF is 1760 blocks of 512 bytes. Block 0 and 1 hold the bootblock, and the root sits
        // at block 880.
        Span<byte> Block(int n) => adf.AsSpan(n * 512, 512);
        void Put(int block, int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(Block(block)[offset..], value);
        void Name(int block, string text) { Block(block)[432] = (byte)text.Length; Encoding.ASCII.GetBytes(text).CopyTo(Block(block)[433..]); }
        // Put stores the negated sum at offset at, so the longs from offset from to the end add to
        // zero.
        void Sum(int block, int at, int from)
        {
            uint sum = 0;
            for (int i = from; i < 512; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(Block(block)[i..]);
            Put(block, at, (uint)-(int)sum);
        }
        uint hash = (uint)name.Length;
        // This is the AmigaDOS name hash over the upper-cased name. For "c" it gives (1 × 13 + 67)
        // & 0x7FF = 80, and 80 % 72 gives hash slot 8.
        foreach (char c in name.ToUpperInvariant()) hash = (hash * 13 + c) & 0x7FF;

        // The root has type 2, a 72-entry hash table, and the file header in its hash slot. It
        // also sets the bitmap-valid flag -1, bitmap block 881, secondary type 1 and the volume
        // name.
        Put(880, 0, 2); Put(880, 12, 72); Put(880, 24 + 4 * (int)(hash % 72), 882);
        Put(880, 312, 0xFFFFFFFF); Put(880, 316, 881); Put(880, 508, 1); Name(880, "Test");
        Sum(880, 20, 0);
        // Bitmap bit b - 2 stands for block b, set when the block is free. Bits fill each
        // big-endian long from its last byte, so bit 0 of a long is in byte 3. Only blocks 880 to
        // 883 are left marked used.
        for (int b = 2; b < 1760; b++)
            if (b is < 880 or > 883) Block(881)[4 + (b - 2) / 32 * 4 + 3 - (b - 2) % 32 / 8] |= (byte)(1 << ((b - 2) % 8));
        // The bitmap checksum is the first long and covers only the longs after it.
        Sum(881, 0, 4);
        // File header 882 points to itself, holds one data block (883) as first data and in the
        // last block-table slot at offset 308, and records the size. Its parent is the root and
        // its secondary type is -3.
        Put(882, 0, 2); Put(882, 4, 882); Put(882, 8, 1); Put(882, 16, 883); Put(882, 308, 883);
        Put(882, 324, (uint)file.Length); Put(882, 500, 880); Put(882, 508, 0xFFFFFFFD); Name(882, name);
        Sum(882, 20, 0);
        // An OFS data block has type 8, its header key, sequence number 1 and a byte count, with
        // the data starting at offset 24.
        Put(883, 0, 8); Put(883, 4, 882); Put(883, 8, 1); Put(883, 12, (uint)file.Length);
        file.CopyTo(Block(883)[24..]);
        Sum(883, 20, 0);
        return adf;
    }

    [Fact]
    public void DiskAnalysisReportsTheBootblockAndFileAnAdfWorkshopFolderListsAndPassesACleanDisk()
    {
        byte[] virusBoot = Bootblock(0, "SCA virus"), virusFile = Encoding.ASCII.GetBytes("virus program");
        string workshop = Path.Combine(dir, "ADF-Workshop");
        WriteWorkshop(workshop, virusBoot, virusFile);
        var checker = new VirusChecker("", workshop);
        // Every call rewrites the same disk.adf, so each analysis reads only the image just
        // written.
        DiskAnalysis Analyse(byte[] adf)
        {
            string path = Path.Combine(dir, "disk.adf");
            File.WriteAllBytes(path, adf);
            return DiskAnalysis.Run(DiskReaders.Open(path), checker, null!, null!, CancellationToken.None);
        }

        // The bootblock matches the workshop's SCA entry and the file matches Lamer.exe byte for
        // byte. xvs is reported unchecked because the checker got no library path.
        var sick = Analyse(Adf(virusBoot, "c", virusFile));
        Assert.True(sick.BootblockIsVirus);
        Assert.Equal(("ADF-Workshop", "SCA"), (sick.Bootblock.Single().Source, sick.Bootblock.Single().Name));
        // Marks[0, 0] is read as the bootblock's cell in the block map.
        Assert.Equal('V', sick.Marks[0, 0].Symbol);
        var file = Assert.Single(sick.Files.Values);
        Assert.True(file.IsVirus);
        Assert.Equal("Lamer", file.Sources.Single().Name);
        Assert.Contains(sick.Unchecked, u => u.StartsWith("xvs.library: Not added"));
        Assert.Equal("Not run: no 68000 sandbox in this build", sick.Behaviour!.Summary);

        var clean = Analyse(Adf(Bootblock(0, "clean"), "c", Encoding.ASCII.GetBytes("a clean program")));
        Assert.False(clean.BootblockIsVirus);
        Assert.Equal("Not in the database", clean.Bootblock.Single().Name);
        Assert.NotEqual('V', clean.Marks[0, 0].Symbol);
        Assert.Equal(0, clean.InfectedFiles);
        Assert.Single(clean.Files);
        // The built disk must also pass the volume checks, so the hand-made root, bitmap, header
        // and data block sums are all consistent.
        Assert.Empty(clean.Volume.Problems);
    }

    [Fact]
    public void AdfWorkshopMatchesBootblocksWhateverTheirFlagsAndChecksumAndFilesWhole()
    {
        byte[] virus = Bootblock(0, "SCA virus"), file = Encoding.ASCII.GetBytes("virus program");
        WriteWorkshop(dir, virus, file);
        var db = AdfWorkshopDatabase.Load(dir);

        // Both the Virus and the Loader bootblocks load; the folder name becomes the category, and
        // only Virus marks an entry as a virus.
        Assert.Equal(2, db.Bootblocks.Count);
        Assert.Single(db.Files);   // the empty readme is no program
        // Flags byte 1 and a recomputed checksum still match, so the comparison ignores the DOS
        // flags and the checksum.
        var hit = Assert.Single(db.MatchBootblock(Bootblock(1, "SCA virus")));   // on an FFS disk
        Assert.Equal(("SCA", "Virus", true), (hit.Entry.Name, hit.Entry.Category, hit.Entry.IsVirus));
        Assert.False(Assert.Single(db.MatchBootblock(Bootblock(0, "loader"))).Entry.IsVirus);
        // A changed boot code gives no match, and neither does a program with one extra byte:
        // programs must match in full.
        Assert.Empty(db.MatchBootblock(Bootblock(0, "SCA virus!")));
        var program = Assert.Single(db.MatchFile(file));
        // The program's category is its folder path under database_EXE.
        Assert.Equal(("Lamer", "Viruses/Link", true), (program.Name, program.Category, program.IsVirus));
        Assert.Empty(db.MatchFile([.. file, 0]));
    }

    [Fact]
    public void AbrMatchesByCrcOrRecogAndOnlyThenBySearchText()
    {
        // Bootblock writes its code from offset 12, which is where the Recog offset/value pairs of
        // the first entry look.
        byte[] byRecog = Bootblock(0, "Byte Bandit"), byCrc = Bootblock(0, "Lamer"), bySearch = Bootblock(0, "xx Hello xx");
        File.WriteAllText(Path.Combine(dir, "catlist.xml"),
            "<Categories><Category><Name>Virus</Name><abbrev>v</abbrev><Colour>Red</Colour></Category></Categories>");
        File.WriteAllText(Path.Combine(dir, "brainfile.xml"), $"""
            <Bootblocks>
              <Bootblock><Name>Byte Bandit</Name><Recog>12,66,13,121,14,116,15,101,16,32,17,66,18,97</Recog><Class>v</Class></Bootblock>
              <Bootblock><Name>Lamer</Name><Recog>0,1,0,1,0,1,0,1,0,1,0,1,0,1</Recog><Class>s</Class><CRC>{Crc32.Compute(byCrc):X}</CRC></Bootblock>
            </Bootblocks>
            """);
        File.WriteAllText(Path.Combine(dir, "searchbrain.xml"),
            "<Bootblocks><Bootblock><Name>Hello</Name><Recog>Hello</Recog><Class>i</Class></Bootblock></Bootblocks>");
        var abr = AdfWorkshopDatabase.Load(dir).Abr!;

        // Entries holds the two brainfile bootblocks; the searchbrain entry is not counted in it.
        Assert.Equal(2, abr.Entries.Count);
        var recog = Assert.Single(abr.Match(byRecog));
        Assert.Equal(("Byte Bandit", "Virus", true), (recog.Name, recog.Type, recog.IsVirus));
        // Class "s" has no catlist entry, so the raw class stays as Type and the match is not a
        // virus.
        Assert.Equal(("Lamer", "s", false), (abr.Match(byCrc)[0].Name, abr.Match(byCrc)[0].Type, abr.Match(byCrc)[0].IsVirus));
        Assert.Equal("Hello", Assert.Single(abr.Match(bySearch)).Name);
        Assert.Empty(abr.Match(Bootblock(0, "nothing")));
    }

    [Theory]
    [InlineData("missing", "Not added")]
    [InlineData("empty", "No database_ABB or database_EXE folder in it")]
    [InlineData("broken", "brainfile.xml is not readable XML")]
    public void VirusCheckerSaysWhyAnAdfWorkshopFolderIsNotUsed(string kind, string status)
    {
        string folder = Path.Combine(dir, "ADF-Workshop");
        // "missing" creates no folder, "empty" an empty one, and "broken" one holding a cut-off
        // brainfile.xml.
        if (kind != "missing") Directory.CreateDirectory(folder);
        if (kind == "broken") File.WriteAllText(Path.Combine(folder, "brainfile.xml"), "<Bootblocks><Bootblock>");
        var checker = new VirusChecker("", folder);

        Assert.Null(checker.AdfWorkshop);
        Assert.StartsWith(status, checker.AdfWorkshopStatus);
    }

    [Fact]
    public void XvsAndXfdSayWhyTheyAreUnavailable()
    {
        string library = Path.Combine(dir, "xvs.library");
        // These four bytes start a hunk header, enough for the file to count as a library that is
        // then refused for lack of a sandbox.
        File.WriteAllBytes(library, [0, 0, 3, 0xF3]);
        var checker = new VirusChecker(library, "");

        Assert.Null(checker.Xvs);
        Assert.StartsWith("xvs.library could not start: the 68000 sandbox is not part of this build", checker.XvsStatus);
        Assert.Equal(SignatureStatus.NoSignature, checker.XvsSignature!.Status);
        Assert.Null(checker.Xfd);
        Assert.Contains("not built into", checker.XfdStatus);
    }

    [Theory]
    [InlineData(new byte[] { 0x89, 1, 0 }, SignatureStatus.UnknownKey)]   // old-format packet, tag 2
    [InlineData(new byte[] { 0xC2, 1, 0 }, SignatureStatus.UnknownKey)]   // new-format packet, tag 2
    [InlineData(new byte[] { 0x99, 1, 0 }, SignatureStatus.Unreadable)]   // a public key, not a signature
    public void XvsSignatureNeverSaysValid(byte[] sidecar, SignatureStatus expected)
    {
        // Each sidecar is one packet header byte, then a length of 1 and a zero body.
        string library = Path.Combine(dir, "xvs.library");
        File.WriteAllBytes(library, [0, 0, 3, 0xF3]);
        File.WriteAllBytes(library + ".sig", sidecar);
        Assert.Equal(expected, XvsSignature.Verify(library).Status);
    }

    [Fact]
    public void AZipHoldingAnAdfWorkshopFolderIsStagedAndInstalled()
    {
        string source = Path.Combine(dir, "source");
        // The workshop sits one folder down inside the zip, in a folder whose name carries a
        // version suffix.
        WriteWorkshop(Path.Combine(source, "ADF-Workshop v1"), Bootblock(0, "SCA virus"), [1, 2, 3]);
        string zip = Path.Combine(dir, "workshop.zip");
        ZipFile.CreateFromDirectory(source, zip);
        // The stage lies under the plugin directory, which the module initializer keeps in a temp
        // folder.
        string stage = Path.Combine(AppPaths.PluginDirectory, ".new-test");

        Assert.True(VirusSources.CanTry(zip));
        var staged = Assert.Single(VirusSources.Prepare(zip, stage, CancellationToken.None));
        Assert.Equal((VirusSourceKind.AdfWorkshop, null, null), (staged.Kind, staged.Refused, staged.Signature));
        // The 3-byte program counts as one program, and no brain XML gives 0 ABR bootblocks.
        Assert.Equal("0 ABR bootblocks · 2 ADF-Workshop bootblocks · 1 programs", staged.Status);

        VirusSources.Install(staged);
        Directory.Delete(stage, true);
        // After install, reading the installed folder must give the same status the stage
        // reported.
        var checker = new VirusChecker("", AppPaths.AdfWorkshopFolder);
        Assert.Equal(staged.Status, checker.AdfWorkshopStatus);
    }

    [Fact]
    public void AnEmptyZipHoldsNothingToAdd()
    {
        string zip = Path.Combine(dir, "empty.zip");
        ZipFile.Open(zip, ZipArchiveMode.Create).Dispose();

        Assert.Empty(VirusSources.Prepare(zip, Path.Combine(dir, "stage"), CancellationToken.None));
    }

    [Fact]
    public void AnLhaHoldingXvsLibraryIsStagedWithItsSignatureStatus()
    {
        string lha = Path.Combine(dir, "xvs.lha");
        // The archive holds the library at a nested path plus an unrelated ReadMe, and only the
        // library is staged.
        File.WriteAllBytes(lha, StoredLha(("xvs/Libs/xvs.library", [0, 0, 3, 0xF3, 9]), ("xvs/ReadMe", "hi"u8.ToArray())));

        var staged = Assert.Single(VirusSources.Prepare(lha, Path.Combine(dir, "stage"), CancellationToken.None));
        Assert.Equal((VirusSourceKind.Xvs, null, SignatureStatus.NoSignature), (staged.Kind, staged.Refused, staged.Signature));
        Assert.Equal("xvs.library, 5 bytes · no signature file beside it", staged.Status);
    }

    /// <summary>An LhA archive of stored (-lh0-) members with level-0 headers.</summary>
    static byte[] StoredLha(params (string Name, byte[] Data)[] members)
    {
        var o = new List<byte>();
        foreach (var (name, data) in members)
        {
            var h = new List<byte>();
            h.AddRange("-lh0-"u8.ToArray());
            // Packed and original sizes are equal for stored members, followed by the date/time,
            // the attribute 0x20 and header level 0.
            h.AddRange(BitConverter.GetBytes(data.Length));
            h.AddRange(BitConverter.GetBytes(data.Length));
            h.AddRange(BitConverter.GetBytes(0x5A210000));   // an MS-DOS date
            h.Add(0x20);
            h.Add(0);
            h.Add((byte)name.Length);
            h.AddRange(Encoding.ASCII.GetBytes(name));
            // CRC-16 with reflected polynomial 0xA001 over the member data, initial value 0.
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            h.AddRange(BitConverter.GetBytes(crc));
            // The leading size byte counts the header after the size and checksum bytes, and the
            // checksum byte is the low byte of the sum of those header bytes.
            o.Add((byte)h.Count);
            o.Add((byte)h.Sum(b => b));
            o.AddRange(h);
            o.AddRange(data);
        }
        // A zero header size ends the archive.
        o.Add(0);
        return o.ToArray();
    }

    [Theory]
    [InlineData("KICK", true, "not a DOS bootblock: Kickstart would not run it")]
    [InlineData("DOS", false, "bootblock checksum wrong: Kickstart would not run it")]
    [InlineData("DOS", true, "no 68000 sandbox in this build")]
    public void BootBehaviourSaysWhyTheBootblockWasNotRun(string id, bool checksumRight, string reason)
    {
        byte[] boot = Bootblock(0, "code", checksumRight);
        Encoding.ASCII.GetBytes(id).CopyTo(boot, 0);
        // Each case fails a different gate: a bootblock not starting with DOS is refused first,
        // then a wrong checksum, and only a valid bootblock reaches the missing sandbox.
        var behaviour = BootBehaviour.Of(boot, new byte[901120], 160);

        Assert.Equal(reason, behaviour.NotRun);
        Assert.False(behaviour.Suspicious);
        Assert.Empty(behaviour.Findings);
    }
}
