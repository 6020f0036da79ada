using System;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1581 partition, reached via a CBM entry in the root directory.
/// </summary>
public sealed partial class CbmSubdirectory
{
	public required DiskEntry Entry { get; init; }

	/// <summary>Block holding the partition's header.</summary>
	public int HeaderBlock => FirstBlock;

	public required int FirstBlock { get; init; }

	/// <summary>
	/// This assumes 40 sectors per track, so FirstTrack 41 with 400 sectors gives 50; a partial
	/// track is dropped.
	/// </summary>
	public int LastTrack => FirstTrack + (Sectors / 40) - 1;

	public required int Sectors { get; init; }

	public required int FirstTrack { get; init; }

	/// <summary>Subdirectory name, shift-space padded.</summary>
	public string ScreenName { get; init; } = "";

	/// <summary>Header sector of the partition.</summary>
	public required byte[] Header { get; init; }

	/// <summary>Disk ID as shown in the subdirectory header.</summary>
	public byte[] IdBytes { get; init; } = Array.Empty<byte>();

	public string DosType { get; init; } = "";

	/// <summary>
	/// Header must hold at least 3 bytes; DirectoryLink reads bytes 0 and 1.
	/// </summary>
	public byte DosVersion => Header[2];

	/// <summary>Blocks free, from the subdirectory bitmap(s).</summary>
	public int BlocksFree { get; set; }

	/// <summary>
	/// The end is exclusive, so a partition with 0 sectors holds no block.
	/// </summary>
	public bool Holds(int block) => block >= FirstBlock && block < FirstBlock + Sectors;
}
