using System.IO.Compression;
using DiskAnalyzer.Amiga.Hunks;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Viruses.Xvs;
using Hst.Compression.Lha;

namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// A virus source found in what the user gave and copied into a staging folder, checked, and not
/// yet installed.
/// </summary>
public sealed class StagedSource
{
    internal StagedSource(VirusSourceKind kind, string staged, string status, string? refused = null,
                          SignatureStatus? signature = null)
    {
        Kind = kind;
        Staged = staged;
        Status = status;
        Refused = refused;
        Signature = signature;
    }

    public VirusSourceKind Kind { get; }

    /// <summary>Why it will not be installed; null when it can be.</summary>
    public string? Refused { get; }

    /// <summary>How xvs.library's signature came out; null when there is nothing to check.</summary>
    public SignatureStatus? Signature { get; }

    /// <summary>What it holds, in a line.</summary>
    public string Status { get; }

    /// <summary>The staged xvs.library file or ADF-Workshop folder.</summary>
    internal string Staged { get; }
}

/// <summary>
/// Adding xvs.library and the ADF-Workshop databases: given as the file, a folder, a .zip or an
/// .lha/.lzh archive, staged under <see cref="AppPaths.PluginDirectory"/> and then installed to
/// <see cref="AppPaths.XvsLibraryFile"/> and <see cref="AppPaths.AdfWorkshopFolder"/>.
/// </summary>
public static class VirusSources
{
    private static readonly string[] Archives = [".lha", ".lzh", ".zip"];

    /// <summary>Whether the path looks worth reading: a folder, xvs.library or an archive.</summary>
    public static bool CanTry(string path) =>
        Directory.Exists(path) ||
        File.Exists(path) && (Path.GetFileName(path).Equals("xvs.library", StringComparison.OrdinalIgnoreCase) ||
                              Archives.Contains(Path.GetExtension(path).ToLowerInvariant()));

    /// <summary>
    /// Finds xvs.library and an ADF-Workshop folder (one holding database_ABB or database_EXE) in
    /// <paramref name="path"/> and stages each in <paramref name="stagingFolder"/>. A file that is
    /// neither a folder nor an archive is taken as xvs.library.
    /// </summary>
    public static List<StagedSource> Prepare(string path, string stagingFolder, CancellationToken cancel)
    {
        Directory.CreateDirectory(stagingFolder);
        var found = new List<StagedSource>();
        string extension = Path.GetExtension(path).ToLowerInvariant();

        if (File.Exists(path) && !Archives.Contains(extension))
        {
            found.Add(StageXvs(path, stagingFolder));
            return found;
        }

        string root = path;
        bool unpacked = !Directory.Exists(path);
        if (unpacked)
        {
            root = Path.Combine(stagingFolder, "unpacked");
            // Made before unpacking, so an archive that holds no file is found empty, not missing.
            Directory.CreateDirectory(root);
            if (extension == ".zip") UnZip(path, root, cancel);
            else UnLha(path, root, cancel);
        }
        cancel.ThrowIfCancellationRequested();

        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        // The shallowest copy of each, so Libs/xvs.library wins over one deeper down.
        string? xvs = Directory.EnumerateFiles(root, "xvs.library", options).MinBy(Depth);
        if (xvs != null) found.Add(StageXvs(xvs, stagingFolder));

        string? workshop = (IsWorkshop(root) ? [root] : Directory.EnumerateDirectories(root, "*", options).Where(IsWorkshop))
            .MinBy(Depth);
        if (workshop != null)
        {
            cancel.ThrowIfCancellationRequested();
            string staged = Path.Combine(stagingFolder, "ADF-Workshop");
            if (unpacked) Directory.Move(workshop, staged);
            else CopyFolder(workshop, staged, cancel);
            found.Add(StageWorkshop(staged));
        }
        return found;
    }

