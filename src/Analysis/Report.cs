/*
 * Turns a DiskAnalysis into a report as plain text, HTML, JSON or CSV. Build lays the analysis out
 * as titled sections of label and value pairs, and every output walks those same sections in the
 * same order. The text and HTML outputs then add a file listing from Files, JSON adds the files
 * and every track mark, and CSV holds only the file listing. Files takes a Commodore volume's
 * entries in directory order, and otherwise the files sorted by path. Nothing is kept between
 * calls, so each output builds its sections and file lines afresh.
 */
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Fat;
using DiskAnalyzer.Infrastructure;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

/// <summary>
/// The analysis laid out as lines of label and value, each of which can be shown on the
/// screen, written out as a text file, put on a web page, or read by a program.
/// </summary>
public static class Report
{
    /// <summary>
    /// How a sum of the disk came out, one line for each.
    /// </summary>
    public static IEnumerable<(string, string)> Hashes(DiskImage d)
    {
        // Two passes, first over the sums of the whole file and then over those of the data alone,
        // so eight lines come out, e.g. "CRC32 file" through "SHA-256 data".
        foreach (var (what, sums) in new[] { ("file", d.FileSums), ("data", d.DataSums) })
        {
            // X8 gives eight upper-case hex digits padded with zeros, so a CRC of 0x1A2B shows as
            // 00001A2B.
            yield return ($"CRC32 {what}", sums.Crc32.ToString("X8"));
            // Convert.ToHexString writes two upper-case hex digits per byte with no separators.
            yield return ($"MD5 {what}", Convert.ToHexString(sums.Md5));
            yield return ($"SHA-1 {what}", Convert.ToHexString(sums.Sha1));
            yield return ($"SHA-256 {what}", Convert.ToHexString(sums.Sha256));
        }
    }

    /// <summary>
    /// An empty Label marks a line that carries only a value; Text prints such a line indented,
    /// without a colon.
    /// </summary>
    private sealed record Section(string Title, List<(string Label, string Value)> Lines);

