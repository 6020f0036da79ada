namespace DiskAnalyzer.Disks;

using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Cbm;
using Flux;
using Viruses;

public static class DiskReaders
{
    public static readonly string[] Extensions =
        [".adf", ".adz", ".dms", ".scp", ".ipf", ".raw", ".ima", ".st",
         ".d64", ".d71", ".d81", ".g64", ".nib", ".nbz"];

    // Marks a path whose side 1 is read as an image in its own right.
    public const string SideB = "::side B";

    public static bool IsSideB(string path) =>
        path.EndsWith(SideB, StringComparison.OrdinalIgnoreCase);

    public static string SideOf(string path) =>
        IsSideB(path) ? path[..^SideB.Length] : path;

    /// <summary>
    /// Supported KryoFlux .raw track files are left out so that they are opened through their
    /// folder instead. A .img that does not exist on disk is accepted, as a zip entry name does,
    /// because there is nothing to test for a floppy image.
    /// </summary>
    public static bool IsSupported(string path) =>
        (Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
            !KryoFluxDisk.IsTrackFile(path)) ||
        IsImg(path) && (!File.Exists(path) || SectorImage.IsFloppyImg(path));

    // A .img that is not a floppy image is offered as a hard disk.
    public static bool IsHardDiskFile(string path) =>
        HardDisk.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
        (!IsImg(path) || !SectorImage.IsFloppyImg(path));

    private static bool IsImg(string path) =>
        Path.GetExtension(path).Equals(".img", StringComparison.OrdinalIgnoreCase);

    // The partitions of a hard disk, as archive entries: the same leaf listing
    // an archive is given, so nothing above this mistakes one for the other.
    // A disk with no RDB is listed by itself.
    public static IReadOnlyList<string> PartitionEntries(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // A gzipped .hdz is unpacked as far as its head, as Open unpacks it whole.
            using Stream head = Path.GetExtension(path).Equals(".hdz", StringComparison.OrdinalIgnoreCase)
                ? new GZipStream(stream, CompressionMode.Decompress) : stream;
            // Only the head of the file is read, up to 256 KiB or the whole file if smaller, so no
            // checksums are passed.
            var buffer = new byte[256 * 1024];
            Array.Resize(ref buffer, head.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false));

            var disk = HardDisk.Read(path, buffer, null);
            if (!disk.HasRdb) return [path];

