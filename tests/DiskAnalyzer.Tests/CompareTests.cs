using System.Text;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Tests;

public sealed class CompareTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("compare").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string Put(string path, string text, DateTime? date = null)
    {
        string full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        if (date is { } d) File.SetLastWriteTime(full, d);
        return full;
    }

    [Fact]
    public void FoldersCompareFileByFileAndAreCounted()
    {
        var date = new DateTime(1990, 5, 1, 12, 0, 0);
        foreach (string side in new[] { "here", "there" })
        {
            Put($"{side}/Same", "same bytes", date);
            Put($"{side}/s/Startup-Sequence", "echo hi", date);
            Put($"{side}/Changed", side == "here" ? "one" : "two", date);
            Put($"{side}/Touched", "kept", side == "here" ? date : date.AddDays(1));
        }
        Put("here/Missing", "only here", date);
        Put("there/extra", "only there", date);
        var steps = new List<string>();

        CompareRow tree = FileCompare.Compare(SideEntry.FromFolder(Path.Combine(root, "here"), CancellationToken.None),
                                              SideEntry.FromFolder(Path.Combine(root, "there"), CancellationToken.None),
                                              new Step(steps), CancellationToken.None);

        Assert.Equal(new CompareCounts(Here: 6, There: 6, Same: 3, Details: 1, Different: 1, OnlyHere: 1, OnlyThere: 1),
                     CompareCounts.Of(tree.Descendants()));
        Dictionary<string, CompareRow> rows = tree.Children.ToDictionary(r => r.Name);
        Assert.Equal((CompareMark.Different, "The bytes differ from offset 0"), (rows["Changed"].Mark, rows["Changed"].Explanation));
        Assert.Equal((CompareMark.Details, "The same bytes, but the date differs"), (rows["Touched"].Mark, rows["Touched"].Explanation));
        Assert.Equal(CompareMark.OnlyHere, rows["Missing"].Mark);
        Assert.Same(tree, rows["s"].Parent);
        Assert.Contains("s/Startup-Sequence", steps);
        Assert.Equal("same bytes", Encoding.ASCII.GetString(rows["Same"].Here!.Read()));
    }

    [Theory]
    [InlineData("Text", new byte[] { 0x54, 0x65, 0x78, 0x74 })]
    [InlineData("\"$ café\"", new byte[] { 0x24, 0x20, 0x63, 0x61, 0x66, 0xE9 })]
    [InlineData("$4E75 4e71", new byte[] { 0x4E, 0x75, 0x4E, 0x71 })]
    [InlineData("0x000003F3", new byte[] { 0, 0, 3, 0xF3 })]
    public void ThePatternIsTextOrHex(string text, byte[] bytes) => Assert.Equal(bytes, IFF.Pattern(text));

    [Theory]
    [InlineData("$4E7", "two digits")]
    [InlineData("$4G", "'G' is not a hex digit")]
    [InlineData("0x", "Give the hex digits")]
    [InlineData("\"\"", "Give some text")]
    [InlineData("Grüße → dir", "'→' is not in the Amiga's character set")]
    public void APatternThatAsksForNoBytesIsRefused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<FormatException>(() => IFF.Pattern(text)).Message);

    [Fact]
    public void WindowsSearchFindsByNameAndByBytesAndCountsWhatItLookedAt()
    {
        Put("c/Dir", "dir code\u0001");
        Put("c/List", "list code");
        Put("s/Startup-Sequence", "c/dir\nc/list");
        Put("big.bin", new string('x', (1 << 20) - 2) + "NEEDLE");   // across the seam of two reads
        var hits = new List<SearchHit>();

        int looked = FileSearch.Windows(root, new NamePattern("*i*"), null, hits.Add, _ => { }, CancellationToken.None);
        Assert.Equal(6, looked);
        Assert.Equal(["big.bin", "Dir", "List"], hits.Select(h => h.Name).Order(StringComparer.OrdinalIgnoreCase));

        hits.Clear();
        FileSearch.Windows(root, new NamePattern(""), IFF.Pattern("c/list"), hits.Add, _ => { }, CancellationToken.None);
        FileSearch.Windows(root, new NamePattern("*.bin"), IFF.Pattern("NEEDLE"), hits.Add, _ => { }, CancellationToken.None);
        Assert.Equal([Path.Combine(root, "s", "Startup-Sequence"), Path.Combine(root, "big.bin")], hits.Select(h => (string)h.Target));

        Assert.Throws<OperationCanceledException>(() =>
            FileSearch.Windows(root, new NamePattern("*"), null, hits.Add, _ => { }, new CancellationToken(true)));
    }

    sealed class Step(List<string> steps) : IProgress<string>
    {
        public void Report(string value) => steps.Add(value);
    }
}