    /// <summary>
    /// Sections come out as Disk, Known dumps, Contents, Viruses, Tracks and Problems, each added
    /// once, which Json relies on when it keys them by title. Tracks and Problems get a placeholder
    /// line when empty; Viruses may stay empty.
    /// </summary>
    private static List<Section> Build(DiskAnalysis a)
    {
        // A missing date reads "not set" rather than an empty value.
        string Date(DateTime? w) => w?.ToString("yyyy-MM-dd HH:mm:ss") ?? "not set";

        var disk = a.Disk;
        var v = a.Volume;
        DiskGeometry g = disk.Geometry;
        // A non-Commodore disk gets one geometry line. A Commodore disk gets machine, geometry, a
        // Disk ID that falls back to a dash when no fact has that key, any Sides and Auto-boot
        // facts, and sector errors. For known dumps a lookup problem replaces any result; no match
        // names the DAT count, plural unless it is exactly one, and each match shows status and
        // DAT version only when set.
        var sections = new List<Section>
        {
            new("Disk",
            [
                ("File", disk.Path),
                ("Format", $"{disk.Format}, {disk.FileSize:N0} bytes"),
                .. !disk.IsCommodore
                    ? new[] { ("Geometry", $"{g.Cylinders} cylinders, {g.Heads} sides, {g.SectorsPerTrack} sectors a track") }
                    :
                    [
                        ("Machine", CbmDrives.Machine(disk.Commodore)),
                        ("Geometry", Cbm1541.GeometryText(g, disk.Commodore)),
                        ("Disk ID", disk.Facts.FirstOrDefault(f => f.Key == "Disk ID").Value ?? "–"),
                        .. disk.Facts.Where(f => f.Key is "Sides" or "Auto-boot").Select(f => (f.Key, f.Value)),
                        ("Sector errors", Cbm1541.ErrorsText(disk.Sectors)),
                    ],
                ("Reads", disk.HasReadResults ? $"{disk.ReadsPerTrack} per track" : "–"),
                .. Hashes(disk),
                ("Analysed", $"{a.AnalysedAt:yyyy-MM-dd HH:mm:ss} by SOLVONIA Disk Analyzer {AppVersion.Current}"),
            ]),

            new("Known dumps",
            [..a.KnownDumpsProblem is { } problem ? [("", problem)] : a.KnownDumps is { } found
                ? found.Matches.Count == 0
                    ? [("", $"No match in {found.DatCount:N0} DAT file{(found.DatCount == 1 ? "" : "s")}")]
                    : found.Matches.Select(d => (d.Of, $"{d.Game} · {d.Rom}{(d.Status == null ? "" : " (" + d.Status + ")")} · {d.Dat.Name}{(d.Dat.Version.Length > 0 ? " (" + d.Dat.Version + ")" : "")}"))
                : [("", "No DAT files loaded")]]),
        };

        // Wraps the Contents lines in a new section at the end of the list.
        void AddSection(string title, params (string, string)[] lines) => sections.Add(new(title, lines.ToList()));

        // Exactly one Contents branch runs, and the order matters: a FAT or CBM volume that fails
        // the readable tests falls to the third branch, and the Amiga file system is only looked
        // at when the volume is neither.
        if (v is FatVolume fat && fat.HasFileSystem)
        {
            // The FAT copies line reads e.g. "2, the same" or "2, differ in 3 entries".
            AddSection("Contents",
                ("Volume", fat.Name.Length > 0 ? fat.Name : "none"),
                ("Filesystem", fat.FileSystemName),
                ("Made for", fat.MadeFor),
                ("OEM name", fat.Boot.OemName),
                ("Serial", fat.SerialText ?? "none"),
                ("Label written", Date(fat.LabelDate)),
                ("Newest file", Date(fat.NewestEntry)),
                ("Files", $"{fat.FileCount:N0} in {fat.DirectoryCount:N0} directories"),
                ("Sectors", $"{fat.UsedBlocks:N0} used, {fat.FreeBlocks:N0} free"),
                ("Clusters", $"{fat.Clusters:N0} of {fat.ClusterBytes:N0} bytes, {fat.FreeClusters:N0} free, {fat.BadClusters:N0} bad"),
                ("Root directory", $"{fat.Boot.RootEntries} entries"),
                ("FAT copies", fat.FatDifferences.Count > 0 ? $"{fat.Fats.Count}, differ in {fat.FatDifferences.Count} entries" : $"{fat.Fats.Count}, the same"),
                ("Deleted files", $"{fat.DeletedFiles.Count}"));
        }
        else if (v is CbmVolume cbm && cbm.HeaderReadable)
        {
            // A 1581 keeps its ID in the header, other drives in the BAM, so the label follows the
            // drive. Extended free blocks are added only when above zero, e.g. "664, 85 on tracks
            // 36–40".
            AddSection("Contents",
                ("Disk name", cbm.Name),
                ("Filesystem", cbm.FileSystemName),
                (cbm.Drive == CommodoreDrive.C1581 ? "ID in the header" : "ID in the BAM", cbm.IdText),
                ("DOS type", $"{cbm.DosType}, version {cbm.DosVersion:X2}"),
                ("Files", $"{cbm.FileCount:N0}"),
                ("Blocks free", $"{cbm.BlocksFree}" + (cbm.ExtendedBlocksFree > 0 ? $", {cbm.ExtendedBlocksFree} on tracks 36–40" : "")),
                ("Deleted files", $"{cbm.DeletedFiles.Count}"));
        }
        else if (v is FatVolume or CbmVolume)
        {
            // A FAT or CBM volume with no readable file system or header shows only its file
            // system name, plus a file count for a CBM volume still marked as having a file
            // system.
            sections.Add(new("Contents", [("Filesystem", v.FileSystemName), .. v is CbmVolume { HasFileSystem: true } ? new[] { ("Files", $"{v.FileCount:N0}") } : []]));
        }
        else if (a.Amiga is { IsDos: true } fs)
        {
            AddSection("Contents",
                ("Volume", fs.Name),
                ("Filesystem", fs.DosTypeName),
                ("Formatted", Date(fs.Created)),
                ("Last changed", Date(fs.Altered)),
                ("Files", $"{fs.FileCount:N0} in {fs.DirectoryCount:N0} directories"),
                ("Blocks", $"{fs.UsedBlocks:N0} used, {fs.FreeBlocks:N0} free"),
                ("Deleted files", $"{fs.DeletedFiles.Count}"));
        }
        else
        {
            AddSection("Contents", ("Filesystem", "not a DOS disk"));
        }

        // Lines for the Viruses section: one per bootblock verdict, its name prefixed with "VIRUS:
        // " when flagged.
        var i = new List<(string, string)>();
        foreach (SourceVerdict v2 in a.Bootblock)
        {
            i.Add(($"Bootblock, {v2.Source}", (v2.IsVirus ? "VIRUS: " : "") + v2.Name));
        }

        if (a.Behaviour is { } b)
        {
            i.Add(("Bootblock behaviour", b.Summary));
            // Hardware findings are left out here because they are listed together under "Hardware
            // used"; the rest are sorted by kind.
            foreach (BootFinding f in b.Findings.Where(f => f.Kind != BootBehaviourKind.UsesHardware).OrderBy(f => f.Kind))
            {
                i.Add(("", BootBehaviour.KindName(f.Kind) + ": " + f.Text));
            }
            // How the boot ended is shown only when NotRun is null.
            if (b.NotRun == null) i.Add(("Boot ends", b.Ended));
            if (b.Hardware.Any()) i.Add(("Hardware used", string.Join(", ", b.Hardware)));
        }

        if (a.Amiga != null)
        {
            // These two lines appear only for an Amiga file system; changed sectors show as key
            // with the value in brackets.
            i.Add(("Infected files", a.InfectedFiles == 0 ? "none" : string.Join(", ", a.Files.Values.Where(f => f.IsVirus).Select(f => f.Entry.Path))));
            i.Add(("Sectors changed by a virus", a.SectorViruses.Count == 0 ? "none" : string.Join(", ", a.SectorViruses.Select(kv => $"{kv.Key} ({kv.Value})"))));
        }

        foreach (string msg in a.Unchecked)
        {
            // The label already says "Not checked", so a message "not checked: X" shows as just X.
            i.Add(("Not checked", msg.StartsWith("not checked: ", StringComparison.Ordinal) ? msg["not checked: ".Length..] : msg));
        }

        sections.Add(new("Viruses", i));

        var t = new List<(string, string)>();
        // Marks is indexed by cylinder 0 to 82 and head 0 or 1; only error, block checksum,
        // unstable and virus states are listed. On a Commodore disk the label counts tracks from 1
        // and head 1 is the half track, so Marks[17, 1] reads "Track 18.5"; otherwise it reads
        // "Cylinder 17, upper".
        for (int c2 = 0; c2 < 83; c2++)
        {
            for (int h = 0; h < 2; h++)
            {
                if (a.Marks[c2, h].State is TrackState.Error or TrackState.BlockChecksum or TrackState.Unstable or TrackState.Virus)
                {
                    t.Add((disk.IsCommodore ? $"Track {c2 + 1}{(h == 1 ? ".5" : "")}" : $"Cylinder {c2}, {(h == 1 ? "upper" : "lower")}", $"{a.Marks[c2, h].Symbol} {a.Marks[c2, h].Meaning}"));
                }
            }
        }
        // A placeholder keeps the section from being empty.
        if (t.Count == 0) t.Add(("", "No track shows an error"));
        sections.Add(new("Tracks", t));

        // FAT places are counted in sectors, others in blocks.
        string unit = v is FatVolume ? "Sector" : "Block";

        // Each problem is placed by its block, if it has one: a CBM volume gives track and sector
        // through Ts, others e.g. "Sector 12" or "Block 880"; a problem with no block gets an
        // empty label.
        var problems = v.Problems.Select(p =>
        {
            string place = p.Block is { } block
                ? (v is CbmVolume cbm ? "Track " + cbm.Ts(block) : $"{unit} {block}")
                : "";
            return (place, p.Text);
        }).ToList();
        if (problems.Count == 0) problems.Add(("", "None found"));
        sections.Add(new("Problems", problems));

        return sections;
    }

