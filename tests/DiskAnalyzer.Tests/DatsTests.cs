/*
 * Tests the DAT library: adding XML DAT files from a folder, a single file or a zip into a library
 * folder, replacement by header name, removal, matching a disk's sums, and reporting broken DATs
 * or a broken index as the library's Problem. Dat writes two games. The first rom carries the size
 * and all three sums of the given data; the second has only that size and a zero CRC. Each test
 * works in its own temporary root.
 */
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.KnownDumps;

namespace DiskAnalyzer.Tests;

public sealed class DatsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("dats").FullName;
    /// <summary>
    /// No test creates this folder; DatLibrary.Add is given the path and the tests then find it
    /// filled.
    /// </summary>
    string Library => Path.Combine(root, "library");

    public void Dispose() => Directory.Delete(root, true);

    string Write(string name, string text)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The status text is inserted as it stands inside the rom element, so callers pass it with a
    /// leading space.
    /// </summary>
    static string Dat(string name, Checksums s, string status = "") =>
        $"""
        <?xml version="1.0"?>
        <!DOCTYPE datafile PUBLIC "-//Logiqx//DTD ROM Management Datafile//EN" "http://www.logiqx.com/Dats/datafile.dtd">
        <datafile>
          <header><name>{name}</name><description>Games</description><version>2024-01-01</version></header>
          <game name="Game (1990)"><rom name="Game (1990).adf" size="{s.Size}" crc="{s.Crc32:x8}" md5="{Convert.ToHexString(s.Md5)}" sha1="{Convert.ToHexString(s.Sha1)}"{status}/></game>
          <game name="Other"><rom name="Other.adf" size="{s.Size}" crc="00000000"/></game>
        </datafile>
        """;

    [Fact]
    public void AnAddedDatNamesTheDiskItsSizeAndSumsMatch()
    {
        byte[] adf = CompareTests.BlankAdf("Game");
        string image = Path.Combine(root, "game.adf");
        File.WriteAllBytes(image, adf);
        var data = Checksums.Of(new byte[1024]);
        Write("dats/amiga.dat", Dat("Amiga - Games", Checksums.Of(adf), " status=\"verified\""));
        Write("dats/data.xml", Dat("Amiga - Data", data));
        Write("dats/readme.txt", "not looked at");

        var added = DatLibrary.Add(Library, Path.Combine(root, "dats"), null, CancellationToken.None);
        // The readme is counted neither as added nor as "not a DAT", so only .dat and .xml files
        // are looked at.
        Assert.Equal((2, 0, 0, 0), (added.Added, added.Replaced, added.NotDats, added.Refused.Count));
        var library = new DatLibrary(Library);
        Assert.Null(library.Problem);
        // Four entries: two roms in each of the two DATs.
        Assert.Equal(4, library.Entries);

        var analysis = DiskAnalysis.Run(DiskReaders.Open(image), null, library, null, CancellationToken.None);
        Assert.Equal(2, analysis.KnownDumps!.DatCount);
        // An ADF is all data, so its file and data sums name the same rom: said once, as the file.
        Assert.Equal([("File", "Game (1990)", "Game (1990).adf", "verified", "Amiga - Games", "2024-01-01")],
                     analysis.KnownDumps.Matches.Select(m => (m.Of, m.Game, m.Rom, m.Status, m.Dat.Name, m.Dat.Version)));
        // Matching the 1024 zero bytes as the disk's data names the second DAT with a "Data"
        // match.
        Assert.Equal([("Data", "Amiga - Data")],
                     library.Match(analysis.Disk.FileSums, data, CancellationToken.None).Matches.Where(m => m.Of == "Data").Select(m => (m.Of, m.Dat.Name)));
    }

    [Fact]
    public void AddCountsWhatIsNoDatAndWhatIsBrokenAndReplacesByName()
    {
        var sums = Checksums.Of([1, 2, 3]);
        Write("a.dat", Dat("Set", sums));
        var first = DatLibrary.Add(Library, Path.Combine(root, "a.dat"), null, CancellationToken.None);
        Assert.Equal(1, first.Added);

        // Both DATs use the header name "Set", so b.dat replaces a.dat.
        Write("zip/b.dat", Dat("Set", sums));                      // the same header name: replaces a.dat
        Write("zip/notes.dat", "Just some notes, no XML.");
        Write("zip/other.xml", "<catalog><item/></catalog>");
        Write("zip/broken.xml", "<datafile><game name=\"x\"><rom name=\"y\" size=\"big\"/></game></datafile>");
        string zip = Path.Combine(root, "dats.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(root, "zip"), zip);

        var r = DatLibrary.Add(Library, zip, null, CancellationToken.None);
        // b.dat counts both as added and as a replacement. notes.dat (not XML) and other.xml (not
        // a datafile) count as not DATs, and broken.xml is refused.
        Assert.Equal((1, 1, 2), (r.Added, r.Replaced, r.NotDats));
        Assert.StartsWith("broken.xml: rom \"y\" of \"x\"", Assert.Single(r.Refused));
        // Only b.dat remains listed, and a.dat's file has been deleted.
        Assert.Equal(["b.dat"], new DatLibrary(Library).Dats.Select(d => d.File));
        Assert.False(File.Exists(Path.Combine(Library, "a.dat")));
    }

    [Fact]
    public void RemoveTakesTheDatOutOfTheLibrary()
    {
        Write("a.dat", Dat("A", Checksums.Of([1])));
        Write("b.dat", Dat("B", Checksums.Of([2])));
        DatLibrary.Add(Library, Path.Combine(root, "a.dat"), null, CancellationToken.None);
        DatLibrary.Add(Library, Path.Combine(root, "b.dat"), null, CancellationToken.None);

        DatLibrary.Remove(Library, new("a.dat"));

        var library = new DatLibrary(Library);
        // DatInfo compares by value: the file name and its rom count of 2.
        Assert.Equal([new DatInfo("b.dat", 2)], library.Dats);
        Assert.False(File.Exists(Path.Combine(Library, "a.dat")));
    }

    [Theory]
    [InlineData("a.dat", "<datafile><game name=\"g\"><rom name=\"r\" size=\"1\" crc=\"zz\"/></game></datafile>", "the DAT file a.dat could not be read: rom \"r\" of \"g\" has a crc that is not hex: zz")]
    [InlineData("a.dat", "<datafile><game name=\"g\">", "the DAT file a.dat could not be read: ")]
    [InlineData("index.json", "{ not json", "the list of DAT files could not be read: ")]
    public void ABrokenDatOrIndexIsTheLibrarysProblem(string file, string text, string problem)
    {
        Write("a.dat", Dat("A", Checksums.Of([1])));
        DatLibrary.Add(Library, Path.Combine(root, "a.dat"), null, CancellationToken.None);
        // The file is overwritten after the add, so the index still lists a.dat while its content
        // (or the index itself) is broken.
        File.WriteAllText(Path.Combine(Library, file), text);

        var library = new DatLibrary(Library);
        Assert.StartsWith(problem, library.Problem);
        Assert.Equal(file == "a.dat" ? 1 : 0, library.Dats.Count);   // a broken DAT stays listed, to be removed
    }
}
