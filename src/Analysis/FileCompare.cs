namespace DiskAnalyzer.Analysis;

/// <summary>
/// Two sides compared file by file: entries are paired by name, ignoring case as AmigaDOS and
/// Windows do (where a side holds a name twice, as a Commodore disk may, the first here pairs with
/// the first there); files by size and bytes, then by date, protection and comment.
/// </summary>
public static class FileCompare
{
    /// <summary>The tree of rows under the two roots; reports each path as it is compared.</summary>
    public static CompareRow Compare(SideEntry here, SideEntry there, IProgress<string>? progress, CancellationToken cancel)
    {
        var root = new CompareRow { Name = here.Name, Here = here, There = there };
        Judge(root, "", progress, cancel);
        return root;
    }

    private static void Judge(CompareRow row, string path, IProgress<string>? progress, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        progress?.Report(path.Length == 0 ? row.Name : path);
        if (row.IsDirectory) Pair(row, path, progress, cancel);

        (SideEntry? a, SideEntry? b) = (row.Here, row.There);
        if (a is null || b is null)
        {
            (row.Mark, row.Explanation) = a is null ? (CompareMark.OnlyThere, "Only there") : (CompareMark.OnlyHere, "Only here");
            return;
        }
        if (a.Kind != b.Kind)
        {
            (row.Mark, row.Explanation) = (CompareMark.Different, $"A {Kind(a)} here, a {Kind(b)} there");
            return;
        }
        if (a.Kind == SideKind.Directory)
        {
            int differing = row.children.Count(c => c.Mark is not (CompareMark.Same or CompareMark.Details));
            if (differing > 0)
            {
                (row.Mark, row.Explanation) = (CompareMark.Different, $"{differing:N0} entr{(differing == 1 ? "y" : "ies")} inside differ{(differing == 1 ? "s" : "")}");
                return;
            }
        }
        else if ((a.Kind == SideKind.Link ? a.LinkTarget == b.LinkTarget ? null : "The links point elsewhere" : Differs(a, b)) is { } why)
        {
            (row.Mark, row.Explanation) = (CompareMark.Different, why);
            return;
        }

        List<string> details = [];
        // A Windows folder's date moves whenever what is in it changes, so it says nothing here.
        if (!(a.IsDirectory && (a.InFolder || b.InFolder)) && a.Date is { } x && b.Date is { } y && x.Ticks / TimeSpan.TicksPerSecond != y.Ticks / TimeSpan.TicksPerSecond) details.Add("date");
        if (a.Protection is not null && b.Protection is not null && a.Protection != b.Protection) details.Add("protection");
        if (a.Comment is not null && b.Comment is not null && a.Comment != b.Comment) details.Add("comment");
        bool inside = row.children.Any(c => c.Mark == CompareMark.Details);
        (row.Mark, row.Explanation) = details.Count > 0
            ? (CompareMark.Details, $"The same{(a.Kind == SideKind.File ? " bytes" : "")}, but the {Join(details)} differ{(details.Count == 1 ? "s" : "")}")
            : inside
                ? (CompareMark.Details, "Entries inside differ only in date, protection or comment")
                : (CompareMark.Same, "The same");
    }

    // The rows under a directory: here's entries in here's order, then those only there in there's.
    private static void Pair(CompareRow row, string path, IProgress<string>? progress, CancellationToken cancel)
    {
        IReadOnlyList<SideEntry> here = row.Here is { IsDirectory: true } h ? h.Children : [];
        IReadOnlyList<SideEntry> there = row.There is { IsDirectory: true } t ? t.Children : [];
        var waiting = new Dictionary<string, Queue<SideEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (SideEntry e in there)
        {
            if (!waiting.TryGetValue(e.Name, out Queue<SideEntry>? queue)) waiting[e.Name] = queue = new();
            queue.Enqueue(e);
        }

        var paired = new HashSet<SideEntry>();
        foreach (SideEntry e in here)
        {
            SideEntry? other = waiting.TryGetValue(e.Name, out Queue<SideEntry>? queue) && queue.Count > 0 ? queue.Dequeue() : null;
            if (other is not null) paired.Add(other);
            row.children.Add(new CompareRow { Name = e.Name, Here = e, There = other, Parent = row });
        }
        foreach (SideEntry e in there.Where(e => !paired.Contains(e)))
            row.children.Add(new CompareRow { Name = e.Name, There = e, Parent = row });

        foreach (CompareRow child in row.children)
            Judge(child, path.Length == 0 ? child.Name : path + "/" + child.Name, progress, cancel);
    }

    // Why two files' bytes differ, or null when they do not.
    private static string? Differs(SideEntry a, SideEntry b)
    {
        if (a.Size != b.Size) return $"{a.Size:N0} bytes here, {b.Size:N0} there";
        byte[] x = a.Read(), y = b.Read();
        int at = x.AsSpan().CommonPrefixLength(y);
        return at == x.Length && at == y.Length ? null : $"The bytes differ from offset {at:N0}";
    }

    private static string Kind(SideEntry e) => e.Kind switch
    {
        SideKind.Directory => "directory",
        SideKind.Link => "link",
        _ => "file",
    };

    private static string Join(List<string> parts) =>
        parts.Count == 1 ? parts[0] : string.Join(", ", parts[..^1]) + " and " + parts[^1];
}
