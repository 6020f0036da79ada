using System.Buffers.Binary;
using System.Text;

using DiskAnalyzer.Volumes;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Flux;
using DiskAnalyzer.Fat;

namespace DiskAnalyzer.Analysis;

// The ways of describing one block of a disk image: as one sentence for the
// list, as one full line, and as a row of labelled fields for the detail pane.
public static partial class BlockDescriptions
{

	// Number of bytes in a single 512-byte disk sector.
	const int SectorBytes = 512;

	// Where a block is on the disk: track, head and sector on an Amiga image, or track and
	// sector on a Commodore one.
	public static string Position( DiskAnalysis a, int block )
	{
		var (track, head, sector) = a.Disk.Geometry.Position( block );

		// A Commodore position leaves out the head.
		return a.Disk.IsCommodore
			? $"Track {track + 1} · sector {sector} · block {block}"
			: $"Cylinder {track} · {( head == 1 ? "upper" : "lower" )} side · sector {sector} · block {block}";
	}

	// One sentence: what the block is, from the filesystem's own idea of it.
	public static string Short( DiskAnalysis a, int block )
	{
		var info = a.Volume.Blocks[ block ];

		if( a.Volume is CbmVolume cbm )
		{
			return CbmShort( cbm, block ) + AlsoClaimed( info );
		}

		if( a.Volume is FatVolume fat )
		{
			return FatShort( fat, block ) + AlsoClaimed( info );
		}

		// An owner with an empty path is named as the volume, the same as no owner at all.
		var who = info.Owner is { Path.Length: > 0 } o ? o.Path : "the volume";

		return (info.Kind switch
		{
			BlockKind.Boot => "bootblock",
			BlockKind.Root => "root block",
			BlockKind.Bitmap => "bitmap",
			BlockKind.Directory => "directory " + who,
			BlockKind.FileHeader => $"file header of {who}",
			BlockKind.FileExtension => "extension block of " + who,
			BlockKind.Data => $"{who}, data block {info.Sequence} of {info.Owner?.DataBlocks.Count}",
			BlockKind.DirectoryCache => "directory cache of " + who,
			BlockKind.HardLink => "hard link " + who,
			BlockKind.SoftLink => "soft link " + who,
			BlockKind.Deleted => "deleted file " + info.Owner?.Name,
			BlockKind.Orphan => "marked used, owned by nothing",
			BlockKind.Free => "free",
			BlockKind.OutsideFileSystem => "outside the filesystem",
			_ => "not a DOS disk",
		}) + AlsoClaimed( info );
	}

	// What the block claims besides the entry it is being listed under.
	static string AlsoClaimed( BlockInfo info )
		=> info.Claims.Count > 1
			? $" (also claimed by {string.Join( ", ", info.Claims.Skip( 1 ).Select( c => c.Path ) )})"
			: "";

	// Reads the big-endian unsigned 32-bit integer that starts at offset 'o' within 'b'.
	static uint U32( ReadOnlySpan<byte> b, int o )
		=> BinaryPrimitives.ReadUInt32BigEndian( b.Slice( o ) );

	// Reads the big-endian signed 32-bit integer that starts at offset 'o' within 'b'.
	static int S32( ReadOnlySpan<byte> b, int o )
		=> ( int )U32( b, o );

	// The word for how a block's checksum came out.
	static string Sum( bool? ok ) => ok == true ? "checksum right" : ok == false ? "checksum WRONG" : "no checksum";

	// An AmigaOS BSTR: one length byte, then the name.
	static string Bstr( ReadOnlySpan<byte> b, int offset, int max )
		=> Encoding.Latin1.GetString( b.Slice( offset + 1, Math.Min( b[ offset ], max ) ) );

	// The whole of what a block holds as one line: what it is, its filesystem
	// fields, what the map says of it, cross-links, a virus found there, and how
	// it read.
	public static string Decode( DiskAnalysis a, int block )
	{
		var info = a.Volume.Blocks[ block ];
		var sb = new StringBuilder();

		// FAT and Commodore volumes are tried before the Amiga one. A disk that is none of the
		// three gets only its one-sentence summary.
		if( a.Volume is FatVolume fat )
		{
			sb.Append( FatDecode( fat, a.Disk.Block( block ), block ) );
		}
		else if( a.Volume is CbmVolume cbm )
		{
			sb.Append( CbmDecode( cbm, a.Disk.Block( block ), block ) );
		}
		else if( a.Amiga is { } amiga )
		{
			DecodeAmiga( amiga, info, a.Disk.Block( block ), block, sb );
		}
		else
		{
			sb.Append( Short( a, block ) );
		}

		// A block that something owns but the map calls free is a disagreement worth showing. Free
		// and outside blocks agree with the map, so they are left out.
		if( info.BitmapFree is true && info.Kind is not ( BlockKind.Free or BlockKind.OutsideFileSystem ) )
		{
			sb.Append( info.BitmapFree == true ? " · " + MapName( a ) + " says FREE" : "" );
		}

		if( info.Claims.Count > 1 )
		{
			sb.Append( $" · CROSS-LINKED: also claimed by {string.Join( ", ", info.Claims.Skip( 1 ).Select( c => c.Path ) )}" );
		}

		if( a.SectorViruses.TryGetValue( block, out var region ) )
		{
			sb.Append( $" · xvs: {region}" );
		}

		var sector = a.Disk.Sectors[ block ];

		// Good and Unchecked sectors add nothing to the line.
		if( sector.State is not ( SectorState.Good or SectorState.Unchecked ) )
		{
			sb.Append( $" · read: {ReadText( sector )}" );
		}

		return sb.ToString();
	}

