namespace DiskAnalyzer.Amiga.FileSystem;

public sealed class BlockInfo
{
	/// <summary>
	/// The entry this block is claimed by, or <see langword="null"/> for a free, orphaned or broken block.
	/// </summary>
	public AmigaEntry? Owner
	{
		get;
		set;
	}

	/// <summary>
	/// Every entry that claims this block.
	/// </summary>
	public List<AmigaEntry> Claims { get; } = [];

	/// <summary>
	/// A block counts as free until something marks it otherwise.
	/// </summary>
	public BlockKind Kind { get; set; } = BlockKind.Free;

	/// <summary>
	/// The order of this block within its file, zero for its header.
	/// </summary>
	public int Sequence
	{
		get;
		set;
	}

	/// <summary>
	/// Whether its checksum is right, where one has been worked out.
	/// </summary>
	public bool? ChecksumOk
	{
		get;
		set;
	}

	/// <summary>
	/// Whether the bitmap marks it as free, where that is known.
	/// </summary>
	public bool? BitmapFree
	{
		get;
		set;
	}
}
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
	Deleted,
	Orphan,
	Free,
	Unknown,
	OutsideFileSystem,
}
/// <summary>
/// Block is null when the problem belongs to no single block.
/// </summary>
public readonly record struct VolumeProblem(int? Block, string Text);
