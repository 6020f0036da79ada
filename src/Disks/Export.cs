using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DiskAnalyzer.Disks;

/// <summary>What an export did, and how it checked out.</summary>
public sealed record ExportResult(
    IReadOnlyList<ExportFile> Files, bool Verified, IReadOnlyList<string> Lines)
{
    /// <summary>A single-file save's image: the bytes of the one file it wrote.</summary>
    public byte[] File => Files[0].Bytes;
}

/// <summary>Writes a <see cref="DiskImage"/> back out as another format:
/// the sector formats ADF, Extended ADF, IMG, IMA and ST, the packed ADZ and DMS,
/// IPF, the flux streams SCP and KryoFlux, and the Commodore formats.</summary>
public static class DiskExport
{
    /// <summary>The formats an opened image can be exported as. A Commodore disk
    /// exports as its own drive's formats; a hard disk exports nowhere; a KryoFlux
    /// stream can also become SCP, and SCP a KryoFlux stream.</summary>
    public static IReadOnlyList<ExportFormat> Available(DiskImage disk)
    {
        // A hard disk is ruled out before the Commodore check, so a disk that is both still offers
        // no formats.
        if (disk.IsHardDisk) return Array.Empty<ExportFormat>();
        if (disk.IsCommodore) return Cbm.CbmExport.Available(disk);
        List<ExportFormat> list = new();
        if (Flux.IpfWriter.IsAmiga(disk)) list.AddRange(new[] { ExportFormat.Adf, ExportFormat.Adz, ExportFormat.ExtendedAdf, ExportFormat.Ipf, ExportFormat.Dms });
        else list.AddRange(new[] { ExportFormat.Img, ExportFormat.Ima, ExportFormat.St });
        // The flux conversions are matched on the reader's exact format name, and are added after
        // the sector formats rather than replacing them.
        if (disk.Format == "KryoFlux stream") list.Add(ExportFormat.Scp);
        if (disk.Format == "SCP") list.Add(ExportFormat.KryoFlux);
        return list;
    }

    public static string Name(ExportFormat format) => format switch
    {
        ExportFormat.Adf => "ADF",
        ExportFormat.Adz => "ADZ",
        ExportFormat.ExtendedAdf => "Extended ADF",
        ExportFormat.Ipf => "IPF",
        ExportFormat.Dms => "DMS",
        ExportFormat.Img => "IMG",
        ExportFormat.Ima => "IMA",
        ExportFormat.St => "ST",
        ExportFormat.Scp => "SCP",
        ExportFormat.KryoFlux => "KryoFlux stream",
        ExportFormat.D64 => "D64",
        ExportFormat.G64 => "G64",
        ExportFormat.Nib => "NIB",
        ExportFormat.Nbz => "NBZ",
        _ => format.ToString()
    };

    public static string Extension(ExportFormat format) => format switch
    {
        ExportFormat.Adf or ExportFormat.ExtendedAdf => ".adf",
        ExportFormat.Adz => ".adz",
        ExportFormat.Ipf => ".ipf",
        ExportFormat.Dms => ".dms",
        ExportFormat.Img => ".img",
        ExportFormat.Ima => ".ima",
        ExportFormat.St => ".st",
        ExportFormat.Scp => ".scp",
        ExportFormat.D64 => ".d64",
        ExportFormat.G64 => ".g64",
        ExportFormat.Nib => ".nib",
        ExportFormat.Nbz => ".nbz",
        // A KryoFlux set is a folder, not a file.
        _ => ""
    };

    /// <summary>The dialog's filter. A KryoFlux set is saved as a new folder,
    /// which the wildcard lets the dialog choose under the name asked for.</summary>
    public static string Filter(ExportFormat format) => format == ExportFormat.KryoFlux
        ? "KryoFlux stream, a new folder|*."
        : $"{Name(format)} (*{Extension(format)})|*{Extension(format)}";

    public static ExportResult Export(string sourcePath, ExportFormat format,
                                      IProgress<(string, double)>? progress = null,
                                      CancellationToken cancel = default)
    {
        // The default arm covers ADF, ADZ, IMG, IMA and ST, and any format not named above.
        ExportResult result = format switch
        {
            ExportFormat.Ipf => Flux.IpfWriter.Export(sourcePath, progress, cancel),
            ExportFormat.ExtendedAdf => ExtendedAdfWriter.Export(sourcePath, progress, cancel),
            ExportFormat.Dms => DmsWriter.Export(sourcePath, progress, cancel),
            ExportFormat.Scp or ExportFormat.KryoFlux => Flux.FluxWriter.Export(sourcePath, format, progress, cancel),
            ExportFormat.D64 or ExportFormat.G64 or ExportFormat.Nib or ExportFormat.Nbz =>
                Cbm.CbmExport.Export(sourcePath, format, progress, cancel),
            _ => SectorImageWriter.Export(sourcePath, format, progress, cancel),
        };
        return result;
    }

