/*
 * Tests the viewer-side parsers: AmigaGuide text, IFF ILBM pictures, hunk load files with the
 * 68000 disassembler, and the CBM block fields. Most inputs are built in memory by small helpers:
 * Latin1 and Guide for guide text, Form, Long and Bmhd for IFF files, and Longs for hunk files.
 * Each is handed straight to a static parse or decode call. CbmFieldsTests instead writes a D64
 * into a temporary folder, runs the full DiskAnalysis over it and reads back per-block labels
 * through BlockDescriptions. The broken-input theories pin the exact exception type and, for
 * pictures, the exact message.
 */
using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Amiga.Formats;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Amiga.Hunks;
using DiskAnalyzer.Emulation.M68k;
using Xunit;

namespace DiskAnalyzer.Tests;

public class ViewerTests
{
	/// <summary>
	/// Latin1 maps each char below 256 to one byte, so guide text and embedded files reach the
	/// parser byte for byte.
	/// </summary>
	static byte[] Latin1( string s ) => Encoding.Latin1.GetBytes( s );

	static AmigaGuide Guide( string text, Func<string, byte[]?>? resolve = null )
		=> AmigaGuide.Parse( Latin1( text ), resolve ?? ( _ => null ) );

	[Fact]
	public void GuideParsesNodesParagraphsAndRuns()
	{
		// The first node mixes LF and CRLF line ends and holds a bold run and a link with a line
		// number; the second turns on @smartwrap, has a blank line between two paragraphs and
		// escapes an @ with a backslash.
		byte[] data = Latin1( "@database test\n@index other\n@node main \"Main page\"\nHello @{b}world@{ub}!\r\nSee @{\"the other\" link other 2}.\n@endnode\n"
			+ "@node other\n@smartwrap\nFirst line\njoined.\n\nSecond \\@ paragraph.\n@endnode\n" );

		Assert.True( AmigaGuide.IsGuide( data ) );
		var guide = AmigaGuide.Parse( data, _ => null );

		Assert.Equal( ["main", "other"], guide.Nodes.Select( n => n.Name ) );
		Assert.Same( guide.Nodes[ 0 ], guide.Main );
		// @index names "other", so GlobalIndex resolves through Find to the second node.
		Assert.Same( guide.Nodes[ 1 ], guide.Find( guide.GlobalIndex ) );
		Assert.Null( guide.Find( null ) );
		Assert.Equal( "Main page", guide.Main!.Title );

		var main = guide.Main.Paragraphs;
		Assert.Equal( 2, main.Count );
		Assert.All( main, p => Assert.False( p.Wrap ) );
		Assert.Equal( [("Hello ", false), ("world", true), ("!", false)], main[ 0 ].Runs.Select( r => (r.Text, r.Bold) ) );
		var link = main[ 1 ].Runs[ 1 ];
		Assert.Equal( ("the other", GuideLinkKind.Node, "other", 2), (link.Text, link.Link, link.Target, link.TargetLine) );
		Assert.Equal( 1, main[ 1 ].SourceLine );

		// Find matches node names case-insensitively, and a node with no title string takes its
		// name as title.
		var other = guide.Find( "OTHER" )!;
		Assert.Equal( "other", other.Title );
		Assert.Equal( ["First line joined.", "Second @ paragraph."], other.Paragraphs.Select( p => string.Concat( p.Runs.Select( r => r.Text ) ) ) );
		Assert.Equal( [1, 4], other.Paragraphs.Select( p => p.SourceLine ) );
		Assert.All( other.Paragraphs, p => Assert.True( p.Wrap ) );
	}

	[Theory]
	[InlineData( "@{\"Go\" link \"docs/intro.guide/main\"}", GuideLinkKind.Node, "docs/intro.guide/main" )]
	[InlineData( "@{\"Go\" ALINK Part 7}", GuideLinkKind.Node, "Part" )]
	[InlineData( "@{\"Go\" system \"run prog\"}", GuideLinkKind.Inert, "system \"run prog\"" )]
	[InlineData( "@{\"Go\" rx script.rexx}", GuideLinkKind.Inert, "rx script.rexx" )]
	public void GuideLinksAreFollowableOrInert( string line, GuideLinkKind kind, string target )
	{
		// Each case wraps one link line in a minimal database, and the link is the first run of
		// the first paragraph.
		var run = Guide( "@database\n@node main\n" + line + "\n" ).Main!.Paragraphs[ 0 ].Runs[ 0 ];

		Assert.Equal( ("Go", kind, target), (run.Text, run.Link, run.Target) );
	}

