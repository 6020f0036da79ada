using System.Buffers.Binary;
using System.Text;

namespace DiskAnalyzer.Amiga.Hunks;

/// <summary>
/// An AmigaDOS load file (an executable): a HUNK_HEADER giving the size of each hunk, then each
/// hunk's code, data or BSS with its relocations and symbols, up to its HUNK_END.
/// </summary>
public sealed class HunkFile
{
	const uint HunkHeader = 0x3F3;
	const uint HunkName = 0x3E8;
	const uint HunkCode = 0x3E9;
	const uint HunkData = 0x3EA;
	const uint HunkBss = 0x3EB;
	const uint HunkReloc32 = 0x3EC;
	const uint HunkSymbol = 0x3F0;
	const uint HunkDebug = 0x3F1;
	const uint HunkEnd = 0x3F2;
	const uint HunkDrel32 = 0x3F7;
	const uint HunkReloc32Short = 0x3FC;

	/// <summary>
	/// The top two bits of a size or a hunk type say which memory the hunk wants; the rest is the
	/// number.
	/// </summary>
	const uint SizeMask = 0x3FFFFFFF;

	/// <summary>
	/// One hunk: its type, the bytes it is loaded with, where it is patched on loading and the
	/// names it carries.
	/// </summary>
	public sealed class Hunk
	{
		/// <summary>The hunk's number, counted from the header's first hunk.</summary>
		public int Index { get; init; }

		/// <summary>HUNK_CODE, HUNK_DATA or HUNK_BSS, without the memory bits.</summary>
		public uint Type { get; init; }

		public string TypeName => Type switch
		{
			HunkCode => "CODE",
			HunkData => "DATA",
			_ => "BSS",
		};

		/// <summary>The memory the header asks for, in bytes; may be more than Data holds.</summary>
		public uint AllocSize { get; init; }

		/// <summary>The bytes the file holds for the hunk; empty for BSS.</summary>
		public byte[] Data { get; init; } = [];

		/// <summary>Each long to patch: the hunk whose address is added, and the offset of the long in this hunk.</summary>
		public List<(int Hunk, uint Offset)> Relocations { get; } = [];

		public List<(string Name, uint Offset)> Symbols { get; } = [];
	}

	public List<Hunk> Hunks { get; } = [];

	/// <summary>A load file starts with HUNK_HEADER.</summary>
	public static bool IsLoadFile( byte[] data )
		=> data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian( data ) == HunkHeader;

	/// <summary>
	/// Reads every hunk. HUNK_DEBUG is skipped; anything else a load file may not hold, or a file
	/// that ends inside a hunk, throws HunkFormatException.
	/// </summary>
	public static HunkFile Parse( byte[] data )
	{
		var r = new Reader( data );

		if( !IsLoadFile( data ) )
		{
			throw new HunkFormatException( "no HUNK_HEADER at the start" );
		}

		r.Long();

		// Names of resident libraries, each a length in longs and the name; a zero length ends
		// the list.
		for( uint length = r.Long(); length != 0; length = r.Long() )
		{
			r.Skip( length );
		}

		uint tableSize = r.Long();
		uint first = r.Long();
		uint last = r.Long();

		if( last < first || last - first + 1 > tableSize || last - first >= data.Length / 4 )
		{
			throw new HunkFormatException( $"the header lists hunks {first} to {last} in a table of {tableSize}" );
		}

		var sizes = new uint[ last - first + 1 ];

		for( int i = 0; i < sizes.Length; i++ )
		{
			uint size = r.Long();

			// Both memory bits set: the memory attributes follow in a long of their own.
			if( ( size & ~SizeMask ) == ~SizeMask )
			{
				r.Long();
			}

			sizes[ i ] = ( size & SizeMask ) * 4;
		}

		var file = new HunkFile();

		for( int i = 0; i < sizes.Length; i++ )
		{
			file.Hunks.Add( ReadHunk( r, i, sizes[ i ] ) );
		}

		return file;
	}

	/// <summary>One hunk, from its optional name to its HUNK_END.</summary>
	static Hunk ReadHunk( Reader r, int index, uint allocSize )
	{
		uint type = r.Long() & SizeMask;

		if( type == HunkName )
		{
			r.Skip( r.Long() );
			type = r.Long() & SizeMask;
		}

		if( type is not ( HunkCode or HunkData or HunkBss ) )
		{
			throw new HunkFormatException( $"hunk {index} is of type {type:X3}, not code, data or BSS" );
		}

		uint longs = r.Long() & SizeMask;
		var hunk = new Hunk
		{
			Index = index,
			Type = type,
			AllocSize = allocSize,
			Data = type == HunkBss ? [] : r.Bytes( longs ),
		};

		while( true )
		{
			uint block = r.Long() & SizeMask;

			switch( block )
			{
				case HunkEnd:
					return hunk;

				case HunkReloc32:
					// Groups of a count, the hunk they point into and that many offsets; a zero
					// count ends them.
					for( uint count = r.Long(); count != 0; count = r.Long() )
					{
						int target = ( int )r.Long();

						for( uint n = 0; n < count; n++ )
						{
							hunk.Relocations.Add( (target, r.Long()) );
						}
					}
					break;

				case HunkReloc32Short or HunkDrel32:
					// The same groups in 16-bit words, padded to a whole long at the end.
					uint words = 0;

					for( uint count = r.Word(); count != 0; count = r.Word() )
					{
						int target = r.Word();
						words += count + 2;

						for( uint n = 0; n < count; n++ )
						{
							hunk.Relocations.Add( (target, r.Word()) );
						}
					}

					if( ( words + 1 ) % 2 != 0 )
					{
						r.Word();
					}
					break;

				case HunkSymbol:
					// A name's length in longs, the name and its offset; a zero length ends them.
					for( uint length = r.Long() & 0xFFFFFF; length != 0; length = r.Long() & 0xFFFFFF )
					{
						string name = Encoding.Latin1.GetString( r.Bytes( length ) ).TrimEnd( '\0' );
						hunk.Symbols.Add( (name, r.Long()) );
					}
					break;

				case HunkDebug:
					r.Skip( r.Long() );
					break;

				default:
					throw new HunkFormatException( $"hunk {index} holds a block of type {block:X3} at offset {r.Position - 4}" );
			}
		}
	}

	/// <summary>Big-endian longs and words from the file, throwing at its end.</summary>
	sealed class Reader( byte[] data )
	{
		public int Position;

		public uint Long()
		{
			Need( 4 );
			Position += 4;
			return BinaryPrimitives.ReadUInt32BigEndian( data.AsSpan( Position - 4 ) );
		}

		public ushort Word()
		{
			Need( 2 );
			Position += 2;
			return BinaryPrimitives.ReadUInt16BigEndian( data.AsSpan( Position - 2 ) );
		}

		/// <summary>The next so many longs.</summary>
		public byte[] Bytes( uint longs )
		{
			Skip( longs );
			return data.AsSpan( Position - ( int )longs * 4, ( int )longs * 4 ).ToArray();
		}

		public void Skip( uint longs )
		{
			if( longs > ( uint )( data.Length - Position ) / 4 )
			{
				Need( int.MaxValue );
			}
			Position += ( int )longs * 4;
		}

		void Need( int bytes )
		{
			if( bytes > data.Length - Position )
			{
				throw new HunkFormatException( $"the file ends early, at offset {data.Length}" );
			}
		}
	}
}

/// <summary>A load file that cannot be read: the message says where and why.</summary>
public sealed class HunkFormatException( string message ) : Exception( message );
