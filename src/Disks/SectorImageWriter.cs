using DiskAnalyzer.Fat;

namespace DiskAnalyzer.Disks;

/// <summary>
/// Writes a disk as a plain sector image, one sector after another: an .img, .ima or .st for
/// PC and Atari ST disks, an .adf or a gzipped .adz for Amiga ones (#151).  The written bytes
/// are read back and compared with the disk they came from.
/// </summary>
public static class SectorImageWriter
{
    public static ExportResult Export(string sourcePath, ExportFormat format,
        IProgress<(string step, double percent)>? progress = null, CancellationToken cancel = default)
    {
        // Opening fills the first 70% of the bar, leaving room for the 75% and 85% steps below.
        var open = DiskReaders.Open(sourcePath, new Progress<(string, double)>(p => progress?.Report((p.Item1, p.Item2 * 0.7))), cancel);
        if (open.IsHardDisk) throw new DiskFormatException("a hard disk image is not exported as a floppy image");
        bool amiga = Disks.Flux.IpfWriter.IsAmiga(open);
        if (format is ExportFormat.Adf or ExportFormat.Adz && !amiga)
            throw new DiskFormatException("an ADF holds Amiga disks; this disk's sectors are PC or Atari ST ones");
        if (format is ExportFormat.Img or ExportFormat.Ima or ExportFormat.St && amiga)
            throw new DiskFormatException("this image holds PC and Atari ST disks; this disk's sectors are Amiga ones");
        // The two checks above throw only for the formats they name, so every other format ends
        // here.
        if (format is not (ExportFormat.Img or ExportFormat.Ima or ExportFormat.St or ExportFormat.Adf or ExportFormat.Adz))
            throw new ArgumentException($"{format} is not a sector image", nameof(format));
        progress?.Report(("Writing the " + DiskExport.Name(format), 75));

        var raw = open.ToAdf();
        byte[] data = format == ExportFormat.Adz ? Gzip(raw) : raw;
        progress?.Report(("Reading it back", 85));
        var notes = new List<string>();
        // The copy is read under the target's extension, so it goes through the reader that format
        // would get when opened.
        var copy = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export" + DiskExport.Extension(format), data, null, cancel), notes);
        // The copy's own CompareBytes isn't enough on its own: the same sectors read back under
        // another geometry still compare equal sector for sector (#151).
        bool matches = copy is not null && DiskExport.CompareBytes(open, copy, open.Sectors.Count, notes);
        if (copy is not null && copy.Geometry != open.Geometry)
        {
            notes.Add($"Read back as {Shape(copy.Geometry)}, where the disk is {Shape(open.Geometry)}");
            matches = false;
        }
        DiskExport.DescribeSectorImage(open, DiskExport.Name(format), open.Sectors.Count, notes);
        // IsFloppyImg needs a PC boot sector in the first sector, so without one an .img is taken
        // for a hard disk.
        if (format == ExportFormat.Img && FatBootSector.Read(raw.AsSpan(0, 512)) is null)
            notes.Add("Its first sector is no PC boot sector, so an .img of it opens as a hard disk image; an .ima or .st opens as a floppy");
        return new([new(string.Empty, data)], matches, notes);
    }

    private static string Shape(DiskGeometry g) => $"{g.Cylinders} cylinders, {g.Heads} sides, {g.SectorsPerTrack} sectors a track";

    /// <summary>A plain .gz at the smallest size, as an .adz holds it.</summary>
    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The gzip stream must be disposed to write its trailer before ToArray; leaveOpen keeps ms
        // readable after that.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(data);
        return ms.ToArray();
    }
}
