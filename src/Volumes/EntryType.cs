/*
 * Five entry kinds, with hard links split into file and directory forms.
 */
namespace DiskAnalyzer.Volumes;

public enum EntryType
{
    File, Directory, SoftLink, HardLinkFile, HardLinkDirectory
}
