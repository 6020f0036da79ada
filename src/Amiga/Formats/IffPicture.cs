using System.Buffers.Binary;

namespace DiskAnalyzer.Amiga.Formats;

/// <summary>
/// A decoded picture: Bgra holds four bytes a pixel (blue, green, red, alpha), row after row, so a
/// row is Width * 4 bytes.
/// </summary>
public sealed class Picture
{
	public int Width { get; init; }

	public int Height { get; init; }

	public byte[] Bgra { get; init; } = [];

	/// <summary>What the file is, for the viewer's heading: "IFF ILBM, 320 × 256, 32 colours".</summary>
	public string Description { get; init; } = "";
}

/// <summary>
/// IFF ILBM pictures: a FORM ILBM holding a BMHD header, a CMAP palette, a CAMG display mode
/// (extra half-brite, HAM) and a BODY of interleaved bitplanes, raw or packed with ByteRun1.
/// </summary>
public static class IffPicture
{
	// CAMG display mode bits.
	const uint CamgHam = 0x800;
	const uint CamgEhb = 0x80;

	/// <summary>A FORM whose type is ILBM.</summary>
	public static bool IsIlbm( byte[] data )
		=> data.Length >= 12 && data.AsSpan( 0, 4 ).SequenceEqual( "FORM"u8 ) && data.AsSpan( 8, 4 ).SequenceEqual( "ILBM"u8 );

	/// <summary>
	/// Decodes the picture; FormatException when the file is not an ILBM, lacks its header,
	/// palette or body, or is cut short.
	/// </summary>
	public static Picture Decode( byte[] data )
	{
		if( !IsIlbm( data ) )
		{
			throw new FormatException( "not an IFF ILBM file" );
		}

		int end = ( int )Math.Min( 8 + ( long )BinaryPrimitives.ReadUInt32BigEndian( data.AsSpan( 4 ) ), data.Length );
		ReadOnlySpan<byte> bmhd = default, cmap = default, body = default;
		uint camg = 0;

		// The chunks: an ID, a length, the data, and a pad byte after an odd length.
		for( int at = 12; at + 8 <= end; )
		{
			string id = System.Text.Encoding.ASCII.GetString( data, at, 4 );
			uint length = BinaryPrimitives.ReadUInt32BigEndian( data.AsSpan( at + 4 ) );

			if( length > end - at - 8 )
			{
				throw new FormatException( $"the {id} chunk runs past the end of the file" );
			}

			var chunk = data.AsSpan( at + 8, ( int )length );

			switch( id )
			{
				case "BMHD": bmhd = chunk; break;
				case "CMAP": cmap = chunk; break;
				case "CAMG" when length >= 4: camg = BinaryPrimitives.ReadUInt32BigEndian( chunk ); break;
				case "BODY": body = chunk; break;
			}

			at += 8 + ( int )length + ( int )( length & 1 );
		}

		if( bmhd.Length < 20 )
		{
			throw new FormatException( "no BMHD header" );
		}

		int width = BinaryPrimitives.ReadUInt16BigEndian( bmhd );
		int height = BinaryPrimitives.ReadUInt16BigEndian( bmhd.Slice( 2 ) );
		int planes = bmhd[ 8 ];
		int masking = bmhd[ 9 ];
		int compression = bmhd[ 10 ];
		bool ham = ( camg & CamgHam ) != 0 && planes is 6 or 8;
		bool ehb = !ham && ( camg & CamgEhb ) != 0 && planes == 6;

		if( width == 0 || height == 0 || planes is 0 or > 8 )
		{
			throw new FormatException( $"{width} × {height} with {planes} bitplanes is not a picture this viewer shows" );
		}

		if( cmap.Length < 3 )
		{
			throw new FormatException( "no CMAP palette" );
		}

		if( body.IsEmpty )
		{
			throw new FormatException( "no BODY" );
		}

		if( compression > 1 )
		{
			throw new FormatException( $"compression {compression} is not ByteRun1" );
		}

		// The palette as 0xRRGGBB, colours the CMAP leaves out black; extra half-brite adds the
		// first 32 at half brightness.
		var palette = new int[ 256 ];

		for( int i = 0; i < 256 && i * 3 + 2 < cmap.Length; i++ )
		{
			palette[ i ] = cmap[ i * 3 ] << 16 | cmap[ i * 3 + 1 ] << 8 | cmap[ i * 3 + 2 ];
		}

		if( ehb )
		{
			for( int i = 0; i < 32; i++ )
			{
				palette[ i + 32 ] = ( palette[ i ] >> 1 ) & 0x7F7F7F;
			}
		}

		// Each row holds every plane's line in turn, words wide, then the mask's line if it has one.
		int rowBytes = ( width + 15 ) / 16 * 2;
		int planesInRow = planes + ( masking == 1 ? 1 : 0 );
		var bits = new byte[ rowBytes * planesInRow * height ];
		int filled = compression == 1 ? UnpackByteRun1( body, bits ) : Math.Min( body.Length, bits.Length );

		if( compression == 0 )
		{
			body.Slice( 0, filled ).CopyTo( bits );
		}

		if( filled < bits.Length )
		{
			throw new FormatException( $"the BODY ends in row {filled / ( rowBytes * planesInRow )} of {height}" );
		}

		var bgra = new byte[ width * height * 4 ];

		for( int y = 0; y < height; y++ )
		{
			int row = y * rowBytes * planesInRow;
			// HAM modifies the colour to its left; a row starts from the background colour.
			int colour = palette[ 0 ];

			for( int x = 0; x < width; x++ )
			{
				int index = 0;

				for( int p = 0; p < planes; p++ )
				{
					index |= ( bits[ row + p * rowBytes + x / 8 ] >> ( 7 - x % 8 ) & 1 ) << p;
				}

				colour = ham ? Ham( colour, index, planes, palette ) : palette[ index ];
				int o = ( y * width + x ) * 4;
				bgra[ o ] = ( byte )colour;
				bgra[ o + 1 ] = ( byte )( colour >> 8 );
				bgra[ o + 2 ] = ( byte )( colour >> 16 );
				bgra[ o + 3 ] = 255;
			}
		}

		string colours = ham ? $"HAM{planes}" : ehb ? "extra half-brite, 64 colours" : $"{1 << planes} colours";

		return new Picture { Width = width, Height = height, Bgra = bgra, Description = $"IFF ILBM, {width} × {height}, {colours}" };
	}

