/*
 * Exports an Amiga floppy image as a DMS archive that stores every cylinder unpacked. Export opens
 * the source, rejects hard disks and non-Amiga sectors, and flattens the image with ToAdf. Write
 * then emits a 56-byte header followed by a 20-byte header and the raw bytes for each cylinder.
 * The result is read back from memory and compared with the source to set the match flag and
 * gather notes.
 */
namespace DiskAnalyzer.Disks;

using System.Buffers.Binary;

/// <summary>A Disk Masher System archive, written by this program: every cylinder is stored unpacked.</summary>
public static class DmsWriter
{
    private const int Cylinders = 80;

    public static ExportResult Export(string sourcePath, IProgress<(string, double)> progress = null,
        CancellationToken cancel = default)
    {
        // Reading reports 0–100, scaled here to 0–70 so it stays below the writing step at 75.
        var image = DiskReaders.Open(sourcePath, new Progress<(string, double)>(p =>
            progress?.Report((p.Item1, p.Item2 * 0.7))), cancel);
        if (image.IsHardDisk)
            throw new DiskFormatException("a hard disk image is not exported as a DMS archive");
        if (!DiskAnalyzer.Disks.Flux.IpfWriter.IsAmiga(image))
            throw new DiskFormatException(
                "a DMS archive holds Amiga disks; this disk's sectors are PC or Atari ST ones");
        progress?.Report(("Writing the DMS", 75));

        int sectors = image.Geometry.SectorsPerTrack;
        // Two heads of 512-byte sectors: 11 sectors give 11,264 bytes, 22 give 22,528.
        int cylinderBytes = 2 * sectors * 512;
        // Cylinders past 79 are dropped, and a note below names them.
        int cylinders = Math.Min(Cylinders, image.Geometry.Cylinders);
        byte[] adf = image.ToAdf();
        byte[] file = Write(adf, cylinders, cylinderBytes, sectors == 22);

        progress?.Report(("Reading it back", 85));
        var notes = new List<string>();
        // Only the written sectors are compared: 80 × 2 × 11 = 1,760 for a standard disk.
        int limit = cylinders * 2 * sectors;
        // ReadBack can return null, which makes same false.
        DiskImage back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.dms", file, null, cancel), notes);
        bool same = back != null && DiskExport.CompareBytes(image, back, limit, notes);
        DiskExport.DescribeSectorImage(image, "a DMS archive", limit, notes);
        if (image.Geometry.Cylinders > Cylinders)
            notes.Add(
                $"Not held: cylinders {Cylinders}–{image.Geometry.Cylinders - 1}; a DMS archive holds 0–{Cylinders - 1}");
        notes.Add("Stored unpacked: written by this program, not by DMS");
        return new ExportResult([new ExportFile("", file)], same, notes);
    }

    /// <summary>One normal track per cylinder, stored.</summary>
    private static byte[] Write(byte[] data, int cylinders, int cylinderBytes, bool hd)
    {
        var stream = new MemoryStream();
        var header = new byte[56];
        "DMS!"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)(hd ? 16 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(16), 0);
        // Math.Max keeps zero cylinders from wrapping the last-cylinder field to 65,535.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(18), (ushort)Math.Max(0, cylinders - 1));
        // The size at 20 counts each 20-byte track header and the one at 24 only data: 80
        // cylinders of 11,264 bytes give 902,720 and 901,120.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), (uint)(cylinders * (20 + cylinderBytes)));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), (uint)(cylinders * cylinderBytes));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(50), DiskType(data));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(52), 0);
        // The CRC covers bytes 4–53, everything between the signature and the CRC field itself.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(54), DmsDisk.Crc16(header.AsSpan(4, 50)));
        stream.Write(header);
        for (int cylinder = 0; cylinder < cylinders; cylinder++)
        {
            // The ADF must hold at least cylinders × cylinderBytes bytes, or this range throws.
            byte[] cyl = data[(cylinder * cylinderBytes)..((cylinder + 1) * cylinderBytes)];
            var br = new byte[20];
            br[0] = (byte)'T';
            br[1] = (byte)'R';
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(2), (ushort)cylinder);
            // All three size fields are equal because the data is stored unpacked.
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(6), (ushort)cylinderBytes);
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(8), (ushort)cylinderBytes);
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(10), (ushort)cylinderBytes);
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(14), DmsDisk.Sum16(cyl));
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(16), DmsDisk.Crc16(cyl));
            // The header CRC covers bytes 0–17, which include the sum and data CRC, so it is
            // computed last.
            BinaryPrimitives.WriteUInt16BigEndian(br.AsSpan(18), DmsDisk.Crc16(br.AsSpan(0, 18)));
            stream.Write(br);
            stream.Write(cyl);
        }
        return stream.ToArray();
    }

    /// <summary>The disk type from the boot block: DOS\1 to DOS\5 give 2 to 6, anything else 0.</summary>
    private static ushort DiskType(byte[] data) =>
        data.Length >= 4 && data[0] == 'D' && data[1] == 'O' && data[2] == 'S' &&
            data[3] is >= 1 and <= 5
            ? (ushort)(data[3] + 1)
            : (ushort)0;
}
