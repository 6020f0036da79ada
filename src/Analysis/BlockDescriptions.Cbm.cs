using DiskAnalyzer.Volumes;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;

namespace DiskAnalyzer.Analysis;

public static partial class BlockDescriptions
{

	// A Commodore block's own fields to the disk's own rules, as CbmDecode tells them in one
	// line: the header's disk fields, a directory sector's entry counts, a side sector's
	// numbers, a GEOS block's, and the link of a sector in a chain.
	static void CbmVolumeFields( CbmVolume v, ReadOnlySpan<byte> b, int block, List<Field> f )
	{
		if( !v.HasFileSystem )
		{
			return;
		}

		var info = v.Blocks[ block ];

		switch( v.Roles[ block ] )
		{
			// As in CbmDecode, the header block's case comes before the plain Bam and Header ones.
			case CbmRole.Bam or CbmRole.Header when block == v.HeaderBlock && v.Header is not null:
				f.Add( new( "Disk name", v.ScreenName ) );
				f.Add( new( "ID", v.ScreenIdText ) );
				f.Add( new( "DOS type", $"{v.DosType}, version {v.DosVersion:X2}" ) );
				f.Add( new( "Directory", $"{v.DirectoryLink.Item1}/{v.DirectoryLink.Item2}" ) );
				f.Add( new( "Blocks free", v.BlocksFree.ToString() ) );

				if( v.Drive == CommodoreDrive.C1571 )
				{
					f.Add( new( "Sides", v.DoubleSided ? "double-sided" : "single-sided" ) );
				}

				if( v.ExtendedBam is { } extended )
				{
					f.Add( new( "Tracks 36–40", extended + " BAM" ) );
				}

				if( v.GeosSignature is { } geos )
				{
					f.Add( new( "GEOS", geos ) );
				}
				return;

			// Only the 1581's BAM blocks hold a disk ID and a link; other drives' second BAM
			// holds bitmaps only.
			case CbmRole.Bam when v.Drive == CommodoreDrive.C1581:
				f.Add( new( "ID", Cbm1541.ScreenIdText( b.Slice( 4, 2 ) ) ) );
				break;

			case CbmRole.Bam:
				return;

			case CbmRole.Header when SubOf( v, block ) is { } sub:
				f.Add( new( "Name", sub.ScreenName ) );
				f.Add( new( "ID", Cbm1541.ScreenIdText( sub.IdBytes ) ) );
				f.Add( new( "DOS type", $"{sub.DosType}, version {sub.DosVersion:X2}" ) );
				f.Add( new( "Directory", $"{sub.DirectoryLink.Item1}/{sub.DirectoryLink.Item2}" ) );
				f.Add( new( "Blocks free", sub.BlocksFree.ToString() ) );
				return;

			case CbmRole.SuperSideSector:
				f.Add( new( "Groups", SideGroups( b ).ToString() ) );
				break;

			case CbmRole.Directory or CbmRole.GeosBorder:
				var (used, scratched, unused) = EntryCounts( b );
				f.Add( new( "Files", used.ToString() ) );
				f.Add( new( "Scratched", scratched.ToString() ) );
				f.Add( new( "Unused", unused.ToString() ) );
				break;

			case CbmRole.SideSector:
				// The side sector's own number is at byte 2, and the record length is at byte 3.
				f.Add( new( "Side sector", b[ 2 ].ToString() ) );
				f.Add( new( "Record length", b[ 3 ].ToString() ) );
				break;

			case CbmRole.GeosInfo:
				f.Add( new( "Class", GeosText( b, 77, 20 ) ) );
				f.Add( new( "Author", GeosText( b, 97, 20 ) ) );
				return;

			case CbmRole.VlirIndex:
				f.Add( new( "Records", VlirCount( b ).ToString() ) );
				return;

			case CbmRole.None or CbmRole.Data when info.Kind is BlockKind.Data or BlockKind.Deleted:
				if( info.Owner is { } owner && v.FileOf( owner ) is { IsVlir: true } file )
				{
					f.Add( new( "Record", RecordOf( file, block ).ToString() ) );
				}
				break;

			default:
				return;
		}

		// The link is only read from a sector that reads; one to a place off the disk is wrong.
		if( v.Readable( block ) )
		{
			var (track, sector) = v.Link( block );
			f.Add( new( "Link", LinkText( v, block ), track != 0 && !v.Holds( track, sector ) ? false : null ) );
		}
	}

}
