using System.IO;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Viruses.Xfd;
using DiskAnalyzer.Viruses.Xvs;
using Serilog;

namespace DiskAnalyzer.Analysis;

/// <summary>
/// The three virus checkers, each opened once on first use and kept,
/// because each costs real work to open.
///
/// xfdmaster.library is the one built into the program. The XVS library
/// and the ADF-Workshop databases are what the user configured, and a
/// missing one is reported as unavailable, not as an error.
/// </summary>
public sealed class VirusChecker
{
    /// <summary>The configured xvs.library file; empty when none is.</summary>
    public string XvsPath { get; }

    /// <summary>The configured ADF-Workshop folder, empty when none is.</summary>
    public string AdfWorkshopFolder { get; }

    /// <summary>The XFD master, or null when its library could not be opened.</summary>
    public XfdMaster? Xfd => xfd.Value.Master;

    /// <summary>
    /// Its identification banner, or why it is unavailable. Kept because a
    /// file that will not be opened is something the user is owed a reason
    /// for, and "the library did not load" could not say which one.
    /// </summary>
    public string XfdStatus => xfd.Value.Status;

    /// <summary>
    /// Static, so every VirusChecker shares one XFD master and it is opened at most once per
    /// process. A failure is kept as its message too, so it is never retried.
    /// </summary>
    private static readonly Lazy<(XfdMaster? Master, string Status)> xfd =
        new(LoadXfd);

    /// <summary>
    /// Only XfdException becomes a status. Any other exception escapes, and Lazy then rethrows it
    /// on every later read of Xfd or XfdStatus.
    /// </summary>
    private static (XfdMaster? Master, string Status) LoadXfd()
    {
        try
        {
            XfdMaster master = XfdMaster.OpenBuiltIn();

            return (master, $"xfdmaster.library {master.Version}.{master.Revision}, built in, {master.Unpackers} unpackers");
        }
        catch (XfdException exception)
        {
            Log.Error("xfdmaster.library did not open: {Reason}", exception.Message);

            return (null, exception.Message);
        }
    }

    /// <summary>
    /// Per instance, unlike xfd. The paths are fixed at construction, so a changed setting needs a
    /// new VirusChecker.
    /// </summary>
    private readonly Lazy<(XvsLibrary? Library, string Status, SignatureCheck? Signature)> xvs;
    private readonly Lazy<(AdfWorkshopDatabase? Database, string Status)> adfWorkshop;

    public VirusChecker(string xvsPath, string adfWorkshopFolder)
    {
        XvsPath = xvsPath;
        AdfWorkshopFolder = adfWorkshopFolder;

        // Nothing is opened here. Each file is read on the first access to one of its properties.
        xvs = new(() => LoadXvs(xvsPath));
        adfWorkshop = new(() => LoadAdfWorkshop(adfWorkshopFolder));
    }

    /// <summary>The XVS library, or null when its file could not be opened.</summary>
    public XvsLibrary? Xvs => xvs.Value.Library;

    /// <summary>
    /// Its identification banner, or why it is unavailable. Unlike xfdmaster
    /// this one is not bundled, so "not added" is an ordinary answer.
    /// </summary>
    public string XvsStatus => xvs.Value.Status;

    /// <summary>
    /// The result of checking the library file's signature. Null when no
    /// file was added.
    /// </summary>
    public SignatureCheck? XvsSignature => xvs.Value.Signature;

    /// <summary>
    /// The ADF-Workshop databases, or null when the folder holds none of
    /// them or could not be read.
    /// </summary>
    public AdfWorkshopDatabase? AdfWorkshop => adfWorkshop.Value.Database;

    /// <summary>What the ADF-Workshop folder holds, or why it does not.</summary>
    public string AdfWorkshopStatus => adfWorkshop.Value.Status;

    /// <summary>
    /// The databases read from the configured folder. A folder without any
    /// of them is reported as such rather than as an empty database.
    /// </summary>
    private static (AdfWorkshopDatabase?, string Status) LoadAdfWorkshop(string folder)
    {
        // A blank path and a folder that does not exist both read as not configured, not as an
        // error.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return (null, "Not added");

        try
        {
            AdfWorkshopDatabase database = AdfWorkshopDatabase.Load(folder);

            if (database.Abr == null && database.Bootblocks.Count == 0 &&
                database.Files.Count == 0)
                return (null, "No database_ABB or database_EXE folder in it");

            return (database, DatabaseText(database));
        }
        catch (Exception exception) when (exception is FormatException or IOException)
        {
            Log.Warning("ADF-Workshop databases did not load: {Reason}", exception.Message);

            return (null, exception.Message);
        }
    }

    /// <summary>What the ADF-Workshop databases hold, in a line, as its status and Settings give it.</summary>
    internal static string DatabaseText(AdfWorkshopDatabase database) =>
        // Abr can be null while the other two hold entries, and it then counts as zero.
        $"{database.Abr?.Entries.Count ?? 0:N0} ABR bootblocks · " +
        $"{database.Bootblocks.Count:N0} ADF-Workshop bootblocks · " +
        $"{database.Files.Count:N0} programs";

    /// <summary>
    /// The signature is checked even when the library does not come out:
    /// a file that will not be loaded is exactly the one the user wants to
    /// know is (not) signed.
    /// </summary>
    private static (XvsLibrary? Library, string Status, SignatureCheck? Signature)
        LoadXvs(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (null, "Not added", (SignatureCheck?)null);

        // Verified before the try, so the result survives an Open failure and is returned with it.
        SignatureCheck signature = DiskAnalyzer.Viruses.Xvs.XvsSignature.Verify(path);

        try
        {
            XvsLibrary library = XvsLibrary.Open(path);

            string check = SignatureText(signature.Status);

            string selfTest = library.SelfTestPassed ? "self-test passed" : "self-test FAILED";

            return (library, $"{library.IdString} · {selfTest} · {check}", signature);
        }
        catch (Exception exception) when (exception is XvsException or IOException or UnauthorizedAccessException)
        {
            // Logged, because it is the one thing an issue report has to go on.
            Log.Warning("xvs.library did not open: {Reason}", exception.Message);

            return (null, exception.Message, signature);
        }
    }

    /// <summary>How xvs.library's signature came out, in words, as its status and Settings give it.</summary>
    internal static string SignatureText(SignatureStatus status) => status switch
    {
        // Any status not listed falls to the last arm.
        SignatureStatus.Valid => "signed by the author",
        SignatureStatus.Invalid => "signature does NOT match",
        SignatureStatus.NoSignature => "no signature file beside it",
        SignatureStatus.UnknownKey => "signed with an unknown key",
        _ => "signature unreadable"
    };
}