	[Fact]
	public void GuideParagraphSettingsAndEmbeddedText()
	{
		// The first text line sets centre alignment, indent 2, first-line indent -1 and italics;
		// "plain" inherits the paragraph settings; @{pard} resets them; @embed pulls part.txt
		// through the resolver; @node next closes main.
		var node = Guide( "@database\n@node main\n@{jcenter}@{lindent 2}@{pari -1}@{i}Title\nplain\n@{pard}@{embed}\n@embed part.txt\n@node next\n",
			name => name == "part.txt" ? Latin1( "a @{b} b\n" ) : null ).Main!;

		var p = node.Paragraphs;
		Assert.Equal( (GuideAlign.Center, 2, -1, true), (p[ 0 ].Align, p[ 0 ].LeftIndent, p[ 0 ].FirstLineIndent, p[ 0 ].Runs[ 0 ].Italic) );
		Assert.Equal( (GuideAlign.Center, 2), (p[ 1 ].Align, p[ 1 ].LeftIndent) );
		// The line holding only @{pard}@{embed} still yields a paragraph, but one with no runs.
		Assert.Equal( (GuideAlign.Left, 0, 0), (p[ 2 ].Align, p[ 2 ].LeftIndent, p[ 2 ].Runs.Count) );
		// Embedded text is taken as typed, commands and all, and a node left open ends at the next.
		Assert.Equal( "a @{b} b", p[ 3 ].Runs[ 0 ].Text );
		Assert.Equal( 4, p.Count );
		// Without a leading @database the data is not recognised as a guide.
		Assert.False( AmigaGuide.IsGuide( Latin1( "@node main\n" ) ) );
	}

	/// <summary>An IFF file: FORM ILBM around the given chunks, each padded to an even length.</summary>
	static byte[] Form( params (string Id, byte[] Data)[] chunks )
	{
		// The FORM size counts the ILBM type id and every chunk header, payload and pad byte.
		var body = new List<byte>( Encoding.ASCII.GetBytes( "ILBM" ) );

		foreach( var (id, data) in chunks )
		{
			body.AddRange( Encoding.ASCII.GetBytes( id ) );
			body.AddRange( Long( ( uint )data.Length ) );
			body.AddRange( data );

			// A pad byte follows an odd-length payload but is left out of the chunk's own length
			// field.
			if( data.Length % 2 == 1 )
			{
				body.Add( 0 );
			}
		}

		// The FORM header is 8 bytes, so a file is always 8 bytes longer than the size it records.
		return [.. "FORM"u8.ToArray(), .. Long( ( uint )body.Count ), .. body];
	}

	static byte[] Long( uint v )
	{
		var b = new byte[ 4 ];
		BinaryPrimitives.WriteUInt32BigEndian( b, v );
		return b;
	}

	/// <summary>
	/// The 20 BMHD bytes are big-endian width and height, a zero origin, the plane count, no
	/// masking, the compression byte, a zero transparent colour, aspect 10:11 and a 320 × 256 page.
	/// </summary>
	static byte[] Bmhd( int width, int height, int planes, int compression )
		=> [( byte )( width >> 8 ), ( byte )width, ( byte )( height >> 8 ), ( byte )height, 0, 0, 0, 0, ( byte )planes, 0, ( byte )compression, 0, 0, 0, 10, 11, 1, 64, 1, 0];

	/// <summary>
	/// The palette entries are RGB triples for black, red, green and blue, in that order.
	/// </summary>
	static readonly byte[] FourColours = [0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255];

	/// <summary>
	/// 4 × 2, two planes: row 0 is colours 0 1 2 3, row 1 all colour 0. Each row is plane 0's
	/// word then plane 1's, packed with a literal, a repeat and a no-op.
	/// </summary>
	static readonly byte[] PackedBody = [0x01, 0x50, 0x00, 0x01, 0x30, 0x00, 0x80, 0xFF, 0x00, 0xFF, 0x00];

