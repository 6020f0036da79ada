/*
 * Seventeen block kinds. Boot comes first and is therefore the zero default, and Unknown is kept
 * distinct from OutsideFileSystem.
 */
namespace DiskAnalyzer.Volumes;

public enum BlockKind
{
    Boot,
    Root,
    Bitmap,
    Directory,
    FileHeader,
    FileExtension,
    Data,
    DirectoryCache,
    HardLink,
    SoftLink,
    Fat,
    Bad,
    Deleted,
    Orphan,
    Free,
    Unknown,
    OutsideFileSystem          // beyond the reported block count
}