    /// <summary>Compares an export read back with its source: sectors by block, then
    /// the complete track layouts found on each track. Sectors that did not read
    /// properly on the source are not compared; a differing sector listed in
    /// <paramref name="blank"/> is counted as unchecked and added to
    /// <paramref name="skipped"/> rather than reported as different.</summary>
    internal static bool Compare(DiskImage source, DiskImage written, List<string> lines,
                                 IReadOnlySet<int>? blank = null, ISet<int>? skipped = null)
    {
        int same = 0, notRead = 0, unchecked_ = 0;
        List<int> errors = new();
        for (int b = 0; b < source.Sectors.Count; b++)
        {
            var sector = source.Sectors[b];
            // Sectors the source could not read are neither compared nor counted in the total the
            // report gives.
            if (sector.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable))
            {
                notRead++;
                continue;
            }
            // The written sector counts as the same only if it exists, read cleanly or with
            // errors, and holds identical bytes; a shorter written image fails the test for every
            // block past its end.
            bool together = b < written.Sectors.Count &&
                written.Sectors[b].State is SectorState.Good or SectorState.Unchecked or SectorState.Unstable &&
                written.Sectors[b].Data.AsSpan().SequenceEqual(sector.Data);
            if (together) same++;
            else if (blank != null && blank.Contains(b)) { unchecked_++; skipped?.Add(b); }
            else errors.Add(b);
        }
        // The total excludes sectors not read and sectors left unchecked. For example, 1,760
        // sectors with 10 not read and 2 unchecked report against 1,748.
        lines.Add($"Read back: {same:N0} of {source.Sectors.Count - notRead - unchecked_:N0} sectors the same");
        if (notRead > 0) lines.Add($"{notRead:N0} sectors did not read properly on the source, so were not compared");
        if (errors.Count > 0)
            lines.Add($"NOT the same: {errors.Count:N0} sectors, blocks {Some(errors.Select(b => b.ToString()).ToList(), 16)}");
        List<string> missing = new(), lost = new();
        for (int i = 0; i < source.Tracks.Count; i++)
        {
            var track = source.Tracks[i];
            // A null entry means no track was read there, so there is nothing to compare.
            if (track == null) continue;
            // A written image with fewer tracks is treated as having no layouts on the tracks past
            // its end.
            TrackRead? found = i < written.Tracks.Count ? written.Tracks[i] : null;
            foreach (var format in track.Formats.Where(f => f.Id != "unformatted" && f.Complete))
                if (found == null || !found.Formats.Any(f => f.Id == format.Id && f.Complete))
                    (format.Data.Length != 0 ? missing : lost).Add($"{track.Cylinder}.{track.Head} {format.Name}");
        }
        if (missing.Count > 0) lines.Add("Track layouts no longer found: " + Some(missing));
        if (lost.Count > 0) lines.Add("Layouts that hold no data, no longer found: " + Some(lost));
        // Lost empty layouts and unchecked blank sectors are reported but never make the result
        // false.
        return errors.Count == 0 && missing.Count == 0;
    }

    /// <summary>Compares the first <paramref name="blocks"/> sectors of an export read
    /// back with the source's bytes, whatever state they were read in.</summary>
    internal static bool CompareBytes(DiskImage source, DiskImage written, int blocks,
                                      List<string> lines)
    {
        List<string> different = new();
        // The value of blocks must not exceed the source's sector count, since source sectors are
        // indexed without a bound check; any written sector past its own end counts as different.
        for (int b = 0; b < blocks; b++)
            if (b >= written.Sectors.Count ||
                !written.Sectors[b].Data.AsSpan().SequenceEqual(source.Sectors[b].Data))
                different.Add(b.ToString());
        lines.Add($"Read back: {blocks - different.Count:N0} of {blocks:N0} sectors the same");
        if (different.Count > 0)
            lines.Add($"NOT the same: {different.Count:N0} sectors, blocks {Some(different, 16)}");
        return different.Count == 0;
    }

    /// <summary>Lists what a sector image export does not keep of its source: sectors
    /// written though they did not read properly, sectors written as zeros, how each
    /// sector read, and track layouts other than AmigaDOS.</summary>
    internal static void DescribeSectorImage(DiskImage source, string format, int blocks,
                                             List<string> lines)
    {
        List<string> uncertain = new(), absent = new();
        // The value of blocks must not exceed the source's sector count.
        for (int b = 0; b < blocks; b++)
        {
            SectorState state = source.Sectors[b].State;
            // Absent states are tested first, so a missing sector is listed as zeros and never
            // also as uncertain.
            if (state is SectorState.Missing or SectorState.NotInImage) absent.Add(b.ToString());
            else if (state is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable)) uncertain.Add(b.ToString());
        }
        if (uncertain.Count > 0)
            lines.Add($"Written as read, though they did not read properly: {uncertain.Count:N0} sectors, blocks {Some(uncertain, 16)}");
        if (absent.Count > 0)
            lines.Add($"Written as zeros, not found on the source: {absent.Count:N0} sectors, blocks {Some(absent, 16)}");
        if (source.HasReadResults) lines.Add($"Lost: how each sector read; {format} keeps only the data");
        List<string> without = new();
        foreach (var track in source.Tracks)
            if (track != null) without.AddRange(track.Formats
                .Where(f => f.Id != "unformatted" && f.Complete && !f.OnAmigaDos)
                .Select(f => $"{track.Cylinder}.{track.Head} {f.Name}"));
        if (without.Count > 0) lines.Add("Not held: track layouts " + Some(without));
    }

    internal static string Some(List<string> list, int count = 12)
    {
        // Shows at most count entries and marks any cut-off with an ellipsis. For example, 20
        // blocks at count 16 show the first 16 followed by " …".
        return string.Join(", ", list.Take(count)) + (list.Count > count ? " …" : "");
    }

    /// <summary>Reads the export back for comparison; the exporter's own errors pass up.</summary>
    internal static DiskImage? ReadBack(Func<DiskImage> read, List<string> lines)
    {
        // Only a format error is turned into a report line and a null result; any other exception
        // reaches the caller.
        try { return read(); }
        catch (DiskFormatException e) { lines.Add("Read back: it does not open: " + e.Message); return null; }
    }
}