	[Fact]
	public void IlbmByteRun1DecodesToPixels()
	{
		// ByteRun1 on PackedBody: 0x01 copies the next 2 bytes literally, 0x80 is skipped and 0xFF
		// repeats the next byte twice. Row 0 therefore gets plane 0 = 0x50 and plane 1 = 0x30,
		// which give colours 0 1 2 3, and row 1 is all zero.
		byte[] file = Form( ("BMHD", Bmhd( 4, 2, 2, 1 )), ("CMAP", FourColours), ("BODY", PackedBody) );

		Assert.True( IffPicture.IsIlbm( file ) );
		var picture = IffPicture.Decode( file );

		Assert.Equal( (4, 2, "IFF ILBM, 4 × 2, 4 colours"), (picture.Width, picture.Height, picture.Description) );
		// Output is BGRA, so red comes out as 0, 0, 255, 255; the eight pixels of row 1 are opaque
		// black.
		Assert.Equal( [0, 0, 0, 255, 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, .. new byte[ 16 ].Select( ( _, i ) => ( byte )( i % 4 == 3 ? 255 : 0 ) )], picture.Bgra );
	}

	[Fact]
	public void IlbmHamModifiesThePixelToItsLeft()
	{
		// HAM6, 2 × 1, raw: colour 1 (red) from the palette, then green set to 15 (ctl 3, value 15 = 0x3F).
		byte[] body = new byte[ 12 ];
		// In HAM6 the top two of six bits pick the operation: 0x01 is a plain palette index 1, and
		// 0x3F has control 3 (modify green) with value 15.
		int[] pixels = [0x01, 0x3F];

		for( int p = 0; p < 6; p++ )
		{
			// Each plane is one 16-bit word per row, and the leftmost pixel sits in bit 7 of the
			// first byte. Plane p therefore gets bit p of pixel 0 at bit 7 and bit p of pixel 1 at
			// bit 6.
			body[ p * 2 ] = ( byte )( ( pixels[ 0 ] >> p & 1 ) << 7 | ( pixels[ 1 ] >> p & 1 ) << 6 );
		}

		// CAMG 0x800 sets the HAM viewport mode; compression 0 means BODY is read raw.
		var picture = IffPicture.Decode( Form( ("BMHD", Bmhd( 2, 1, 6, 0 )), ("CMAP", FourColours), ("CAMG", Long( 0x800 )), ("BODY", body) ) );

		// Pixel 1 keeps red 255 and blue 0 from its left neighbour, and green value 15 is scaled
		// up to 255.
		Assert.Equal( [0, 0, 255, 255, 0, 255, 255, 255], picture.Bgra );
		Assert.EndsWith( "HAM6", picture.Description );
	}

	/// <summary>
	/// Cutting two bytes from the BODY leaves row 1 without plane 1. Cutting four bytes from the
	/// whole file makes the BODY chunk claim more data than the file holds.
	/// </summary>
	public static TheoryData<byte[], string> BrokenPictures => new()
	{
		{ Form( ("BMHD", Bmhd( 4, 2, 2, 1 )), ("CMAP", FourColours), ("BODY", PackedBody[ ..^2 ]) ), "the BODY ends in row 1 of 2" },
		{ Form( ("CMAP", FourColours), ("BODY", PackedBody) ), "no BMHD header" },
		{ Form( ("BMHD", Bmhd( 4, 2, 2, 1 )), ("BODY", PackedBody) ), "no CMAP palette" },
		{ Form( ("BMHD", Bmhd( 4, 2, 2, 1 )), ("CMAP", FourColours), ("BODY", PackedBody) )[ ..^4 ], "the BODY chunk runs past the end of the file" },
	};

	[Theory]
	[MemberData( nameof( BrokenPictures ) )]
	public void IlbmBrokenFileThrows( byte[] file, string message )
	{
		Assert.Equal( message, Assert.Throws<FormatException>( () => IffPicture.Decode( file ) ).Message );
	}

	static byte[] Longs( params uint[] longs ) => [.. longs.SelectMany( Long )];

