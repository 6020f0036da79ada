using System.Text.RegularExpressions;

namespace DiskAnalyzer.Views;

/// <summary>
/// A search pattern for a name: characters stand for themselves,
/// <c>*</c> and <c>#?</c> for any run of characters (none, or any number),
/// <c>?</c> for any one, and <c>|</c> between alternatives, so that one of them
/// or another matches; <c>A*|B*</c> matches any name beginning with A or with B.
/// Case is ignored. An empty pattern matches everything.
/// </summary>
public sealed class NamePattern
{
    private readonly Regex regex;

    public NamePattern(string pattern)
    {
        Pattern = pattern.Trim();
        // Alternatives are trimmed and empty ones dropped. " A* | | B*" gives "A*" and "B*". A
        // pattern of only bars and spaces matches everything.
        string[] alternatives = pattern.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (alternatives.Length == 0) alternatives = ["*"];

        var text = new System.Text.StringBuilder("^(?:");
        for (int a = 0; a < alternatives.Length; a++)
        {
            if (a > 0) text.Append('|');
            string part = alternatives[a];
            for (int i = 0; i < part.Length; i++)
            {
                // "#?" is tested before "?" so it becomes one run. A lone '#' is literal.
                if (part[i] == '#' && i + 1 < part.Length && part[i + 1] == '?') { text.Append(".*"); i++; }
                else if (part[i] == '*') text.Append(".*");
                else if (part[i] == '?') text.Append('.');
                else text.Append(Regex.Escape(part[i].ToString()));
            }
        }
        // The group and the anchors make every alternative match the whole name.
        text.Append(")$");
        // With Singleline, a run also matches across line breaks.
        regex = new Regex(text.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>The pattern as given, without the spaces around it.</summary>
    public string Pattern { get; }

    /// <summary>Whether the pattern holds a <c>*</c>, <c>?</c> or <c>#?</c>, so it stands for more than one name.</summary>
    public bool HasWildcard => Pattern.IndexOfAny(['*', '?']) >= 0;

    public bool Matches(string name) => regex.IsMatch(name);
}
