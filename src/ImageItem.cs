using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DiskAnalyzer;

/// <summary>
/// One disk image in the folder list: its path, the name it is listed under and a dot coloured by
/// what its read found. The dot is recoloured after the read and when the scheme changes.
/// </summary>
public sealed partial class ImageItem : ObservableObject
{
    /// <summary>The file, or "container::entry" for a disk in an archive or a hard-disk file, or "path::side B".</summary>
    public required string Path { get; init; }

    /// <summary>As listed: "set.zip › d1.adf", "game.d64 · side B".</summary>
    public required string Name { get; init; }

    [ObservableProperty]
    public partial ImageState State { get; set; }

    [ObservableProperty]
    public partial Brush? Dot { get; set; }
}
