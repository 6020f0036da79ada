using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

public sealed partial class SideEntry
{
    /// <summary>A disk's files from its root down, as its volume lists them; deleted files are left out.</summary>
    public static SideEntry FromVolume(DiskVolume volume)
    {
        // The same heading the File Manager gives a disk: the volume's name, then the path.
        string prefix = (volume.Name.Length > 0 ? volume.Name : "Disk") + ":";
        string? screenPrefix = volume is CbmVolume { ScreenName.Length: > 0 } cbm ? cbm.ScreenName + ":" : null;
        return Entry(volume, volume.Root, prefix, screenPrefix);
    }

    private static SideEntry Entry(DiskVolume volume, DiskEntry e, string prefix, string? screenPrefix) =>
        new(() => volume.ReadFile(e))
        {
            Name = e.Name,
            Shown = e.Shown,
            Kind = e.IsDirectory ? SideKind.Directory : e.Type == EntryType.File ? SideKind.File : SideKind.Link,
            Size = e.Size,
            Date = e.Date,
            Protection = e.ProtectionText,
            LinkTarget = e.LinkTarget,
            Comment = e.Comment,
            Problems = e.Problems,
            Location = prefix + e.Path,
            ScreenLocation = screenPrefix is null ? null : screenPrefix + e.ShownPath,
            Petscii = e.Cbm,
            Children = [.. e.Children.Select(c => Entry(volume, c, prefix, screenPrefix))],
        };
}