	/// <summary>
	/// Two hunks: code (lea $0,a0 relocated to hunk 1; rts) with a symbol and debug data, then BSS
	/// asked for in chip memory.
	/// </summary>
	static readonly byte[] LoadFile = Longs(
		0x3F3, 0, 2, 0, 1, 2, 0x40000001,
		0x3E9, 2, 0x41F90000, 0x00004E75,
		0x3EC, 1, 1, 2, 0,
		0x3F1, 2, 0xDEADBEEF, 0xDEADBEEF,
		0x3F0, 2, 0x73746172, 0x74000000, 0, 0,
		0x3F2,
		0x3EB, 1, 0x3F2 );

	/// <summary>
	/// LoadFile is a header naming hunks 0 to 1 with sizes 2 longs and 1 long flagged for chip
	/// memory. Then come code, a RELOC32 entry of offset 2 into hunk 1, a debug block, a symbol
	/// table, END, then BSS of 1 long and END.
	/// </summary>
	[Fact]
	public void LoadFileParsesHunksAndDisassembles()
	{
		Assert.True( HunkFile.IsLoadFile( LoadFile ) );
		var hunks = HunkFile.Parse( LoadFile ).Hunks;

		// AllocSize comes from the header in bytes, so 2 longs give 8 and 1 long gives 4.
		Assert.Equal( [(0, "CODE", 8u), (1, "BSS", 4u)], hunks.Select( h => (h.Index, h.TypeName, h.AllocSize) ) );
		Assert.Equal( [(1, 2u)], hunks[ 0 ].Relocations );
		Assert.Equal( [("start", 0u)], hunks[ 0 ].Symbols );
		Assert.Empty( hunks[ 1 ].Data );

		// lea with an absolute long address is 6 bytes, so rts follows at address 6.
		var lines = Disassembler.Disassemble( hunks[ 0 ].Data, 0, int.MaxValue );
		Assert.Equal( [0u, 6u], lines.Select( l => l.Address ) );
		Assert.StartsWith( "lea", lines[ 0 ].Text );
		Assert.StartsWith( "rts", lines[ 1 ].Text );
	}

	[Fact]
	public void LoadFileShortRelocationsArePaddedToALong()
	{
		// RELOC32SHORT: one offset into hunk 0 (words 1, 0, 4, 0 = even, no pad), then END.
		byte[] file = Longs( 0x3F3, 0, 1, 0, 0, 1, 0x3EA, 1, 0, 0x3FC, 0x00010000, 0x00040000, 0x3F2 );

		// The RELOC32SHORT block holds 16-bit words: count 1, target hunk 0, offset 4, then a
		// terminating 0. Four words fill two longs exactly, so no pad word is needed before END.
		var hunk = HunkFile.Parse( file ).Hunks[ 0 ];

		Assert.Equal( "DATA", hunk.TypeName );
		Assert.Equal( [(0, 4u)], hunk.Relocations );
	}

	/// <summary>
	/// The cases are: the final END cut off; the file cut mid-hunk; an unexpected block id after
	/// code; a hunk range (first 5, last 1) that runs backwards; and a file not starting with a
	/// header block.
	/// </summary>
	public static TheoryData<byte[]> BrokenLoadFiles => new()
	{
		LoadFile[ ..^4 ],
		LoadFile[ ..40 ],
		Longs( 0x3F3, 0, 1, 0, 0, 1, 0x3E9, 1, 0, 0x3F9 ),
		Longs( 0x3F3, 0, 1, 0, 5, 1 ),
		Longs( 0x3E7, 0 ),
	};

	[Theory]
	[MemberData( nameof( BrokenLoadFiles ) )]
	public void LoadFileBrokenFileThrows( byte[] file )
	{
		Assert.Throws<HunkFormatException>( () => HunkFile.Parse( file ) );
	}
}

public sealed class CbmFieldsTests : IDisposable
{
	/// <summary>
	/// Each test instance gets its own temporary folder, removed with its contents in Dispose.
	/// </summary>
	readonly string folder = Directory.CreateTempSubdirectory( "viewers" ).FullName;

	public void Dispose() => Directory.Delete( folder, true );

