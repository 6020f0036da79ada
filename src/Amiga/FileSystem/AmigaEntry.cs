using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Amiga.FileSystem;

public sealed class AmigaEntry
{
	/// <summary>
	/// The block its header is in.
	/// </summary>
	public required int HeaderBlock { get; init; }

	/// <summary>
	/// What a folder holds; empty for a file.
	/// </summary>
	public List<AmigaEntry> Children { get; } = [];

	public string Comment { get; init; } = "";

	public bool Deleted
	{
		get; init;
	}

	public long Size
	{
		get;
		init;
	}

	/// <summary>
	/// Whether the checksum of its header block is right.
	/// </summary>
	public bool HeaderChecksumOk
	{
		get; init;
	}

	/// <summary>
	/// The top four flags show when set, the bottom four when clear: Protection 0 gives "----rwed",
	/// 0x05 gives "----r-e-".
	/// </summary>
	public string ProtectionText
	{
		get
		{
			uint p = Protection;
			Span<char> s = stackalloc char[8];
			s[ 0] = (p & 0x80) != 0 ? 'h' : '-';
			s[ 1] = (p & 0x40) != 0 ? 's' : '-';
			s[ 2] = (p & 0x20) != 0 ? 'p' : '-';
			s[ 3] = (p & 0x10) != 0 ? 'a' : '-';
			s[ 4] = (p & 0x08) == 0 ? 'r' : '-';
			s[ 5] = (p & 0x04) == 0 ? 'w' : '-';
			s[ 6] = (p & 0x02) == 0 ? 'e' : '-';
			s[ 7] = (p & 0x01) == 0 ? 'd' : '-';
			return new(s);
		}
	}

	public uint Protection
	{
		get;
		init;
	}

	public string? LinkTarget
	{
		get;
		init;
	}

	/// <summary>
	/// A parent with an empty Path adds no prefix, so entries at the top are just their Name.
	/// </summary>
	public string Path => Parent is { Path.Length: > 0 } ? $"{Parent.Path}/{Name}" : Name;

	public required string Name { get; init; }

	public required EntryType Type { get; init; }

	public List<int> ExtensionBlocks { get; } = [];

	public List<int> DataBlocks { get; } = [];

	public DateTime? Date { get; init; }

	/// <summary>
	/// A hard link to a folder counts as a folder too.
	/// </summary>
	public bool IsDirectory => Type is EntryType.Directory or EntryType.HardLinkDirectory;

	/// <summary>
	/// Everything under it, each entry followed by what is under that one.
	/// </summary>
	public IEnumerable<AmigaEntry> Descendants()
	{
		// Depth first, each child before its own children; each level of nesting adds another
		// nested iterator.
		foreach (var c in Children)
		{
			yield return c;
			foreach (var d in c.Descendants()) yield return d;
		}
	}

	public List<string> Problems { get; } = [];

	public AmigaEntry? Parent { get; init; }
}
