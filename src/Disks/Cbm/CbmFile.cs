using System;
using System.Collections.Generic;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A CBM file directory entry with REL and GEOS extensions.
/// </summary>
public sealed class CbmFile
{
	public required byte TypeByte { get; init; }

	public required byte[] NameBytes { get; init; }

	public required int FirstTrack { get; init; }

	public required int FirstSector { get; init; }

	public required int DirectoryBlocks { get; init; }

	/// <summary>
	/// The low nibble is the file type, bit 6 is the lock flag and bit 7 the closed flag, so 0xC2
	/// gives type 2, locked and closed.
	/// </summary>
	public int Type => TypeByte & 0x0f;

	public bool Locked => (TypeByte & 0x40) != 0;

	/// <summary>
	/// A file whose bit 7 is clear gets a leading "*" in TypeText.
	/// </summary>
	public bool Closed => (TypeByte & 0x80) != 0;

	/// <summary>Track of the first side sector block (REL files only).</summary>
	public int SideTrack { get; init; }

	/// <summary>Sector of the first side sector block (REL files only).</summary>
	public int SideSector { get; init; }

	/// <summary>REL record length (REL files only).</summary>
	public int RecordLength { get; init; }

	/// <summary>Bytes used in the last data sector of a sequential file.</summary>
	public int LastSectorBytes { get; set; }

	/// <summary>Track/sector of the GEOS info block, when present.</summary>
	public int? GeosInfoBlock { get; init; }

	/// <summary>GEOS file structure byte: 0 = sequential, 1 = VLIR.</summary>
	public byte GeosStructure { get; init; }

	/// <summary>GEOS file type byte.</summary>
	public byte GeosType { get; init; }

	/// <summary>Track/sector of the VLIR index block, for VLIR files.</summary>
	public int? VlirIndexBlock { get; set; }

	/// <summary>
	/// A file is VLIR only when it has an info block and structure byte 1; structure 1 without an
	/// info block is not VLIR.
	/// </summary>
	public bool IsVlir => GeosInfoBlock != null && GeosStructure == 1;

	/// <summary>File type as displayed in directory listings (e.g. "*PRG", "*CBM", "SEQ&lt;").</summary>
	public string TypeText => (Closed ? "" : "*") + TypeName(Type, Drive) + (Locked ? "<" : "");

	/// <summary>1581 folder/partition entry (type 5).</summary>
	public bool IsPartition => Drive == CommodoreDrive.C1581 && Type == 5;

	/// <summary>Side sector blocks of a REL file.</summary>
	public List<int> SideSectors { get; } = new();

	/// <summary>Records of a REL file.</summary>
	public List<List<int>> Records { get; } = new();

	/// <summary>Blocks in the data chain of the file, set when traversing it.</summary>
	public int ChainBlocks { get; set; }

	/// <summary>Super side sector block, set when side sector traversal found one.</summary>
	public int? SuperSideSector { get; set; }

	/// <summary>
	/// With the 1541 default, type 5 shows as "type 5" and IsPartition is false.
	/// </summary>
	public CommodoreDrive Drive { get; init; } = CommodoreDrive.C1541;

	/// <summary>The part of the file name stored past the shift-space filler.</summary>
	public ReadOnlySpan<byte> NameTail
	{
		get
		{
			// With no 0xA0 in the name, the tail is empty.
			int padStart = Array.IndexOf(NameBytes, (byte)0xA0);
			if (padStart < 0)
				return ReadOnlySpan<byte>.Empty;

			// The tail starts at the first 0xA0 and keeps it, so A0 'X' A0 A0 yields A0 'X'.
			Span<byte> name = NameBytes.AsSpan(padStart);
			int length = name.Length;
			// Trailing 0xA0 bytes are trimmed, so a name that ends in filler alone gives an empty
			// tail.
			while (length > 0 && name[length - 1] == 0xA0)
				length--;

			return name[..length];
		}
	}

	/// <summary>File type as displayed in listings, per file type byte.</summary>
	public static string TypeName(int type, CommodoreDrive drive = CommodoreDrive.C1541) => type switch
	{
		0 => "DEL",
		1 => "SEQ",
		2 => "PRG",
		3 => "USR",
		4 => "REL",
		5 when drive == CommodoreDrive.C1581 => "CBM",
		_ => $"type {type}",
	};

	/// <summary>Display name of a GEOS file type byte.</summary>
	public static string GeosTypeName(byte type) => type switch
	{
		0 => "not GEOS",
		1 => "BASIC",
		2 => "Assembler",
		3 => "Data file",
		4 => "System file",
		5 => "Desk accessory",
		6 => "Application",
		7 => "Application data",
		8 => "Font file",
		9 => "Printer driver",
		10 => "Input driver",
		11 => "Disk driver",
		12 => "System boot file",
		13 => "Temporary",
		14 => "Auto-execute file",
		_ => $"undefined ({type:X2})",
	};
}
