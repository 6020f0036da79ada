/*
 * Three kinds an entry on one side can be: file, directory or link.
 */
namespace DiskAnalyzer.Analysis;

public enum SideKind
{
    File,
    Directory,
    Link
}
