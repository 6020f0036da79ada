namespace DiskAnalyzer.Analysis;

/// <summary>
/// One name in a comparison of files: the entry each side has under it, how they compare and why.
/// A directory's mark takes in what is inside it, so a folder holding a difference is not marked
/// the same.
/// </summary>
public sealed class CompareRow
{
    internal readonly List<CompareRow> children = [];

    public required string Name { get; init; }
    public SideEntry? Here { get; init; }
    public SideEntry? There { get; init; }
    public CompareMark Mark { get; internal set; }

    /// <summary>Why the sides differ, or that they do not.</summary>
    public string Explanation { get; internal set; } = "";

    /// <summary>Whether either side is a directory, so the row opens as a folder.</summary>
    public bool IsDirectory => Here?.IsDirectory == true || There?.IsDirectory == true;

    /// <summary>The folder the row is in; null at the top.</summary>
    public CompareRow? Parent { get; init; }

    public IEnumerable<CompareRow> Children => children;

    /// <summary>Every row under this one, depth-first, each before its own children.</summary>
    public IEnumerable<CompareRow> Descendants()
    {
        foreach (CompareRow child in children)
        {
            yield return child;
            foreach (CompareRow deeper in child.Descendants())
                yield return deeper;
        }
    }
}

/// <summary>How many rows each side has, and how many compare which way.</summary>
public sealed record CompareCounts(int Here, int There, int Same, int Details, int Different, int OnlyHere, int OnlyThere)
{
    public static CompareCounts Of(IEnumerable<CompareRow> rows)
    {
        int here = 0, there = 0;
        int[] marks = new int[Enum.GetValues<CompareMark>().Length];
        foreach (CompareRow row in rows)
        {
            if (row.Here is not null) here++;
            if (row.There is not null) there++;
            marks[(int)row.Mark]++;
        }
        return new(here, there, marks[(int)CompareMark.Same], marks[(int)CompareMark.Details], marks[(int)CompareMark.Different],
                   marks[(int)CompareMark.OnlyHere], marks[(int)CompareMark.OnlyThere]);
    }
}
