/*
 * Round-trip tests for the disk exporters and the file writers. Helpers build small sources in
 * memory (a blank FAT12 floppy, a D64, an Amiga ADF) and turn exported bitcell tracks back into
 * SCP flux. Each test saves these under the test folder, exports or edits them, and reopens the
 * result to compare sector data, index position or volume contents. A writer returns new image
 * bytes, and Open re-reads and re-analyses them before the next step, so every check sees only
 * what was stored.
 */
using System.Buffers.Binary;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Fat;
using DiskAnalyzer.Volumes;
using static DiskAnalyzer.Tests.Builders;

namespace DiskAnalyzer.Tests;

public class WritersTests() : FolderTests("writers")
{
    /// <summary>An empty 720K FAT12 disk: boot sector, two FATs of 3 sectors, 112 root entries.</summary>
    static byte[] BlankIma()
    {
        // 1440 sectors of 512 bytes; everything past the boot sector and the FAT heads stays zero,
        // so the root directory starts empty.
        var img = new byte[1440 * 512];
        byte[] boot = [0xEB, 0x3C, 0x90, .. "MSDOS5.0"u8, 0x00, 0x02, 2, 1, 0, 2, 112, 0, 0xA0, 0x05, 0xF9, 3, 0, 9, 0, 2, 0];
        boot.CopyTo(img, 0);
        (img[510], img[511]) = (0x55, 0xAA);
        // The FATs start at sectors 1 and 4, one reserved sector and then 3 sectors per FAT. Only
        // each FAT's first three bytes are set, filling the two reserved FAT12 entries, so every
        // later cluster entry is zero and reads as free.
        foreach (int fat in new[] { 512, 4 * 512 }) (img[fat], img[fat + 1], img[fat + 2]) = (0xF9, 0xFF, 0xFF);
        return img;
    }

    /// <summary>A D64 of 35 tracks, its BAM sector giving disk ID "AB".</summary>
    static byte[] D64()
    {
        // 683 sectors of 256 bytes.
        var d64 = Filled(683 * 256, 64);
        (d64[357 * 256 + 0xA2], d64[357 * 256 + 0xA3]) = ((byte)'A', (byte)'B');
        return d64;
    }

    /// <summary>How far round from the extended ADF's track start the flux's index falls, in cells.</summary>
    const int Shift = 3000;