    /// <summary>Puts a staged source in place of the one installed before.</summary>
    public static void Install(StagedSource source)
    {
        Directory.CreateDirectory(AppPaths.PluginDirectory);
        if (source.Kind == VirusSourceKind.Xvs)
        {
            File.Copy(source.Staged, AppPaths.XvsLibraryFile, true);
            // The old signature file goes with the old library.
            foreach (string e in XvsSignature.Extensions)
            {
                if (File.Exists(source.Staged + e)) File.Copy(source.Staged + e, AppPaths.XvsLibraryFile + e, true);
                else File.Delete(AppPaths.XvsLibraryFile + e);
            }
            return;
        }

        // The old folder is moved aside into the staging folder, which is removed afterwards.
        string old = source.Staged + ".old";
        if (Directory.Exists(AppPaths.AdfWorkshopFolder)) Directory.Move(AppPaths.AdfWorkshopFolder, old);
        Directory.Move(source.Staged, AppPaths.AdfWorkshopFolder);
    }

    private static StagedSource StageXvs(string file, string stagingFolder)
    {
        string folder = Path.Combine(stagingFolder, "xvs");
        Directory.CreateDirectory(folder);
        string staged = Path.Combine(folder, "xvs.library");
        File.Copy(file, staged, true);
        foreach (string e in XvsSignature.Extensions)
            if (File.Exists(file + e)) File.Copy(file + e, staged + e, true);

        byte[] head = new byte[4];
        using (FileStream stream = File.OpenRead(staged)) stream.ReadAtLeast(head, 4, false);
        // An Amiga library is a load file, which starts with HUNK_HEADER.
        if (!HunkFile.IsLoadFile(head))
            return new(VirusSourceKind.Xvs, staged, "not an Amiga library", "It is not an Amiga library (it has no hunk header).");

        SignatureStatus signature = XvsSignature.Verify(staged).Status;
        return new(VirusSourceKind.Xvs, staged,
            $"xvs.library, {new FileInfo(staged).Length:N0} bytes · {VirusChecker.SignatureText(signature)}", null, signature);
    }

    private static StagedSource StageWorkshop(string staged)
    {
        try
        {
            AdfWorkshopDatabase database = AdfWorkshopDatabase.Load(staged);
            if (database.Abr == null && database.Bootblocks.Count == 0 && database.Files.Count == 0)
                return new(VirusSourceKind.AdfWorkshop, staged, "empty", "Its databases hold nothing.");
            return new(VirusSourceKind.AdfWorkshop, staged, VirusChecker.DatabaseText(database));
        }
        catch (Exception e) when (e is FormatException or IOException)
        {
            return new(VirusSourceKind.AdfWorkshop, staged, "unreadable", e.Message);
        }
    }

    private static bool IsWorkshop(string folder) =>
        Directory.EnumerateDirectories(folder, "database_*", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive })
            .Select(Path.GetFileName)
            .Any(n => n!.Equals("database_ABB", StringComparison.OrdinalIgnoreCase) ||
                      n.Equals("database_EXE", StringComparison.OrdinalIgnoreCase));

    private static int Depth(string path) => path.Count(c => c == Path.DirectorySeparatorChar);

    private static void CopyFolder(string from, string to, CancellationToken cancel)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            cancel.ThrowIfCancellationRequested();
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>Where an archive member goes under <paramref name="root"/>; null for a name that leads outside it.</summary>
    private static string? Target(string root, string name)
    {
        string full = Path.GetFullPath(Path.Combine(root, name.Replace('\\', '/').TrimStart('/')));
        return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private static void UnZip(string archive, string root, CancellationToken cancel)
    {
        using ZipArchive zip = ZipFile.OpenRead(archive);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/') || Target(root, entry.FullName) is not { } target) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    private static void UnLha(string archive, string root, CancellationToken cancel)
    {
        using FileStream stream = File.OpenRead(archive);
        using var lha = new LhaArchive(stream, LhaOptions.AmigaLhaOptions);
        foreach (LzHeader entry in lha.Entries().GetAwaiter().GetResult())
        {
            cancel.ThrowIfCancellationRequested();
            if (entry.Method == "-lhd-" || Target(root, entry.Name) is not { } target) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using FileStream output = File.Create(target);
            lha.Extract(entry, output);
        }
    }
}