            var entries = new List<string>();
            // Each entry is path::name, and Open finds the partition again by an exact,
            // case-sensitive match on the name.
            entries.AddRange(disk.Partitions.Select(p => path + ArchiveSeparator + p.Name));
            return entries;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            // An empty list makes FirstImage fall back to the path itself.
            return [];  // offered as one disk, and the reader says why it cannot be opened
        }
    }

    public static bool IsArchive(string path) =>
        Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    // Written as path::entry. The double colon cannot turn up in a file name in Windows.
    public const string ArchiveSeparator = "::";

    // A zip holds one disk per entry. Empty entries and those of no supported
    // kind are skipped.
    public static IReadOnlyList<string> ArchiveEntries(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            List<string> entries = [];
            // Zero-length entries, such as folders, are skipped.
            entries.AddRange(from entry in archive.Entries
                             where entry.Length > 0 && IsSupported(entry.FullName)
                             select zipPath + ArchiveSeparator + entry.FullName);

            return entries;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // The folder a KryoFlux dump is in, whether it is given as the folder or as
    // one of its .raw streams.
    public static string? KryoFluxFolder(string path)
    {
        if (Directory.Exists(path))
            return KryoFluxDisk.IsDumpFolder(path) ? path : null;

        return KryoFluxDisk.IsTrackFile(path) ? Path.GetDirectoryName(path) : null;
    }

    // The side a launch or a drop names, before it is read: its first disk.
    public static string FirstImage(string path)
    {
        // A folder or a KryoFlux .raw stream is taken as a dump before any other kind is tried.
        if (KryoFluxFolder(path) is { } folder) return folder;
        if (IsArchive(path) && File.Exists(path))
            return ArchiveEntries(path).FirstOrDefault() ?? path;
        if (IsHardDiskFile(path) && File.Exists(path))
            return PartitionEntries(path).FirstOrDefault() ?? path;

        return path;
    }

    public static DiskImage Open(string path, IProgress<(string stage, double fraction)>? progress = null,
        CancellationToken cancel = default)
    {
        // KryoFlux dumps are folders of streams.
        if (KryoFluxFolder(path) is { } folder)
            return KryoFluxDisk.Read(folder, progress, cancel);

        // The same dump as it stands against a disk read on side 0.
        if (IsSideB(path))
        {
            // With the suffix removed, any remaining "::" marks an archive member.
            var side0 = SideOf(path);
            if (KryoFluxFolder(side0) is { } folder0)
                return KryoFluxDisk.ReadSideB(folder0, progress, cancel);
            if (!Path.GetExtension(side0).Equals(".scp", StringComparison.OrdinalIgnoreCase))
                throw new DiskFormatException(Path.GetFileName(side0) +
                    " is neither a KryoFlux dump nor an SCP: only their side 1 is read as side B");

            // An SCP in an archive carries the archive's facts, as any member does.
            var split0 = side0.IndexOf(ArchiveSeparator, StringComparison.Ordinal);
            List<KeyValuePair<string, string>> arc = [];
            byte[] bytes0;
            // A separator at index 0 is not taken as a split, so a path never has an empty zip
            // name.
            if (split0 > 0)
            {
                var entryName = side0[(split0 + ArchiveSeparator.Length)..];
                bytes0 = ArchiveBytes(side0[..split0], entryName, out var recorded);
                var actual = Crc32.Compute(bytes0);
                arc.Add(new("Archive", Path.GetFileName(side0[..split0]) + " › " + entryName));
                // X8 gives eight upper-case hex digits, so 0x1A2B3C4D shows as 1A2B3C4D.
                arc.Add(new("Archive CRC32", actual == recorded
                    ? $"right ({actual:X8})"
                    : $"wrong: the archive says {recorded:X8}, the image is {actual:X8}"));
            }
            else
            {
                bytes0 = ReadSource(side0);
            }
            return ScpDisk.ReadSideB(side0, bytes0, Checksums.Of(bytes0), arc, progress, cancel);
        }

        // A hard disk's path::partition is tested before the generic zip split, since both use the
        // same separator.
        if (path.IndexOf(ArchiveSeparator, StringComparison.Ordinal) is > 0 and var split &&
            IsHardDiskFile(path[..split]))
        {
            var disk = ReadHardDisk(path[..split]);
            var name = path[(split + ArchiveSeparator.Length)..];
            var chosen = disk.Partitions.FirstOrDefault(p => p.Name == name)
                ?? throw new DiskFormatException(Path.GetFileName(path[..split]) + " has no partition " + name);

            return disk.Open(chosen);
        }
        if (path.IndexOf(ArchiveSeparator, StringComparison.Ordinal) is > 0 and var splitAt)
            return FromArchive(path, path[..splitAt], path[(splitAt + ArchiveSeparator.Length)..], progress, cancel);

        if (IsHardDiskFile(path))
        {
            var disk = ReadHardDisk(path);
            return disk.Open(disk.Partitions[0]);
        }

        byte[] data;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            TooLarge(path, stream.Length);
            data = new byte[stream.Length];
            stream.ReadExactly(data);
        }

        return FromBytes(path, path, data, Checksums.Of(data), [], progress, cancel);
    }

    // A hard disk file read whole, for its checksum; a .hdz is gunzipped first.
    private static HardDisk ReadHardDisk(string path)
    {
        byte[] data;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            TooLarge(path, stream.Length);
            data = new byte[stream.Length];
            stream.ReadExactly(data);
        }

        if (Path.GetExtension(path).Equals(".hdz", StringComparison.OrdinalIgnoreCase))
            data = Gunzip(data);

        return HardDisk.Read(path, data, Checksums.Of(data));
    }

    private static DiskImage FromBytes(string path, string name, byte[] file, Checksums sha,
        List<KeyValuePair<string, string>> facts,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        var image = ForBytes(path, name, file, sha, facts, progress, cancel);
        // With no facts the image is returned as it is. Otherwise it is rebuilt with the given
        // facts ahead of its own. Every init property has to be copied across by hand.
        if (facts.Count == 0) return image;

        return new DiskImage(image.Path, image.Format, image.Geometry, image.Sectors,
                             image.FileSize, image.FileSums, image.HasReadResults, image.ReadsPerTrack,
                             image.Notes, image.Tracks, facts.Concat(image.Facts).ToArray())
                         { Commodore = image.Commodore, IsHardDisk = image.IsHardDisk, Reserved = image.Reserved,
                           DiskId = image.DiskId, DiskIdInBam = image.DiskIdInBam, FlipSideStart = image.FlipSideStart };
    }

    private static DiskImage ForBytes(string path, string name, byte[] file, Checksums sha,
        List<KeyValuePair<string, string>> facts,
        IProgress<(string stage, double fraction)>? progress, CancellationToken cancel) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".adf" => ExtendedAdf.LooksLikeExtended(MaybeGunzip(name, file)) ?
                          ExtendedAdf.Read(path, MaybeGunzip(name, file), file.Length, sha) :
                          Adf.Read(path, "ADF", file, file.Length, sha),
            ".adz" => ExtendedAdf.LooksLikeExtended(MaybeGunzip(name, file)) ?
                          ExtendedAdf.Read(path, Gunzip(file), file.Length, sha) :
                          Adf.Read(path, "ADZ", Gunzip(file), file.Length, sha),
            ".dms" => DmsDisk.Read(path, file, sha),
            ".scp" => ScpDisk.Read(path, file, sha, progress, cancel),
            ".ipf" => IpfDisk.Read(path, file, sha, progress, cancel),
            ".raw" => CtRawDisk.LooksLikeCtRaw(file) ? CtRawDisk.Read(path, file, sha, progress, cancel) :
                      throw new DiskFormatException("this .raw file is neither CT Raw nor a KryoFlux track"),
            ".img" or ".ima" or ".st" => SectorImage.Read(path, name, file, file.Length, sha),
            ".d64" => D64.Read(path, file, sha),
            ".d71" => D71.Read(path, file, sha),
            ".d81" => D81.Read(path, file, sha),
            ".g64" => G64.Read(path, file, sha, progress, cancel),
            ".nib" => Nib.Read(path, file, sha, progress, cancel),
            ".nbz" => Nib.ReadPacked(path, file, sha, progress, cancel),
            var other => throw new DiskFormatException(Path.GetExtension(name) + " images cannot be read yet")
        };

    /// <summary>
    /// The extension of the name decides this, so an archive entry is judged by the entry's own
    /// name.
    /// </summary>
    private static byte[] MaybeGunzip(string name, byte[] file) => Path.GetExtension(name).Equals(".adz", StringComparison.OrdinalIgnoreCase) ? Gunzip(file) : file;

    private static DiskImage FromArchive(string path, string zipPath, string entryName,
        IProgress<(string stage, double fraction)>? progress, CancellationToken cancel)
    {
        // The archive's own CRC32 is checked against what the member really is:
        // a mismatch says the archive has changed.
        var bytes = ArchiveBytes(zipPath, entryName, out var recorded);
        // The CRC is taken over the unpacked bytes, which is what a zip records for each entry.
        var actual = Crc32.Compute(bytes);
        List<KeyValuePair<string, string>> archive =
        [
            new("Archive", Path.GetFileName(zipPath) + " › " + entryName),
            new("Archive CRC32", actual == recorded
                ? $"right ({actual:X8})"
                : $"wrong: the archive says {recorded:X8}, the image is {actual:X8}")
        ];

        return FromBytes(path, entryName, bytes, Checksums.Of(bytes), archive, progress, cancel);
    }

    private static byte[] ArchiveBytes(string zipPath, string entryName, out uint recorded)
    {
        try
        {
            using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var chosen = archive.GetEntry(entryName)
                ?? throw new DiskFormatException(entryName + " is not in " + Path.GetFileName(zipPath));
            // The recorded CRC is taken from the directory before the entry is unpacked.
            recorded = chosen.Crc32;

            using var entry = chosen.Open();
            using var memory = new MemoryStream();
            entry.CopyTo(memory);
            return memory.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw new DiskFormatException("the archive could not be read: " + ex.Message);
        }
    }

    // An image's own bytes, wherever it is: a member of a zip by pulling it out,
    // and anything else off disk.
    internal static byte[] ReadSource(string path)
    {
        if (path.IndexOf(ArchiveSeparator, StringComparison.Ordinal) is > 0 and var split)
            return ArchiveBytes(path[..split], path[(split + ArchiveSeparator.Length)..], out _);

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        TooLarge(path, stream.Length);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);

        return bytes;
    }

    // A file is read whole into one array, which cannot pass 2 GiB: a larger one is refused
    // as a format error rather than left to fail the allocation.
    private static void TooLarge(string path, long length)
    {
        if (length > Array.MaxLength)
            throw new DiskFormatException($"{Path.GetFileName(path)} is {length:N0} bytes; an image over 2 GiB cannot be read whole");
    }

    // A disk given by its own bytes rather than read off a file; its name
    // stands for the path.
    internal static DiskImage OpenBytes(string name, byte[] file,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default) =>
        FromBytes(name, name, file, Checksums.Of(file), [], progress, cancel);

    private static byte[] Gunzip(byte[] file)
    {
        try
        {
            using var stream = new GZipStream(new MemoryStream(file), CompressionMode.Decompress);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (InvalidDataException ex)
        {
            // Bad gzip data is reported as a format error rather than an I/O failure.
            throw new DiskFormatException("not a gzip file: " + ex.Message);
        }
    }
}