    /// <summary>Everything in the analysis, as lines of text.</summary>
    public static string Text(DiskAnalysis a)
    {
        // Titles are upper-cased, lines indented by two spaces, and a blank line ends each
        // section.
        var sb = new System.Text.StringBuilder();
        foreach (Section section in Build(a))
        {
            sb.AppendLine(section.Title.ToUpperInvariant());
            foreach (var (label, value) in section.Lines)
            {
                sb.AppendLine(label.Length == 0 ? "  " + value : "  " + label + ": " + value);
            }
            sb.AppendLine();
        }

        sb.AppendLine("FILES");
        foreach (FileLine f in Files(a))
        {
            // Listed is set only on Commodore lines, so those start with the listing's block count
            // left-aligned in five columns, and date and problems are added only when not empty.
            // Other lines give every field in a fixed order, virus verdict included.
            sb.AppendLine(f.Listed is int listed
                ? $"  {listed,-5}{f.Path}  {f.Protection}  {f.Size:N0} bytes{(f.Date.Length > 0 ? "  " + f.Date : "")}{(f.Problems.Length > 0 ? "  " + f.Problems : "")}"
                : $"  {f.Path}  {f.Size:N0} bytes  {f.Date}  {f.Protection}  {f.Virus}{(f.Problems.Length > 0 ? "  " + f.Problems : "")}");
        }
        return sb.ToString();
    }