	// What the disk's own map is called: the FAT, the BAM, or the bitmap.
	static string MapName( DiskAnalysis a )
		=> a.Volume is FatVolume ? "FAT" : a.Volume is CbmVolume ? "BAM" : "bitmap";

	// The Amiga block's own fields: the boot block's and each map's carry their
	// own checksums, and a file's nodes carry their links.
	static void DecodeAmiga( AmigaVolume v, BlockInfo info, ReadOnlySpan<byte> b, int block, StringBuilder sb )
	{
		switch( info.Kind )
		{
			// Block 0 is the first half of the bootblock, and any other block marked Boot is the
			// second half.
			case BlockKind.Boot when block == 0:
				sb.Append( v.IsDos
					? $"Bootblock, first half: {v.DosTypeName}, bootblock checksum {( v.BootChecksumOk ? "right" : "WRONG" )}, root pointer {U32( b, 8 )}"
					: "Bootblock, first half: not a DOS disk (starts " + Convert.ToHexString( b.Slice( 0, 4 ) ) + ")" );
				break;

			case BlockKind.Boot:
				sb.Append( "Bootblock, second half" );
				break;

			case BlockKind.Root:
				// The bitmap counts as valid only when the flag at 312 is all ones, 0xFFFFFFFF.
				// The name is a BSTR at 432, cut to 30 characters.
				sb.Append( $"Root block: volume \"{Bstr( b, 432, 30 )}\", hash table of {U32( b, 12 )}, bitmap {( U32( b, 312 ) == uint.MaxValue ? "valid" : "NOT valid" )}, bitmap block {U32( b, 316 )}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.Bitmap:
				sb.Append( $"Bitmap block: {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.Directory:
				sb.Append( $"Directory \"{Bstr( b, 432, 30 )}\": parent {S32( b, 500 )}, next in hash chain {S32( b, 496 )}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.FileHeader:
				sb.Append( $"File header of {info.Owner?.Path}: {U32( b, 324 ):N0} bytes, {S32( b, 8 )} data blocks listed here, "
					+ $"first data {S32( b, 16 )}, extension {S32( b, 504 )}, parent {S32( b, 500 )}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.FileExtension:
				sb.Append( $"Extension block of {info.Owner?.Path}: {S32( b, 8 )} data blocks listed, file {S32( b, 500 )}, "
					+ $"next extension {S32( b, 504 )}, {Sum( info.ChecksumOk )}" );
				break;

			// Only OFS data blocks carry these header fields; an FFS data block is all data. The
			// guarded case must stay before the plain Data case, which would otherwise take every
			// data block.
			case BlockKind.Data when !v.IsFfs:
				sb.Append( $"OFS data block {info.Sequence} of {info.Owner?.Path}: header {S32( b, 4 )}, number {S32( b, 8 )}, {U32( b, 12 )} bytes, next {S32( b, 16 )}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.Data:
				sb.Append( $"FFS data block {info.Sequence} of {info.Owner?.Path}: 512 bytes of data, no header" );
				break;

			case BlockKind.DirectoryCache:
				sb.Append( $"Directory cache of {info.Owner?.Path}: {U32( b, 12 )} records, next {S32( b, 16 )}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.HardLink or BlockKind.SoftLink:
				sb.Append( $"{( info.Kind == BlockKind.HardLink ? "Hard" : "Soft" )} link {info.Owner?.Path} to {info.Owner?.LinkTarget}, {Sum( info.ChecksumOk )}" );
				break;

			case BlockKind.Deleted:
				var header = info.Owner;
				// The block that is the deleted file's own header gets the header's fields. Any
				// other block of that file gets only its place in the file.
				sb.Append( header is null || header.HeaderBlock != block
					? $"Block {info.Sequence} of the deleted file \"{info.Owner?.Name}\""
					: $"File header of the deleted file \"{header.Name}\": {header.Size:N0} bytes, dated {header.Date:yyyy-MM-dd HH:mm}" );
				break;

			case BlockKind.Orphan:
				sb.Append( "Marked used in the bitmap, but no file or directory points to it" );
				break;

			case BlockKind.Free:
				sb.Append( "Free" );
				break;

			case BlockKind.OutsideFileSystem:
				sb.Append( "Beyond the 80 cylinders the filesystem uses" );
				break;

			default:
				sb.Append( "Not a DOS disk: the filesystem says nothing about this block" );
				break;
		}
	}

	// One labelled value; Ok carries whether it is right when the question has one.
	public readonly record struct Field( string Label, string Value, bool? Ok = null );

	// What the block's fields are, for the detail pane.
	public static List<Field> Fields( DiskAnalysis a, int block )
	{
		var info = a.Volume.Blocks[ block ];
		var b = a.Disk.Block( block );
		var fields = new List<Field> { new( "What", Short( a, block ) ) };

		if( a.Volume is FatVolume fat )
		{
			FatFields( fat, b, block, fields );
		}
		else if( a.Amiga is { } amiga )
		{
			AmigaFields( amiga, info, b, block, fields );
		}
		else if( a.Disk.IsCommodore )
		{
			CbmFields( a, block, fields );

			if( a.Volume is CbmVolume cbm )
			{
				CbmVolumeFields( cbm, b, block, fields );
			}
		}

		// The block's own checksum, where it has one.
		if( info.ChecksumOk is { } sum )
		{
			fields.Add( new( "Checksum", sum ? "right" : "wrong", sum ) );
		}

		// What the disk's own map says about the block: found free while something
		// owns it.
		if( info.BitmapFree is true && info.Kind is not ( BlockKind.Free or BlockKind.OutsideFileSystem ) )
		{
			fields.Add( new( a.Volume is FatVolume ? "FAT" : a.Volume is CbmVolume ? "BAM" : "Bitmap", "says free", false ) );
		}

		if( info.Claims.Count > 1 )
		{
			fields.Add( new( "Cross-linked", string.Join( ", ", info.Claims.Skip( 1 ).Select( c => c.Path ) ), false ) );
		}

		if( a.SectorViruses.TryGetValue( block, out var region ) )
		{
			fields.Add( new( "xvs", region, false ) );
		}

		// How the drive read it, where that matters.
		var sector = a.Disk.Sectors[ block ];

		if( sector.State is not ( SectorState.Good or SectorState.Unchecked ) )
		{
			// A sector that read differently on each try is neither right nor wrong, so Ok stays
			// null. Every other bad state is marked wrong.
			fields.Add( new( a.Disk.HasReadResults ? "Read" : "Image says", ReadText( sector ), sector.State != SectorState.Unstable ? false : null ) );
		}

		return fields;
	}

	// What a sector read found, as one phrase: the condition, and the DOS
	// error number where there is one.
	public static string ReadText( SectorRead sector )
	{
		string state = sector.State switch
		{
			SectorState.Missing => "not found",
			SectorState.HeaderChecksum => "header checksum wrong",
			SectorState.DataChecksum => "data checksum wrong",
			SectorState.Unstable => "differs between reads",
			SectorState.NoSync => "no sync on the track",
			SectorState.DataMissing => "data block not found",
			SectorState.IdMismatch => "disk ID differs",

			SectorState.RecordedError => sector.DosError is int code
				? Cbm1541.ErrorText( code )
				: $"error byte {sector.ErrorByte:X2}",

			_ => sector.State.ToString(),
		};

		// The DOS error number is added for any state that has one, including a recorded error
		// whose text already came from it.
		return sector.DosError is int number ? $"{state} · DOS error {number}" : state;
	}

	// A track-and-sector disk's sector: its place, its disk ID, and how its
	// header, its data and its error byte read.
	static void CbmFields( DiskAnalysis a, int block, List<Field> f )
	{
		var (track, head, sector) = a.Disk.Geometry.Position( block );
		var info = a.Disk.Sectors[ block ];

		// Commodore tracks are numbered from 1, so the 0-based track gets one added, as in
		// Position.
		f.Add( new( "Track", $"{track + 1}, sector {sector}" ) );

		if( info.HeaderId is { } id )
		{
			f.Add( new( "Disk ID", Cbm1541.ScreenIdText( id ), info.State == SectorState.IdMismatch ? false : null ) );
		}

		// The flux view's own checksums: what was read of this GCR sector on
		// this track, rather than what the image holds.
		var flux = a.Disk.Track( track, 0 )?.Hits
			.Where( h => h.Gcr && h.Track == track + 1 && h.Sector == sector )
			.ToList() ?? [];

		// The hit chosen is, in order: one whose header and data both check, then one whose header
		// checks, then any hit.
		if( ( flux.FirstOrDefault( h => h.HeaderOk && h.DataOk ) ?? flux.FirstOrDefault( h => h.HeaderOk ) ?? flux.FirstOrDefault() ) is { } hit )
		{
			f.Add( new( "Header checksum", Checksum( hit.HeaderChecksumStored, hit.HeaderChecksumComputed ), hit.HeaderOk ) );

			// Only a hit with all 256 data bytes has a data checksum to show.
			if( hit.Data.Length == 256 )
			{
				f.Add( new( "Data checksum", Checksum( hit.DataChecksumStored, hit.DataChecksumComputed ), hit.DataOk ) );
			}
			else
			{
				// A header found without a whole data block: the mark that was
				// there instead, if any.
				f.Add( new( "Data block", hit.DataMark is { } mark ? $"mark {mark:X2}, not a data block" : "not found", false ) );
			}
		}

		if( info.ErrorByte is { } code )
		{
			// An error byte of 0 or 1 means no error and is left unmarked. Anything higher is
			// marked wrong and names its DOS error where the code is listed.
			f.Add( new( "Error byte", $"{code:X2}" + ( code > 1 ? info.DosError is { } dos ? $" · DOS error {dos}" : " · not a listed code" : " · no error" ), code > 1 ? false : null ) );
		}
	}

	/// <summary>
	/// Shows the stored value, and adds the computed one only when the two differ.
	/// </summary>
	static string Checksum( uint stored, uint computed )
		=> stored == computed ? $"{stored:X2}" : $"{stored:X2}, should be {computed:X2}";

	// The Amiga block's own fields: a map's numbers and checksum, a header's
	// and a data block's links.
	static void AmigaFields( AmigaVolume v, BlockInfo info, ReadOnlySpan<byte> b, int block, List<Field> f )
	{
		switch( info.Kind )
		{
			case BlockKind.Boot when block == 0:
				f.Add( new( "Disk type", v.IsDos ? v.DosTypeName : "not DOS (" + Convert.ToHexString( b.Slice( 0, 4 ) ) + ")" ) );

				if( v.IsDos )
				{
					f.Add( new( "Checksum", v.BootChecksumOk ? "right" : "wrong", v.BootChecksumOk ) );
					f.Add( new( "Root pointer", U32( b, 8 ).ToString() ) );
				}
				break;

			case BlockKind.Root:
				f.Add( new( "Volume", Bstr( b, 432, 30 ) ) );
				f.Add( new( "Hash table", U32( b, 12 ).ToString() ) );
				f.Add( new( "Bitmap", U32( b, 312 ) == uint.MaxValue ? "valid" : "not valid", U32( b, 312 ) == uint.MaxValue ) );
				f.Add( new( "Bitmap block", U32( b, 316 ).ToString() ) );
				break;

			case BlockKind.Directory:
				f.Add( new( "Name", Bstr( b, 432, 30 ) ) );
				f.Add( new( "Parent", S32( b, 500 ).ToString() ) );
				f.Add( new( "Hash chain", S32( b, 496 ).ToString() ) );
				break;

			case BlockKind.FileHeader:
				f.Add( new( "Size", $"{U32( b, 324 ):N0} bytes" ) );
				f.Add( new( "Blocks here", S32( b, 8 ).ToString() ) );
				f.Add( new( "First data", S32( b, 16 ).ToString() ) );
				f.Add( new( "Extension", S32( b, 504 ).ToString() ) );
				f.Add( new( "Parent", S32( b, 500 ).ToString() ) );
				break;

			case BlockKind.FileExtension:
				f.Add( new( "Blocks listed", S32( b, 8 ).ToString() ) );
				f.Add( new( "File", S32( b, 500 ).ToString() ) );
				f.Add( new( "Next extension", S32( b, 504 ).ToString() ) );
				break;

			// Same order as in DecodeAmiga: OFS data first, and FFS data falls out of the switch
			// with no fields.
			case BlockKind.Data when !v.IsFfs:
				f.Add( new( "Header", S32( b, 4 ).ToString() ) );
				f.Add( new( "Number", S32( b, 8 ).ToString() ) );
				f.Add( new( "Bytes", U32( b, 12 ).ToString() ) );
				f.Add( new( "Next", S32( b, 16 ).ToString() ) );
				break;

			case BlockKind.DirectoryCache:
				f.Add( new( "Records", U32( b, 12 ).ToString() ) );
				f.Add( new( "Next", S32( b, 16 ).ToString() ) );
				break;
		}
	}

	// Where the next block of this block's chain lies: an Amiga file's data and
	// extension blocks, a Commodore sector's link, a FAT file's clusters and
	// directory's. Null where there is none.
	public static int? NextInFile( DiskAnalysis a, int block )
	{
		// A Commodore chain is followed by the link in the sector itself, not by the owner's block
		// list.
		if( a.Volume is CbmVolume cbm )
		{
			return CbmNext( cbm, block );
		}

		var info = a.Volume.Blocks[ block ];

		if( info.Owner is not { } e )
		{
			return null;
		}

		// A file header, or the header of a deleted file, leads to its first data block. A file
		// with no data blocks has none.
		if( info.Kind == BlockKind.FileHeader || ( info.Kind == BlockKind.Deleted && e.HeaderBlock == block ) )
		{
			return e.DataBlocks.Count > 0 ? e.DataBlocks[ 0 ] : null;
		}

		// && binds tighter than ||, so a FAT directory's clusters join data and deleted blocks
		// here. Sequence counts from 1, so DataBlocks[Sequence] is the block after this one.
		// Sequence 1 gives DataBlocks[1]. The last block, and a Sequence of 0, give no next block.
		if( ( info.Kind is BlockKind.Data or BlockKind.Deleted || e.Fat && info.Kind == BlockKind.Directory ) && info.Sequence > 0 )
		{
			return info.Sequence < e.DataBlocks.Count ? e.DataBlocks[ info.Sequence ] : null;
		}

		if( info.Kind == BlockKind.FileExtension )
		{
			int i = e.ExtensionBlocks.IndexOf( block );

			return i + 1 < e.ExtensionBlocks.Count ? e.ExtensionBlocks[ i + 1 ] : null;
		}

		return null;
	}

	// How a Commodore entry is named in these sentences: its screen name in quotes,
	// or nothing where there is no entry.
	static string Quoted( DiskEntry? e ) => e is not null ? "\"" + e.Shown + "\"" : "";

	// What a Commodore block is to the disk's own rules: a directory sector, a data block,
	// a partition sector, or one of the blocks the disk keeps to map itself.
	static string CbmShort( CbmVolume v, int block )
	{
		var info = v.Blocks[ block ];

		if( !v.HasFileSystem )
		{
			return v.FileSystemName;
		}

		var owner = info.Owner;
		var file = owner is null ? null : v.FileOf( owner );

		// The sector's role is tried first. Only a sector with no role listed here is named by its
		// Kind.
		return v.Roles[ block ] switch
		{
			CbmRole.Bam => BamName( v, block, owner ),
			CbmRole.Header => owner is null ? "header" : "header of " + Quoted( owner ),
			CbmRole.Reserved => "track 53, kept for the BAM",
			CbmRole.Directory => (owner is null || owner == v.Root ? "directory" : "directory of " + Quoted( owner ))
				+ $", sector {info.Sequence} of {v.DirectoryChainOf( owner ?? v.Root ).Count}",
			CbmRole.GeosBorder => "GEOS border sector",
			CbmRole.Data => file is { IsVlir: true }
				? $"{Quoted( owner )} block {info.Sequence} of {owner!.DataBlocks.Count}, record {RecordOf( file, block )}"
				: $"{Quoted( owner )} block {info.Sequence} of {owner!.DataBlocks.Count}",
			CbmRole.SideSector => $"side sector {info.Sequence - 1} of {Quoted( owner )}",
			CbmRole.SuperSideSector => "super side sector of " + Quoted( owner ),
			CbmRole.Partition => $"partition {Quoted( owner )}, sector {info.Sequence} of {owner!.DataBlocks.Count}",
			CbmRole.GeosInfo => "GEOS info block of " + Quoted( owner ),
			CbmRole.VlirIndex => "VLIR record block of " + Quoted( owner ),

			_ => info.Kind switch
			{
				BlockKind.Deleted => $"scratched file {Quoted( owner )}, block {info.Sequence}",
				BlockKind.Orphan => "used but owned by nothing",
				BlockKind.Free => "free",
				BlockKind.OutsideFileSystem => "outside the BAM",
				BlockKind.Unknown => "its BAM sector does not read",
				_ => v.FileSystemName,
			},
		};
	}

	// Which BAM sector this is: the header's own, the second side's on a drive
	// other than the 1581, or one of the 1581's two halves, counted from its
	// directory's header.
	static string BamName( CbmVolume v, int block, DiskEntry? owner )
	{
		if( block == v.HeaderBlock )
		{
			return "BAM";
		}

		// On any drive but the 1581, a BAM sector other than the header's is the second side's.
		if( v.Drive != CommodoreDrive.C1581 )
		{
			return "BAM, tracks 36–70";
		}

		// The 1581's two BAM blocks lie after its subdirectory's header on the disk.
		int first = owner is not null ? v.SubdirectoryOf( owner )?.FirstBlock ?? v.HeaderBlock : v.HeaderBlock;

		string which = block - first == 1 ? "tracks 1–40" : "tracks 41–80";

		return owner is not null ? "BAM of " + Quoted( owner ) + ", " + which : "BAM, " + which;
	}

	// The subdirectory of the block's owner, where it has one.
	static CbmSubdirectory? SubOf( CbmVolume v, int block )
		=> v.Blocks[ block ].Owner is { } o ? v.SubdirectoryOf( o ) : null;

	// The index of the VLIR record that holds the block, or -1.
	static int RecordOf( CbmFile f, int block )
		=> f.Records.FindIndex( r => r?.Contains( block ) ?? false );

	// Where a block's link string points, or that it is the last sector of its chain and
	// how full it is.
	static string LinkText( CbmVolume v, int block )
	{
		var (idx, byts) = v.Link( block );

		// A track of 0 ends the chain, and the second byte then gives the last byte used. A link
		// is only named as a place when the volume holds that track and sector.
		return idx != 0
			? v.Holds( idx, byts )
				? $"next {idx}/{byts}"
				: $"next {idx}/{byts}, not on the disk"
			: $"last sector: {Math.Max( 0, byts - 1 )} bytes used";
	}

	// A sentence's first letter made a capital.
	static string Capitalised( string s ) => char.ToUpper( s[ 0 ] ) + s.Substring( 1 );

	// What a block holds to the Commodore disk's own tools: the directory's entries,
	// the BAM's bitmaps, a file's link.
	static string CbmDecode( CbmVolume v, ReadOnlySpan<byte> b, int block )
	{
		var info = v.Blocks[ block ];
		string what = CbmShort( v, block );

		if( !v.HasFileSystem )
		{
			return what;
		}

		// The link is only read from a sector that reads.
		string link = v.Readable( block ) ? " · " + LinkText( v, block ) : "";

		switch( v.Roles[ block ] )
		{
			// The when applies to both roles. The header block gets the whole disk summary, so
			// this case must come before the plain Bam and Header cases.
			case CbmRole.Bam or CbmRole.Header when block == v.HeaderBlock && v.Header is not null:
				return $"{( v.Roles[ block ] == CbmRole.Header ? "Header" : "BAM" )}: disk \"{v.ScreenName}\", ID {v.ScreenIdText}, DOS type {v.DosType}, version {v.DosVersion:X2}, "
					+ $"directory at {v.DirectoryLink.Item1}/{v.DirectoryLink.Item2}, {v.BlocksFree} blocks free"
					+ ( v.Drive == CommodoreDrive.C1571 ? v.DoubleSided ? ", double-sided" : ", single-sided" : "" )
					+ ( v.ExtendedBam is { } extended ? ", " + extended + " BAM for tracks 36–40" : "" )
					+ ( v.GeosSignature is { } geos ? ", \"" + geos + "\"" : "" );

			case CbmRole.Bam:
				// Only the 1581's BAM blocks hold free counts and a disk ID, at bytes 4 and 5.
				// Other drives' second BAM holds bitmaps only.
				return v.Drive == CommodoreDrive.C1581
					? $"{Capitalised( what )}: free counts and bitmaps, ID {Cbm1541.ScreenIdText( b.Slice( 4, 2 ) )}{link}"
					: $"{Capitalised( what )}: their bitmaps, three bytes a track";

			case CbmRole.Header when SubOf( v, block ) is { } sub:
				return $"Header of {Quoted( info.Owner )}: \"{sub.ScreenName}\", ID {Cbm1541.ScreenIdText( sub.IdBytes )}, "
					+ $"DOS type {sub.DosType}, version {sub.DosVersion:X2}, directory at {sub.DirectoryLink.Item1}/{sub.DirectoryLink.Item2}, {sub.BlocksFree} blocks free";

			case CbmRole.Reserved:
				return "Track 53, kept for the BAM as track 18 is on side 0";

			case CbmRole.SuperSideSector:
				return $"Super side sector of {Quoted( info.Owner )}: {SideGroups( b )} group{( SideGroups( b ) == 1 ? "" : "s" )} of side sectors{link}";

			case CbmRole.Partition:
				return Capitalised( what );

			case CbmRole.Directory or CbmRole.GeosBorder:
				return $"{Capitalised( what )}: {EntryCountText( b )}{link}";

			case CbmRole.SideSector:
				// The side sector's own number is at byte 2, and the record length is at byte 3.
				return $"Side sector {b[ 2 ]} of {Quoted( info.Owner )}, record length {b[ 3 ]}{link}";

			case CbmRole.GeosInfo:
				return $"GEOS info block of {Quoted( info.Owner )}: class \"{GeosText( b, 77, 20 )}\", author \"{GeosText( b, 97, 20 )}\"";

			case CbmRole.VlirIndex:
				return $"VLIR record block of {Quoted( info.Owner )}: {VlirCount( b )} records";

			// The when applies to both roles. A None or Data sector whose Kind is neither Data nor
			// Deleted falls through to the Kind switch below.
			case CbmRole.None or CbmRole.Data when info.Kind is BlockKind.Data or BlockKind.Deleted:
				return $"{Capitalised( what )}{link}";
		}

		// Roles with no case above, and sectors the previous case turned down, are named by what
		// the BAM made of them.
		return info.Kind switch
		{
			BlockKind.Orphan => "Marked used in the BAM, but no file or directory points to it",
			BlockKind.Free => "Free in the BAM",
			BlockKind.OutsideFileSystem => $"Beyond the {v.BamTracks} tracks the BAM covers",
			_ => what,
		};
	}

	// The count cells for one sector of eight directory entries: how many files are kept
	// (a type byte that is not zero), how many are scratched (type zero, but something
	// left in the entry), and how many are unused (the entry all zeros).
	static (int Used, int Scratched, int Unused) EntryCounts( ReadOnlySpan<byte> b )
	{
		int used = 0, scratched = 0, unused = 0;

		// Each 32-byte cell is one entry, so a 256-byte sector gives eight, and a short tail is
		// skipped. The first two bytes of each cell are left out of both tests.
		for( int at = 0; at + 32 <= b.Length; at += 32 )
		{
			if( b[ at + 2 ] != 0 )
			{
				used++;
			}
			else if( b.Slice( at + 2, 30 ).IndexOfAnyExcept( ( byte )0 ) >= 0 )
			{
				scratched++;
			}
			else
			{
				unused++;
			}
		}

		return (used, scratched, unused);
	}

	// The count line for one sector's entries.
	static string EntryCountText( ReadOnlySpan<byte> b )
	{
		var (used, scratched, unused) = EntryCounts( b );

		return $"{used} files, {scratched} scratched, {unused} unused";
	}

	// A GEOS field, up to its zero byte, with anything that is not printable
	// ASCII shown as a dot.
	static string GeosText( ReadOnlySpan<byte> b, int at, int max )
	{
		var f = b.Slice( at, max );
		// The field ends at its first zero byte, or runs the whole max bytes when it has none.
		int zero = f.IndexOf( ( byte )0 );

		if( zero >= 0 )
		{
			f = f.Slice( 0, zero );
		}

		// Bytes 32 to 126 stand as characters; every other byte shows as a dot.
		return new string( f.ToArray().Select( c => c is >= 32 and < 127 ? ( char )c : '.' ).ToArray() );
	}

	// The groups a super side sector holds, counted up to the zero that ends
	// the list.
	static int SideGroups( ReadOnlySpan<byte> b )
	{
		int groups = 0;

		// The pairs start at byte 3, and a zero first byte ends the list. 126 pairs is both the
		// cap and as many as fit after byte 3 in 256 bytes.
		for( int at = 3; at + 1 < b.Length && groups < 126 && b[ at ] != 0; groups++, at += 2 )
		{
		}

		return groups;
	}

	// The VLIR records an index block lists, counted up to the first record
	// that is all zeros.
	static int VlirCount( ReadOnlySpan<byte> b )
	{
		int count = 0;

		// Pairs start at byte 2. A pair counts while either byte is not zero, and the first 00 00
		// ends the count.
		for( int at = 2; at + 1 < b.Length && ( b[ at ] != 0 || b[ at + 1 ] != 0 ); at += 2 )
		{
			count++;
		}

		return count;
	}

	// Where a sector's link points: sectors outside a file, sectors that do not read,
	// and the single sectors (BAM, header, GEOS info, VLIR index, partition, reserved)
	// point at nothing, as do the last sector of a chain and a link off the disk.
	static int? CbmNext( CbmVolume v, int block )
	{
		// Sectors with these roles are single sectors, so they get no next block whatever their
		// first two bytes hold.
		if( v.Blocks[ block ].Owner is null || !v.Readable( block ) || v.Roles[ block ] is CbmRole.Bam or CbmRole.GeosInfo or CbmRole.VlirIndex or CbmRole.Header or CbmRole.Partition or CbmRole.Reserved )
		{
			return null;
		}

		var (idx, byts) = v.Link( block );

		// A link to a track and sector the volume does not hold is treated like the end of the
		// chain.
		return idx != 0 && v.Holds( idx, byts ) ? v.Block( idx, byts ) : null;
	}

	// Why a sector has no next sector to follow, as one sentence.
	public static string CbmNoNext( CbmVolume v, int block )
	{
		string ts = v.Ts( block );

		if( v.Blocks[ block ].Owner is null )
		{
			return $"{ts} is not part of a file";
		}

		if( !v.Readable( block ) )
		{
			return $"{ts} does not read: its link is not known";
		}

		if( v.Roles[ block ] == CbmRole.Partition )
		{
			return $"{ts} is a sector of a partition, whose sectors are not linked";
		}

		if( v.Roles[ block ] is CbmRole.Bam or CbmRole.GeosInfo or CbmRole.VlirIndex or CbmRole.Header )
		{
			return $"{ts} is a single sector, linked to nothing";
		}

		var (idx, byts) = v.Link( block );

		return idx != 0 ? $"{ts} links to {idx}/{byts}, which is not on the disk" : $"{ts} is the last sector of its chain";
	}

	// What a block is to the FAT filesystem's own rules: a directory sector, a data
	// block, a bad cluster, or not part of one.
	static string FatShort( FatVolume v, int block )
	{
		var info = v.Blocks[ block ];

		if( !v.HasFileSystem )
		{
			return v.Boot is not null
				? v.FileSystemName + ": the filesystem says nothing about it"
				: "not a FAT disk";
		}

		var boot = v.Boot!;
		var who = info.Owner is { Path.Length: > 0 } o ? o.Path : "the volume";
		// A block outside the data area has no cluster, so its text is empty.
		var cluster = v.ClusterOf( block ) is { } c ? $"cluster {c}" : "";

		return info.Kind switch
		{
			BlockKind.Boot => block == 0 ? "boot sector" : $"reserved sector {block + 1} of {boot.ReservedSectors}",
			BlockKind.Fat => FatSectorName( boot, block ),
			BlockKind.Root => $"root directory, sector {block - boot.FirstRootSector + 1} of {boot.RootDirectorySectors}",
			BlockKind.Directory => "directory " + who + ", " + cluster,
			BlockKind.Data => $"{who}, {cluster}, sector {info.Sequence} of {info.Owner?.DataBlocks.Count}",
			BlockKind.Bad => "bad " + cluster,
			BlockKind.Deleted => "deleted file " + info.Owner?.Name + ", " + cluster,
			BlockKind.Orphan => "lost " + cluster + ": marked used, owned by nothing",
			BlockKind.Free => "free, " + cluster,
			BlockKind.OutsideFileSystem => "outside the filesystem",
			_ => "not a FAT12 disk",
		};
	}

	// Which of the FAT's copies a sector is, and where in it.
	static string FatSectorName( FatBootSector boot, int block )
	{
		int offset = block - boot.FirstFatSector;

		// The offset into the FAT area is split into a copy and a sector within it. With 9 sectors
		// a FAT, an offset of 11 gives copy 2, sector 3.
		return $"FAT copy {offset / boot.SectorsPerFat + 1} of {boot.FatCount}, sector {offset % boot.SectorsPerFat + 1} of {boot.SectorsPerFat}";
	}

	// The clusters whose entries a sector of the FAT holds.
	static (int First, int Last)? FatSectorClusters( FatVolume v, int block )
	{
		var boot = v.Boot!;
		// Taken modulo SectorsPerFat, so the same sector of every FAT copy maps to the same
		// clusters.
		int sector = ( block - boot.FirstFatSector ) % boot.SectorsPerFat;
		// FAT12 entries take one and a half bytes, so cluster n's entry starts at byte n*3/2 of
		// the FAT. This gives the first cluster whose entry starts in this sector and the last one
		// that starts before the next. Sector 0 gives clusters 0–341 and sector 1 gives 342–682.
		// Cluster 341 starts at byte 511 and runs into sector 1, but it is counted in sector 0,
		// where it starts.
		int first = ( 2 * sector * SectorBytes + 2 ) / 3;
		int last = ( 2 * ( sector + 1 ) * SectorBytes + 2 ) / 3 - 1;

		// Cluster numbers start at 2, so the last real cluster is Clusters + 1. If first has
		// passed it, the sector holds no entry that is used, and the result is null.
		last = Math.Min( last, v.Clusters + 1 );

		return first <= last ? (first, last) : null;
	}

	// A 512-byte directory sector's cells, by the directories' own rules: live entries
	// (a first byte that is not zero or the deleted mark, and not a long-name part),
	// long-name parts, deleted entries, and unused entries from the first zero on.
	static (int Files, int LongNameParts, int Deleted, int Unused) DirectoryCounts( ReadOnlySpan<byte> b )
	{
		int files = 0, parts = 0, deleted = 0, unused = 0;
		bool end = false;

		for( int at = 0; at + 32 <= b.Length; at += 32 )
		{
			// Once an entry with a zero first byte is seen, every later entry counts as unused,
			// even if it holds data. The flag keeps that true for the rest of the sector.
			if( end || b[ at ] == 0 )
			{
				end = true;
				unused++;
			}
			else if( b[ at + 11 ] == 0x0F )
			{
				parts++;
			}
			else if( b[ at ] == 0xE5 )
			{
				deleted++;
			}
			else
			{
				files++;
			}
		}

		return (files, parts, deleted, unused);
	}

	// The four cells as one line, in the directory blocks' own order.
	static string DirectoryText( ReadOnlySpan<byte> b )
	{
		var (files, parts, deleted, unused) = DirectoryCounts( b );

		return $"{files} entries, {parts} long-name parts, {deleted} deleted, {unused} unused";
	}

	// What a block holds to the FAT filesystem's own rules: a directory sector's counts
	// of entries, a cluster's number and FAT entry, the clusters a FAT sector holds the
	// entries of, boot sector fields.
	static string FatDecode( FatVolume v, ReadOnlySpan<byte> b, int block )
	{
		var info = v.Blocks[ block ];

		if( !v.HasFileSystem )
		{
			return v.Boot is not null
				? v.FileSystemName + ": the filesystem says nothing about this sector"
				: "Not a FAT disk: the filesystem says nothing about this sector";
		}

		var boot = v.Boot!;
		var number = v.ClusterOf( block );
		// Only a block inside a cluster has a FAT entry to show.
		var cluster = number is { } c ? "FAT entry: " + v.FatEntryText( c ) : "";

		switch( info.Kind )
		{
			case BlockKind.Boot when block == 0:
				return $"Boot sector: OEM name \"{boot.OemName}\", {boot.BytesPerSector} bytes a sector, {boot.SectorsPerCluster} a cluster, "
					+ $"{boot.ReservedSectors} reserved, {boot.FatCount} FATs of {boot.SectorsPerFat} sectors, {boot.RootEntries} root entries, "
					+ $"{boot.TotalSectors:N0} sectors, media {boot.Media:X2}, {boot.SectorsPerTrack} a track, {boot.Heads} sides"
					+ ( v.SerialText is { } sn ? $", serial {sn}" : "" )
					+ ( boot.Label is { } l ? $", label \"{l}\"" : "" )
					+ ", " + ( boot.HasBootMark ? "55 AA mark" : "no 55 AA mark" )
					+ $", Atari checksum {FatBootSector.AtariChecksum( b ):X4} ({( boot.AtariBootable ? "bootable" : "not bootable" )})";

			case BlockKind.Boot:
				return $"Reserved sector {block + 1} of {boot.ReservedSectors}";

			case BlockKind.Fat:
				return $"{FatSectorName( boot, block )}: " + ( FatSectorClusters( v, block ) is (int first, int last)
					   ? $"entries for clusters {first}–{last}"
						 + ( v.FatDifferences.Any( d => d >= first && d <= last ) ? ", which differ between the copies" : "" )
					   : "past the last cluster's entry" );

			case BlockKind.Root:
				return $"Root directory, sector {block - boot.FirstRootSector + 1} of {boot.RootDirectorySectors}: {DirectoryText( b )}";

			case BlockKind.Directory:
				return $"Directory {info.Owner?.Path}, cluster {number}: {DirectoryText( b )} · {cluster}";

			case BlockKind.Data:
				return $"{info.Owner?.Path}: cluster {number}, sector {info.Sequence} of {info.Owner?.DataBlocks.Count} · {cluster}";

			case BlockKind.Bad:
				return $"Cluster {number}: the FAT marks it bad";

			case BlockKind.Deleted:
				return $"Cluster {number} of the deleted file \"{info.Owner?.Name}\", read as if unfragmented · {cluster}";

			case BlockKind.Orphan:
				return $"Cluster {number}: marked used in the FAT, but no file or directory points to it · {cluster}";

			case BlockKind.Free:
				return number is not null ? $"Free: cluster {number}" : "Free";

			case BlockKind.OutsideFileSystem:
				return $"Beyond the {boot.TotalSectors:N0} sectors the boot sector gives";

			default:
				return "The filesystem says nothing about this sector";
		}
	}

	// A block's numbered fields to the FAT filesystem's own rules: a boot sector's
	// geometry, a directory sector's four cells, a FAT sector's clusters, a cluster's
	// number and entry.
	static void FatFields( FatVolume v, ReadOnlySpan<byte> b, int block, List<Field> f )
	{
		if( !v.HasFileSystem )
		{
			return;
		}

		var boot = v.Boot!;
		var info = v.Blocks[ block ];

		switch( info.Kind )
		{
			case BlockKind.Boot when block == 0:
				// An empty OEM name shows as a dash.
				f.Add( new( "OEM name", boot.OemName.Length > 0 ? boot.OemName : "–" ) );
				f.Add( new( "Sector", $"{boot.BytesPerSector} bytes" ) );
				f.Add( new( "Cluster", $"{boot.SectorsPerCluster} sector{( boot.SectorsPerCluster == 1 ? "" : "s" )}" ) );
				f.Add( new( "Reserved", boot.ReservedSectors.ToString() ) );
				f.Add( new( "FATs", $"{boot.FatCount} of {boot.SectorsPerFat} sectors" ) );
				f.Add( new( "Root entries", boot.RootEntries.ToString() ) );
				f.Add( new( "Sectors", boot.TotalSectors.ToString( "N0" ) ) );
				f.Add( new( "Media", boot.Media.ToString( "X2" ) ) );
				f.Add( new( "Layout", $"{boot.SectorsPerTrack} a track, {boot.Heads} sides" ) );
				f.Add( new( "Serial", v.SerialText ?? "–" ) );
				f.Add( new( "Label", boot.Label ?? "–" ) );
				// A missing 55 AA mark is shown without being marked wrong; only a present one is
				// marked right.
				f.Add( new( "55 AA mark", boot.HasBootMark ? "there" : "not there", boot.HasBootMark ? true : null ) );
				f.Add( new( "Atari", boot.AtariBootable ? "bootable" : "not bootable" ) );
				break;

			case BlockKind.Fat:
				f.Add( new( "Clusters", FatSectorClusters( v, block ) is (int first, int last) ? $"{first}–{last}" : "past the last" ) );

				if( FatSectorClusters( v, block ) is (int lo, int hi) && v.FatDifferences.Any( d => d >= lo && d <= hi ) )
				{
					f.Add( new( "Copies", "differ here", false ) );
				}
				break;

			case BlockKind.Root or BlockKind.Directory:
				var (files, parts, deleted, unused) = DirectoryCounts( b );
				f.Add( new( "Entries", files.ToString() ) );
				f.Add( new( "Long-name parts", parts.ToString() ) );
				f.Add( new( "Deleted", deleted.ToString() ) );
				f.Add( new( "Unused", unused.ToString() ) );
				break;
		}

		if( v.ClusterOf( block ) is { } c )
		{
			f.Add( new( "Cluster", c.ToString() ) );
			f.Add( new( "FAT entry", v.FatEntryText( c ) ) );
		}
	}

}