	/// <summary>
	/// One HAM pixel: the top two bits say whether the rest picks a palette colour or replaces the
	/// blue, red or green of the pixel to the left.
	/// </summary>
	static int Ham( int left, int index, int planes, int[] palette )
	{
		int valueBits = planes - 2;
		int value = index & ( ( 1 << valueBits ) - 1 );
		// The value fills the top bits of the 8-bit component, repeated into the bits below.
		int level = valueBits == 4 ? value * 17 : value << 2 | value >> 4;

		return ( index >> valueBits ) switch
		{
			0 => palette[ value ],
			1 => left & 0xFFFF00 | level,
			2 => left & 0x00FFFF | level << 16,
			_ => left & 0xFF00FF | level << 8,
		};
	}

	/// <summary>
	/// ByteRun1: a count byte n then n + 1 bytes as they are for n from 0 to 127, or the next byte
	/// 1 - n times for n from -1 to -127; -128 does nothing. Returns how many bytes were filled.
	/// </summary>
	static int UnpackByteRun1( ReadOnlySpan<byte> packed, byte[] into )
	{
		int o = 0;

		for( int i = 0; i < packed.Length && o < into.Length; )
		{
			int n = ( sbyte )packed[ i++ ];

			if( n >= 0 )
			{
				int count = Math.Min( Math.Min( n + 1, packed.Length - i ), into.Length - o );
				packed.Slice( i, count ).CopyTo( into.AsSpan( o ) );
				i += n + 1;
				o += count;
			}
			else if( n != -128 && i < packed.Length )
			{
				int count = Math.Min( 1 - n, into.Length - o );
				into.AsSpan( o, count ).Fill( packed[ i++ ] );
				o += count;
			}
		}

		return o;
	}
}
