using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiskAnalyzer.Analysis;

namespace DiskAnalyzer.Dialogs;

/// <summary>One row of the Compare dialog's listing: what each side carries under one name.</summary>
public sealed class CompareListRow(CompareRow row) {
    /// <summary>The row the listing was built from.</summary>
    public CompareRow Row { get; } = row;

    /// <summary>What the left column's name says: a folder's with its /.</summary>
    public string HereName => Name(Row.Here);

    /// <summary>What the left column's size says: a file's length, or that it is a link.</summary>
    public string HereSize => Size(Row.Here);

    /// <summary>What the left column's date says, down to the second it runs to.</summary>
    public string HereDate => Row.Here?.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

    /// <summary>What the left column says of its protection.</summary>
    public string HereProtection => Row.Here?.Protection ?? "";

    /// <summary>What marks the left entry broken.</summary>
    public bool HereProblem => Row.Here?.Problems.Count > 0;

    /// <summary>The left entry's problems, link target and comment.</summary>
    public string HereTip => Tip(Row.Here);

    /// <summary>What the right column's name says: a folder's with its /.</summary>
    public string ThereName => Name(Row.There);

    /// <summary>What the right column's size says: a file's length, or that it is a link.</summary>
    public string ThereSize => Size(Row.There);

    /// <summary>What the right column's date says, down to the second it runs to.</summary>
    public string ThereDate => Row.There?.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

    /// <summary>What the right column says of its protection.</summary>
    public string ThereProtection => Row.There?.Protection ?? "";

    /// <summary>What marks the right entry broken.</summary>
    public bool ThereProblem => Row.There?.Problems.Count > 0;

    /// <summary>The right entry's problems, link target and comment.</summary>
    public string ThereTip => Tip(Row.There);

    /// <summary>The row's one-character column: = the same, ≈ differing in details, ≠ different, ◀ only in the left, and ▶ only in the right.</summary>
    public string MarkText => Row.Mark switch {
        CompareMark.Same => "=",
        CompareMark.Details => "≈",
        CompareMark.Different => "≠",
        CompareMark.OnlyHere => "◀",
        _ => "▶",
    };

    /// <summary>
    /// A folder shows its Name, never Shown, with a backslash when InFolder and a slash otherwise.
    /// Only a non-folder gets the ✗, and only when it has problems. No entry gives an empty string.
    /// </summary>
    private static string Name(SideEntry? e) => e is null ? "" : e.IsDirectory ? e.Name + (e.InFolder ? "\\" : "/") : e.Problems.Count == 0 ? e.Shown : e.Shown + " ✗";

    /// <summary>
    /// With no entry, Kind is null and falls to the default, so the column is empty. A file's
    /// length is grouped by the current culture, so 1234567 shows as 1,234,567 in English.
    /// </summary>
    private static string Size(SideEntry? e) => e?.Kind switch {
        SideKind.File => e.Size.ToString("N0"),
        SideKind.Link => "link",
        _ => "",
    };

    private static string? Tip(SideEntry? e) {
        if (e is null) return null;
        // Problems come first, then the link target, then the comment, one to a line.
        var lines = new List<string>(e.Problems);
        if (e.LinkTarget is not null) lines.Add(e.LinkTarget);
        var comment = e.Comment;
        // An empty comment adds no "Comment:" line.
        if (comment is { Length: > 0 }) lines.Add("Comment: " + comment);
        // Null, not an empty string, when the entry has nothing to say.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }
}
