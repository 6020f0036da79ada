/*
 * Five compare marks, where OnlyHere and OnlyThere cover items found on one side only.
 */
namespace DiskAnalyzer.Analysis;

public enum CompareMark
{
    Same,
    Details,
    Different,
    OnlyHere,
    OnlyThere,
}