	[Fact]
	public void D64BamAndDirectorySectorFields()
	{
		// A D64: the BAM at track 18 sector 0 (block 357, offset 0x16500), the directory at 18/1
		// with a file, a scratched entry and six unused.
		var d64 = new byte[ 174848 ];
		// A D64 holds 683 sectors of 256 bytes. Tracks 1 to 17 have 21 sectors each, so track 18
		// sector 0 is block 17 × 21 = 357.
		var bam = d64.AsSpan( 0x16500, 256 );
		// Bytes 0 and 1 link to the first directory sector 18/1, and byte 2 is the DOS version
		// byte, reported as "version 41".
		bam[ 0 ] = 18;
		bam[ 1 ] = 1;
		bam[ 2 ] = 0x41;

		for( int t = 1; t <= 35; t++ )
		{
			// Sectors per track fall from 21 to 19, 18 and 17 across the four speed zones.
			int sectors = t <= 17 ? 21 : t <= 24 ? 19 : t <= 30 ? 18 : 17;
			int free = t == 18 ? sectors - 2 : sectors;
			// Each track has a 4-byte BAM entry: a free count, then a 24-bit map with one bit per
			// sector, set when the sector is free. On track 18 only sectors 0 and 1 are marked
			// used.
			bam[ 4 * t ] = ( byte )free;

			for( int s = t == 18 ? 2 : 0; s < sectors; s++ )
			{
				bam[ 4 * t + 1 + s / 8 ] |= ( byte )( 1 << s % 8 );
			}
		}

		// The name area is padded with 0xA0; over that sit the disk name at 0x90, the ID at 0xA2
		// and the DOS type at 0xA5.
		bam.Slice( 0x90, 27 ).Fill( 0xA0 );
		Encoding.ASCII.GetBytes( "TEST DISK" ).CopyTo( bam.Slice( 0x90 ) );
		Encoding.ASCII.GetBytes( "AB" ).CopyTo( bam.Slice( 0xA2 ) );
		Encoding.ASCII.GetBytes( "2A" ).CopyTo( bam.Slice( 0xA5 ) );
		// Block 358 is 18/1. A zero next track with 0xFF as the second byte marks the last sector,
		// using 254 bytes.
		var directory = d64.AsSpan( 0x16600, 256 );
		directory[ 1 ] = 0xFF;
		// Entry 0 gets file type 0x82 and start track 17.
		directory[ 2 ] = 0x82;
		directory[ 3 ] = 17;
		Encoding.ASCII.GetBytes( "HELLO" ).CopyTo( directory.Slice( 5 ) );
		// Entry 1 keeps file type 0 but has a name byte, so it counts as scratched rather than
		// unused; the six all-zero entries count as unused.
		directory[ 32 + 5 ] = ( byte )'X';
		string path = Path.Combine( folder, "disk.d64" );
		File.WriteAllBytes( path, d64 );

		// The VirusChecker is given empty paths, so no virus source is loaded.
		var analysis = DiskAnalysis.Run( DiskReaders.Open( path ), new VirusChecker( "", "" ), new DatLibrary( folder ), null!, CancellationToken.None );

		// The first two fields of each block are dropped so the assertions compare only the
		// format-specific fields.
		List<(string, string)> Fields( int block )
			=> BlockDescriptions.Fields( analysis, block ).Skip( 2 ).Select( f => (f.Label, f.Value) ).ToList();

		string Screen( string s ) => Petscii.ToScreen( Encoding.ASCII.GetBytes( s ), true );

		// Blocks free is 664: 683 sectors minus 2 used on track 18 gives 681, and the 17 free on
		// track 18 are then left out of the count.
		Assert.Equal( [("Disk name", Screen( "TEST DISK" )), ("ID", $"\"{Petscii.ToScreen( "AB"u8, false )}\" (41 42)"),
			("DOS type", "2A, version 41"), ("Directory", "18/1"), ("Blocks free", "664")], Fields( 357 ) );
		Assert.Equal( [("Files", "1"), ("Scratched", "1"), ("Unused", "6"), ("Link", "last sector: 254 bytes used")], Fields( 358 ) );
	}
}