    /// <summary>Everything in the analysis, on a web page.</summary>
    public static string Html(DiskAnalysis a)
    {
        // Each text from the analysis is HTML-encoded, since names and messages may hold
        // characters such as < or &.
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);

        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(E(a.Disk.Name)).Append("</title>")
          .Append("<style>body{font-family:Segoe UI,sans-serif;margin:2em;color:#222}h1{font-size:1.4em}h2{font-size:1.1em;margin-top:1.6em}")
          .Append("table{border-collapse:collapse}td,th{padding:3px 10px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}")
          .Append("td:first-child{color:#666;white-space:nowrap}.mono{font-family:Consolas,monospace}</style></head><body>")
          .Append("<h1>").Append(E(a.Disk.Name)).Append("</h1>");

        foreach (Section section in Build(a))
        {
            sb.Append("<h2>").Append(E(section.Title)).Append("</h2><table>");
            foreach (var (label, value) in section.Lines)
            {
                sb.Append("<tr><td>").Append(E(label)).Append("</td><td>").Append(E(value)).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        // The column headings follow the volume type; only the Commodore table uses Listed, which
        // Files sets only for that type.
        bool cbm = a.Volume is CbmVolume;
        sb.Append(cbm
            ? "<h2>Files</h2><table><tr><th>Blocks</th><th>Name</th><th>Type</th><th>Size</th><th>Date</th><th>Problems</th></tr>"
            : "<h2>Files</h2><table><tr><th>Path</th><th>Size</th><th>Date</th><th>Protection</th><th>Virus</th><th>Problems</th></tr>");
        foreach (FileLine f in Files(a))
        {
            // A Commodore row puts the protection text under Type.
            if (cbm)
                sb.Append("<tr><td>").Append(f.Listed).Append("</td><td class=\"mono\">").Append(E(f.Path)).Append("</td><td class=\"mono\">").Append(E(f.Protection)).Append("</td><td>")
                    .Append(f.Size.ToString("N0")).Append("</td><td>").Append(E(f.Date)).Append("</td><td>").Append(E(f.Problems)).Append("</td></tr>");
            else
                sb.Append("<tr><td class=\"mono\">").Append(E(f.Path)).Append("</td><td>").Append(f.Size.ToString("N0")).Append("</td><td>").Append(E(f.Date)).Append("</td><td class=\"mono\">")
                    .Append(E(f.Protection)).Append("</td><td>").Append(E(f.Virus)).Append("</td><td>").Append(E(f.Problems)).Append("</td></tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>Everything in the analysis, as JSON.</summary>
    public static string Json(DiskAnalysis a)
    {
        // Sections become a dictionary keyed by title. Unlike the Tracks section, tracks here
        // lists all 166 marks with cylinder from 0, for Commodore disks too, and the mark symbol
        // as a string.
        var result = new
        {
            sections = Build(a).ToDictionary(s => s.Title, s => s.Lines.Select(l => new { label = l.Label, value = l.Value }).ToList()),
            files = Files(a).Select(f => new { f.Path, f.Size, f.Date, f.Protection, f.Virus, f.Problems, f.Blocks, f.Listed }).ToList(),
            tracks = Enumerable.Range(0, 83).SelectMany(c => new[] { 0, 1 }.Select(h => new { cylinder = c, head = h == 1 ? "upper" : "lower", mark = a.Marks[c, h].Symbol.ToString(), meaning = a.Marks[c, h].Meaning })).ToList(),
        };

        // The file fields keep the names of the anonymous type, e.g. Path and Size, since no
        // naming policy is set.
        return System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Everything in the analysis, as CSV.</summary>
    public static string Csv(DiskAnalysis a)
    {
        // A field is quoted only when it holds a comma, a quote, a line feed or a carriage return,
        // and inner quotes are doubled.
        static string Q(string s) => !s.Contains(',') && !s.Contains('"') && !s.Contains('\n') && !s.Contains('\r') ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

        // The header row matches the row layout below; every row ends with CR LF, and sizes and
        // listed counts are written unquoted.
        bool cbm = a.Volume is CbmVolume;
        var sb = new System.Text.StringBuilder(cbm
            ? "Listed,Name,Type,Size,Date,Problems,Sectors\r\n"
            : "Path,Size,Date,Protection,Virus,Problems,Blocks\r\n");
        foreach (FileLine f in Files(a))
        {
            // A Commodore row puts the protection text under Type and the track and sector list
            // last.
            if (cbm)
                sb.Append(f.Listed).Append(',').Append(Q(f.Path)).Append(',').Append(Q(f.Protection)).Append(',').Append(f.Size).Append(',').Append(Q(f.Date)).Append(',').Append(Q(f.Problems)).Append(',').Append(Q(f.Blocks)).Append("\r\n");
            else
                sb.Append(Q(f.Path)).Append(',').Append(f.Size).Append(',').Append(Q(f.Date)).Append(',').Append(Q(f.Protection)).Append(',').Append(Q(f.Virus)).Append(',').Append(Q(f.Problems)).Append(',').Append(Q(f.Blocks)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>A record of one file, as a line of text, a row of a CSV, or a row of a table.</summary>
    private sealed record FileLine(string Path, long Size, string Date, string Protection, string Virus, string Problems, string Blocks, int? Listed = null);

    /// <summary>Every file on the disk.</summary>
    private static IEnumerable<FileLine> Files(DiskAnalysis a)
    {
        DiskVolume v = a.Volume;

        if (v is CbmVolume cbm)
        {
            // The listing's order and its block numbers are the directory's own.
            return cbm.AllEntries.Select(e =>
            {
                // The name is shown inside double quotes.
                string placeFile = $"\"{e.Name}\"";
                // Dates go to the minute, the virus column always reads "not checked", and the
                // block list joins header, extension and data blocks, each as track and sector
                // through Ts.
                return new FileLine(placeFile, e.Size, e.Date?.ToString("yyyy-MM-dd HH:mm") ?? "", e.ProtectionText, "not checked", string.Join("; ", e.Problems),
                    string.Join(" ", new[] { e.HeaderBlock }.Concat(e.ExtensionBlocks).Concat(e.DataBlocks).Select(t => cbm.Ts(t))), cbm.FileOf(e).DirectoryBlocks);
            });
        }

        // Only files are listed, directories dropped, sorted by path with an ordinal comparison
        // that ignores case.
        return a.Volume.AllEntries.Where(e => e.Type == EntryType.File).OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).Select(e =>
        {
            string text;
            // With no verdict or no sources the file reads "not checked"; a virus lists each
            // flagging source as "source: shown", joined by "; "; otherwise "clean".
            if (!a.Files.TryGetValue(e, out FileVerdict? got) || got.Sources.Count == 0) text = "not checked";
            else if (got.IsVirus) text = string.Join("; ", got.Sources.Where(s => s.IsVirus).Select(s => s.Source + ": " + s.Shown));
            else text = "clean";
            // Block numbers here stay plain numbers, joined by spaces.
            return new FileLine(e.Path, e.Size, e.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "", e.ProtectionText, text, string.Join("; ", e.Problems), string.Join(" ", new[] { e.HeaderBlock }.Concat(e.ExtensionBlocks).Concat(e.DataBlocks)));
        });
    }
}
