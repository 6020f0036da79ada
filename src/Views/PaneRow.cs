/*
 * Holds one row's display values; among them only SizeText raises change notifications, through
 * the toolkit's generated property, so a bound list can show a size filled in after the row is
 * created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Views;

/// <summary>
/// A row in a list of directories or files.
/// </summary>
public sealed partial class PaneRow : ObservableObject
{
    public required string Name { get; set; }

    public required string BareName { get; init; }

    public string? ScreenName { get; init; }

    /// <summary>
    /// Falls back to Name whenever no ScreenName was given.
    /// </summary>
    public string Shown => ScreenName ?? Name;
    public DiskEntry? Entry { get; init; }

    public string? FullPath { get; init; }
    public bool IsFolder { get; init; }
    public bool IsNew { get; init; }

    /// <summary>A file's size in bytes.</summary>
    public long? Bytes { get; set; }
    /// <summary>
    /// False for a row with no Entry.
    /// </summary>
    public bool IsDeleted => Entry?.Deleted == true;

    [ObservableProperty]
    public partial string SizeText { get; set; } = "";

    public string Protection { get; init; } = "";
    public string DateText { get; init; } = "";
    public string Virus { get; init; } = "";
    public string Problems { get; init; } = "";
}