    /// <summary>An SCP of two revolutions a track: each track's cells (packed, high bit first; one
    /// turn for both, or one each) as flux at the given ticks of 40 MHz a cell, its index
    /// <see cref="Shift"/> cells in.</summary>
    static byte[] ScpOf(IEnumerable<(int Track, byte[][] Turns, int Cells)> tracks, int ticks)
    {
        // The 16-byte header and the 168-entry table of 32-bit track offsets are first written as
        // zeros, then patched once every track has been written.
        var file = new MemoryStream();
        file.Write(new byte[0x10 + 168 * 4]);
        var table = new byte[168 * 4];
        int last = 0;
        foreach (var (t, turns, cells) in tracks)
        {
            var flux = new List<byte>();
            // run counts cells since the last flux transition. first becomes revolution 0's flux
            // count, which is also where revolution 1's data begins.
            int run = 0, first = 0;
            for (int i = 0; i < 2 * cells; i++)
            {
                // Set before this cell is checked, so a transition on cell i == cells goes into
                // revolution 1.
                if (i == cells) first = flux.Count / 2;
                run++;
                // With one turn given, Math.Min reuses it for both revolutions; with two, i /
                // cells picks turn 0 and then turn 1.
                var packed = turns[Math.Min(i / cells, turns.Length - 1)];
                // Flux cell i is track cell (i + Shift) mod cells, high bit first. For example, i
                // = 0 with Shift 3000 reads byte 375, bit 7. A zero cell only lengthens the run.
                if ((packed[(i + Shift) % cells / 8] >> 7 - (i + Shift) % cells % 8 & 1) == 0) continue;
                // A one ends the run, and its length in ticks is written as a big-endian 16-bit
                // value. For example, 2 cells at 80 ticks give 160, written as bytes 0x00 0xA0.
                flux.AddRange([(byte)(run * ticks >> 8), (byte)(run * ticks)]);
                run = 0;
            }
            // The track's table entry is the file offset where its TRK block starts.
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(t * 4), (uint)file.Length);
            var head = new byte[28];
            "TRK"u8.CopyTo(head);
            head[3] = (byte)t;
            for (int r = 0; r < 2; r++)
            {
                // Each revolution has a 12-byte entry: its duration (cells × ticks), its flux
                // count, and its data offset from the TRK block. That offset is 28 for revolution
                // 0 and first × 2 further for revolution 1.
                BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4 + r * 12), (uint)(cells * ticks));
                BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8 + r * 12), (uint)(r == 0 ? first : flux.Count / 2 - first));
                BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12 + r * 12), (uint)(28 + r * first * 2));
            }
            file.Write(head);
            file.Write(flux.ToArray());
            last = t;
        }
        // Byte 7 gets the number of the last track written.
        var bytes = file.ToArray();
        "SCP"u8.CopyTo(bytes);
        (bytes[3], bytes[5], bytes[7]) = (0x22, 2, (byte)last);
        table.CopyTo(bytes, 0x10);
        return bytes;
    }

    /// <summary>The first tracks of an extended ADF of <see cref="Amiga"/> as an SCP.</summary>
    byte[] Scp(int tracks)
    {
        var ext = DiskExport.Export(Save("scp-source.adf", Amiga()), ExportFormat.ExtendedAdf).File;
        // An extended ADF has a 12-byte header, then 160 entries of 12 bytes (big-endian byte
        // length at +4, cell count at +8), then each track's data in turn, so at advances by each
        // length.
        int at = 12 + 160 * 12;
        var list = new List<(int, byte[][], int)>();
        for (int t = 0; t < tracks; t++)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(ext.AsSpan(12 + t * 12 + 4));
            list.Add((t, [ext[at..(at + length)]], (int)BinaryPrimitives.ReadUInt32BigEndian(ext.AsSpan(12 + t * 12 + 8))));
            at += length;
        }
        // 80 ticks at 40 MHz is 2 µs per cell.
        return ScpOf(list, 80);
    }

    /// <summary>Tracks 1 and 2 of a G64 of <see cref="D64"/> as an SCP of both sides, at zone 3's 3.25 µs a cell.</summary>
    byte[] CbmScp()
    {
        var g64 = DiskExport.Export(Save("scp-source.d64", D64()), ExportFormat.G64).File;
        byte[] Track(int half)
        {
            // G64 track offsets are little-endian at 12 + 4 × half-track; each track is a 16-bit
            // length followed by its bytes.
            int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(g64.AsSpan(12 + half * 4));
            return g64.AsSpan(offset + 2, BinaryPrimitives.ReadUInt16LittleEndian(g64.AsSpan(offset))).ToArray();
        }
        // Half-tracks 0 and 2 become SCP tracks 0 and 2, at 8 cells per byte, each with its one
        // turn repeated for both revolutions. 130 ticks at 40 MHz is 3.25 µs.
        return ScpOf([(0, [Track(0)], Track(0).Length * 8), (2, [Track(2)], Track(2).Length * 8)], 130);
    }

    static byte[] Amiga()
    {
        // 1760 sectors of 512 bytes, tagged DOS\0 at the start of the boot block.
        var adf = Filled(1760 * 512, 1);
        "DOS\0"u8.CopyTo(adf);
        return adf;
    }

    /// <summary>
    /// Saves the named source under the test folder and returns its path. amiga-hd is two Amiga
    /// images back to back (3520 sectors). Any other name, such as "kryoflux", gets a KryoFlux dump
    /// folder instead.
    /// </summary>
    string Source(string name) => name switch
    {
        "amiga.adf" => Save(name, Amiga()),
        "amiga-hd.adf" => Save(name, [.. Amiga(), .. Amiga()]),
        "amiga.ipf" => Save(name, DiskExport.Export(Save("ipf-source.adf", Amiga()), ExportFormat.Ipf).File),
        "pc.ima" => Save(name, BlankIma()),
        "c64.d64" => Save(name, D64()),
        "amiga.scp" => Save(name, Scp(4)),
        "c64.scp" => Save(name, CbmScp()),
        _ => KryoFluxFolder(),
    };

    string KryoFluxFolder()
    {
        var dump = Path.Combine(folder, "dump");
        Directory.CreateDirectory(dump);
        // The KryoFlux export of a two-track SCP gives several files, written into one folder that
        // DiskReaders.Open reads as a dump.
        foreach (var file in DiskExport.Export(Save("flux.scp", Scp(2)), ExportFormat.KryoFlux).Files)
            File.WriteAllBytes(Path.Combine(dump, file.Name), file.Bytes);
        return dump;
    }

    [Theory]
    [InlineData("amiga.adf", ExportFormat.Adf)]
    [InlineData("amiga.adf", ExportFormat.Adz)]
    [InlineData("amiga.adf", ExportFormat.ExtendedAdf)]
    [InlineData("amiga.adf", ExportFormat.Ipf)]
    [InlineData("amiga.adf", ExportFormat.Dms)]
    [InlineData("amiga-hd.adf", ExportFormat.Ipf)]
    [InlineData("amiga.ipf", ExportFormat.Ipf)]
    [InlineData("pc.ima", ExportFormat.Img)]
    [InlineData("pc.ima", ExportFormat.Ima)]
    [InlineData("pc.ima", ExportFormat.St)]
    [InlineData("amiga.scp", ExportFormat.KryoFlux)]
    [InlineData("amiga.scp", ExportFormat.Ipf)]
    [InlineData("amiga.scp", ExportFormat.ExtendedAdf)]
    [InlineData("kryoflux", ExportFormat.Scp)]
    [InlineData("c64.d64", ExportFormat.D64)]
    [InlineData("c64.d64", ExportFormat.G64)]
    [InlineData("c64.d64", ExportFormat.Nib)]
    [InlineData("c64.d64", ExportFormat.Nbz)]
    [InlineData("c64.scp", ExportFormat.G64)]
    [InlineData("c64.scp", ExportFormat.Nib)]
    public void EachFormatExportsAndReadsBackTheSameBlocks(string source, ExportFormat format)
    {
        var path = Source(source);
        var disk = DiskReaders.Open(path);
        // The format must be offered for this disk before it is exported.
        Assert.Contains(format, DiskExport.Available(disk));

        var result = DiskExport.Export(path, format);

        // Verified is the exporter's own check, and its Lines explain a failure.
        Assert.True(result.Verified, string.Join("\n", result.Lines));
        DiskImage back;
        // A KryoFlux result is a set of files, so it is read back from a folder; any other format
        // is one file saved with that format's extension.
        if (format == ExportFormat.KryoFlux)
        {
            var dump = Directory.CreateDirectory(Path.Combine(folder, "back")).FullName;
            foreach (var file in result.Files) File.WriteAllBytes(Path.Combine(dump, file.Name), file.Bytes);
            back = DiskReaders.Open(dump);
        }
        else back = DiskReaders.Open(Save("back" + DiskExport.Extension(format), result.File));
        // Its reader finds nothing amiss in the file itself: no wrong CRC or checksum, no count it contradicts.
        Assert.DoesNotContain(back.Notes.Concat(back.Tracks.Where(t => t != null).SelectMany(t => t.Problems)),
            n => n.Contains("wrong") || n.Contains("says") || n.Contains("position") || n.Contains("past") || n.Contains("end-of-file"));
        // Only sectors the source read as Good or Unchecked are compared, each against the
        // read-back sector with the same block number. NotEmpty stops the test passing when
        // nothing was readable.
        var read = disk.Sectors.Where(s => s.State is SectorState.Good or SectorState.Unchecked).ToList();
        Assert.NotEmpty(read);
        Assert.All(read, s => Assert.Equal(s.Data, back.Sectors[s.Block].Data));
    }

    [Fact]
    public void CommodoreDisksExportOnlyFromA1541AndFlaggedSectorsKeepTheirError()
    {
        var d64 = D64();
        // The D64 error table follows the 683 sectors, one byte per sector, all 1 except sector
        // 5's.
        var withErrors = new byte[d64.Length + 683];
        d64.CopyTo(withErrors, 0);
        withErrors.AsSpan(d64.Length).Fill(1);
        withErrors[d64.Length + 5] = 5;    // 23: data checksum wrong
        var path = Save("errors.d64", withErrors);

        // Sector 5's error byte must survive the G64 export, so that the G64 reader sees a data
        // checksum failure there.
        var g64 = DiskReaders.OpenBytes("back.g64", DiskExport.Export(path, ExportFormat.G64).File);

        Assert.Equal(SectorState.DataChecksum, g64.Sectors[5].State);
        Assert.Equal(23, g64.Sectors[5].DosError);
        // A 3200-sector D81 image is offered no export format at all.
        Assert.Empty(DiskExport.Available(DiskReaders.Open(Save("disk.d81", new byte[3200 * 256]))));
    }

    [Fact]
    public void ExtendedAdfFromFluxKeepsTheIndexWhereTheFluxHasIt()
    {
        var original = DiskExport.Export(Save("plain.adf", Amiga()), ExportFormat.ExtendedAdf).File;
        var fromFlux = DiskExport.Export(Save("flux.scp", Scp(1)), ExportFormat.ExtendedAdf).File;
        // cells is track 0's cell count, read from the plain ADF's first track entry.
        int data = 12 + 160 * 12, cells = (int)BinaryPrimitives.ReadUInt32BigEndian(original.AsSpan(12 + 8));
        int Cell(byte[] file, int i) => file[data + i / 8] >> 7 - i % 8 & 1;

        // ScpOf starts the flux Shift cells into the track, and the exported track starts at the
        // flux index. So cell 0 from the flux is cell 3000 of the original.
        Assert.All(Enumerable.Range(0, 2000), i => Assert.Equal(Cell(original, (i + Shift) % cells), Cell(fromFlux, i)));
    }

    [Fact]
    public void SectorsWhoseGoodReadsDisagreeAreWrittenToTheIpfAsWeakBits()
    {
        var a = Amiga();
        var b = (byte[])a.Clone();
        // The same bit of two longs of sector 5: both reads keep a right checksum.
        b[5 * 512] ^= 0x80;
        b[5 * 512 + 4] ^= 0x80;
        // 12,500 bytes are the first 100,000 cells of track 0, the cell count given to ScpOf.
        byte[] Track0(byte[] adf) => DiskExport.Export(Save("turn.adf", adf), ExportFormat.ExtendedAdf).File[(12 + 160 * 12)..(12 + 160 * 12 + 12_500)];
        // Revolution 0 comes from a and revolution 1 from b, so sector 5 differs between turns
        // while both checksums pass.
        var scp = Save("weak.scp", ScpOf([(0, [Track0(a), Track0(b)], 100_000)], 80));
        Assert.Equal(SectorState.Unstable, DiskReaders.Open(scp).Sectors[5].State);

        var result = DiskExport.Export(scp, ExportFormat.Ipf);

        Assert.Contains("1 tracks have weak data, written as weak bits", result.Lines);
        var back = DiskReaders.OpenBytes("back.ipf", result.File);
        Assert.Equal(3, back.Tracks[0].Revolutions.Count);
        // Only the bytes that differed read differently, one turn to the next.
        var steady = a.Skip(5 * 512).Take(512).Where((_, i) => i is not (0 or 4)).ToArray();
        Assert.All(back.Sectors[5].Reads, r => Assert.Equal(steady, r.Where((_, i) => i is not (0 or 4))));
        // The other ten sectors of track 0 (blocks 0 to 10, except 5) must still read Good.
        Assert.All(back.Sectors.Take(11).Where(s => s.Block != 5), s => Assert.Equal(SectorState.Good, s.State));
    }

    static (DiskImage Disk, DiskVolume Volume) Open(string name, byte[] bytes)
    {
        var disk = DiskReaders.OpenBytes(name, bytes);
        // The volume type follows the name: .adf is analysed as AmigaDOS, anything else as FAT.
        return (disk, name.EndsWith(".adf") ? AmigaVolume.Analyse(disk) : FatVolume.Analyse(disk));
    }

    // As the File Manager picks the writer: FAT or AmigaDOS by the volume.
    static byte[] Add((DiskImage Disk, DiskVolume Volume) d, DiskEntry into, params AddItem[] items) => Add(d, into, null, items);

    static byte[] Add((DiskImage Disk, DiskVolume Volume) d, DiskEntry into, ReplaceCounts? counts, params AddItem[] items) => d.Volume is FatVolume fat
        ? FatWriter.AddFiles(d.Disk, fat, into, items, counts) : AmigaDosWriter.AddFiles(d.Disk, (AmigaVolume)d.Volume, into, items, counts);

    /// <summary>
    /// Null data makes the item a directory with an empty child list; a file gets null Children.
    /// </summary>
    static AddItem Item(string name, byte[]? data) =>
        new() { Name = name, Date = new DateTime(2024, 5, 6, 7, 8, 10), Data = data, Children = data == null ? new List<AddItem>() : null };

    [Theory]
    [InlineData("blank.adf")]
    [InlineData("blank.ima")]
    public void AddRenameAndDeleteReadBackThroughTheVolume(string name)
    {
        // free is the empty volume's free block count, which deleting everything must restore.
        var blank = Open(name, name.EndsWith(".adf") ? CompareTests.BlankAdf("Blank") : BlankIma());
        int free = blank.Volume.FreeBlocks;
        // 70,000 bytes span many blocks or clusters on either volume.
        var data = Filled(70_000, 2);

        var added = Open(name, Add(blank, blank.Volume.Root, Item("Letter.txt", data), Item("Docs", null)));
        var docs = added.Volume.Root.Children.Single(c => c.Name == "Docs");
        // Docs is looked up on the reopened volume before adding into it, since each write returns
        // a new image.
        added = Open(name, Add(added, docs, Item("Inner.bin", [1, 2, 3])));

        var letter = added.Volume.Root.Children.Single(c => c.Name == "Letter.txt");
        Assert.Equal(data, added.Volume.ReadFile(letter));
        Assert.Equal(new byte[] { 1, 2, 3 }, added.Volume.ReadFile(added.Volume.Root.Children.Single(c => c.Name == "Docs").Children.Single()));
        Assert.Empty(added.Volume.Problems);

        var renamed = Open(name, added.Volume is FatVolume fat
            ? FatWriter.Rename(added.Disk, fat, letter, "Note.txt")
            : AmigaDosWriter.Rename(added.Disk, (AmigaVolume)added.Volume, letter, "Note.txt"));
        var note = renamed.Volume.Root.Children.Single(c => c.Name == "Note.txt");
        Assert.DoesNotContain(renamed.Volume.Root.Children, c => c.Name == "Letter.txt");
        Assert.Equal(data, renamed.Volume.ReadFile(note));

        // Replacing it with less: written over its own blocks, the rest given back.
        var counts = new ReplaceCounts();
        var shorter = Item("Note.txt", Filled(900, 3));
        // Replaces points at the existing entry, so the add writes over it instead of refusing the
        // taken name.
        shorter.Replaces = note;
        renamed = Open(name, Add(renamed, renamed.Volume.Root, counts, shorter));
        Assert.Equal(shorter.Data, renamed.Volume.ReadFile(renamed.Volume.Root.Children.Single(c => c.Name == "Note.txt")));
        // 900 bytes fit in blocks the 70,000-byte file already held, so none are taken, some are
        // reused and the rest are freed.
        Assert.Equal(0, counts.Taken);
        Assert.True(counts.InPlace > 0 && counts.Freed > 0);

        var gone = renamed.Volume.Root.Children.Where(c => c.Name is "Note.txt" or "Docs").ToList();
        // Deleting Docs also has to release Inner.bin inside it, or the free count would not
        // return to the blank disk's.
        var deleted = Open(name, renamed.Volume is FatVolume fat2
            ? FatWriter.Delete(renamed.Disk, fat2, gone)
            : AmigaDosWriter.Delete(renamed.Disk, (AmigaVolume)renamed.Volume, gone));
        Assert.Empty(deleted.Volume.Root.Children);
        Assert.Equal(free, deleted.Volume.FreeBlocks);
        Assert.Empty(deleted.Volume.Problems);
    }

    [Theory]
    [InlineData("blank.adf", 1_000_000, "The disk is full.")]
    [InlineData("blank.ima", 1_000_000, "The disk is full.")]
    [InlineData("blank.adf", 10, "\"Same\" is already in that directory.")]
    [InlineData("blank.ima", 10, "\"Same\" is already in")]
    public void WritersRefuseAFullDiskAndATakenName(string name, int size, string message)
    {
        var blank = Open(name, name.EndsWith(".adf") ? CompareTests.BlankAdf("Blank") : BlankIma());
        var once = Open(name, Add(blank, blank.Volume.Root, Item("Same", [1])));

        // 1,000,000 bytes exceed either disk. A size of 10 reuses the name Same from the first
        // add; the FAT case checks only the start of its message.
        var e = Assert.Throws<WriterException>(() => Add(once, once.Volume.Root, Item(size > 10 ? "Big" : "Same", new byte[size])));

        Assert.StartsWith(message, e.Message);
    }
}
