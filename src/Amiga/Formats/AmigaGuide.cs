using System.Text;

namespace DiskAnalyzer.Amiga.Formats;

/// <summary>
/// A piece of a paragraph drawn one way: plain text with its attributes, or the label of a link.
/// Tabs are left in the text.
/// </summary>
public sealed class GuideRun
{
	public string Text { get; init; } = "";

	/// <summary>Null for text; Node for a link to a node or file, Inert for one that would run something.</summary>
	public GuideLinkKind? Link { get; init; }

	/// <summary>The node (or file/node) a link goes to, or the command an inert link would run.</summary>
	public string? Target { get; init; }

	/// <summary>The line of the target node a link opens at; 0 is its top.</summary>
	public int TargetLine { get; init; }

	public bool Bold { get; init; }

	public bool Italic { get; init; }

	public bool Underline { get; init; }

	/// <summary>The pen names of @{fg} and @{bg}: text, shine, shadow, fill, filltext, background, highlight.</summary>
	public string? Foreground { get; init; }

	public string? Background { get; init; }
}

/// <summary>
/// A paragraph of a node: wrapped to the window (word- and smartwrap) or one line as typed, with
/// indents counted in characters.
/// </summary>
public sealed class GuideParagraph
{
	internal readonly List<GuideRun> RunList = [];

	public IReadOnlyList<GuideRun> Runs => RunList;

	/// <summary>The line of the node, counted from 0 after @node, on which the paragraph starts.</summary>
	public int SourceLine { get; init; }

	public bool Wrap { get; internal set; }

	public int LeftIndent { get; internal set; }

	/// <summary>AmigaGuide has no command for a right indent, so it stays 0.</summary>
	public int RightIndent => 0;

	/// <summary>The first line's indent from the left indent (@{pari}), which may be negative.</summary>
	public int FirstLineIndent { get; internal set; }

	public GuideAlign Align { get; internal set; }
}

/// <summary>One node of a guide: its title, its paragraphs and the nodes its buttons lead to.</summary>
public sealed class GuideNode
{
	public string Name { get; init; } = "";

	public string? Title { get; internal set; }

	internal readonly List<GuideParagraph> ParagraphList = [];

	public IReadOnlyList<GuideParagraph> Paragraphs => ParagraphList;

	public string? Toc { get; internal set; }

	public string? Index { get; internal set; }

	public string? Help { get; internal set; }

	public string? Next { get; internal set; }

	public string? Prev { get; internal set; }
}

/// <summary>
/// An AmigaGuide database: "@database" on the first line, then nodes from @node to @endnode whose
/// text carries @{...} commands for links, attributes and paragraph layout.
/// </summary>
public sealed class AmigaGuide
{
	/// <summary>The nodes in the order the file has them.</summary>
	public List<GuideNode> Nodes { get; } = [];

	/// <summary>The database's @index and @help nodes, used where a node names none of its own.</summary>
	public string? GlobalIndex { get; private set; }

	public string? GlobalHelp { get; private set; }

	/// <summary>The node called MAIN, or else the first.</summary>
	public GuideNode? Main => Find( "main" ) ?? Nodes.FirstOrDefault();

	/// <summary>The node of that name, whatever its case; null for none.</summary>
	public GuideNode? Find( string? name )
		=> name is null ? null : Nodes.FirstOrDefault( n => string.Equals( n.Name, name, StringComparison.OrdinalIgnoreCase ) );

	public static bool IsGuide( byte[] data )
		=> data.Length >= 9 && Encoding.Latin1.GetString( data, 0, 9 ).Equals( "@database", StringComparison.OrdinalIgnoreCase );

	enum WrapMode { None, Word, Smart }

	/// <summary>
	/// Reads the database. resolve fetches the files @embed pulls in, by the name the guide gives;
	/// a file it cannot fetch is left out.
	/// </summary>
	public static AmigaGuide Parse( byte[] data, Func<string, byte[]?> resolve )
	{
		var guide = new AmigaGuide();
		var globalWrap = WrapMode.None;
		NodeBuilder? node = null;

		foreach( var (text, number) in Lines( data ) )
		{
			bool isCommand = text.Length > 1 && text[ 0 ] == '@' && text[ 1 ] != '{';

			if( !isCommand )
			{
				node?.TextLine( text, number, raw: false );
				continue;
			}

			int space = text.IndexOfAny( [' ', '\t'] );
			string command = ( space < 0 ? text[ 1.. ] : text[ 1..space ] ).ToLowerInvariant();
			string args = space < 0 ? "" : text[ ( space + 1 ).. ].Trim();

			if( command == "node" )
			{
				node?.Finish();
				var (name, rest) = FirstArgument( args );
				node = new NodeBuilder( new GuideNode { Name = name, Title = rest.Length > 0 ? Unquote( rest ) : name }, globalWrap, number );
				guide.Nodes.Add( node.Node );
				continue;
			}

			if( node is null )
			{
				switch( command )
				{
					case "index": guide.GlobalIndex = FirstArgument( args ).First; break;
					case "help": guide.GlobalHelp = FirstArgument( args ).First; break;
					case "wordwrap": globalWrap = WrapMode.Word; break;
					case "smartwrap": globalWrap = WrapMode.Smart; break;
				}
				continue;
			}

			switch( command )
			{
				case "endnode":
					node.Finish();
					node = null;
					break;

				case "title": node.Node.Title = Unquote( args ); break;
				case "toc": node.Node.Toc = FirstArgument( args ).First; break;
				case "index": node.Node.Index = FirstArgument( args ).First; break;
				case "help": node.Node.Help = FirstArgument( args ).First; break;
				case "next": node.Node.Next = FirstArgument( args ).First; break;
				case "prev": node.Node.Prev = FirstArgument( args ).First; break;
				case "wordwrap": node.Wrap = WrapMode.Word; break;
				case "smartwrap": node.Wrap = WrapMode.Smart; break;

				case "embed":
					// The embedded file is plain text, shown as if typed at this line.
					if( resolve( FirstArgument( args ).First ) is { } embedded )
					{
						foreach( var (line, _) in Lines( embedded ) )
						{
							node.TextLine( line, number, raw: true );
						}
					}
					break;
			}
		}

		node?.Finish();
		return guide;
	}

	/// <summary>
	/// The file's lines as Latin-1 text, numbered from 0, without their CR or LF; a last LF ends
	/// the last line rather than starting one.
	/// </summary>
	static IEnumerable<(string Text, int Number)> Lines( byte[] data )
	{
		string[] lines = Encoding.Latin1.GetString( data ).Split( '\n' );
		int count = lines[ ^1 ].Length == 0 ? lines.Length - 1 : lines.Length;

		for( int i = 0; i < count; i++ )
		{
			yield return (lines[ i ].TrimEnd( '\r' ), i);
		}
	}

	/// <summary>The first word of the arguments, or the quoted string they start with, and the rest.</summary>
	static (string First, string Others) FirstArgument( string args )
	{
		args = args.TrimStart();

		if( args.StartsWith( '"' ) )
		{
			int close = args.IndexOf( '"', 1 );

			return close < 0 ? (args[ 1.. ], "") : (args[ 1..close ], args[ ( close + 1 ).. ].Trim());
		}

		int space = args.IndexOfAny( [' ', '\t'] );

		return space < 0 ? (args, "") : (args[ ..space ], args[ ( space + 1 ).. ].Trim());
	}

	static string Unquote( string s )
	{
		s = s.Trim();

		return s.Length >= 2 && s[ 0 ] == '"' && s[ ^1 ] == '"' ? s[ 1..^1 ] : s;
	}

	/// <summary>
	/// Builds one node's paragraphs from its text lines: the attributes and paragraph settings in
	/// force, the paragraph being filled and the text not yet made a run.
	/// </summary>
	sealed class NodeBuilder( GuideNode node, WrapMode wrap, int nodeLine )
	{
		public GuideNode Node => node;

		public WrapMode Wrap = wrap;

		bool bold, italic, underline, code;
		string? foreground, background;
		int leftIndent, firstLineIndent;
		GuideAlign align;
		GuideParagraph? paragraph;
		readonly StringBuilder pending = new();

		/// <summary>Lines before code or past it are laid out as the node's wrap says; code keeps lines as typed.</summary>
		WrapMode Mode => code ? WrapMode.None : Wrap;

		/// <summary>
		/// One line of text. Without smartwrap it is a paragraph of its own; with smartwrap it joins
		/// the paragraph before, and a blank line ends that paragraph.
		/// </summary>
		public void TextLine( string text, int number, bool raw )
		{
			int line = number - nodeLine - 1;

			if( Mode == WrapMode.Smart )
			{
				if( text.Trim().Length == 0 )
				{
					if( paragraph is null || HasText )
					{
						EndParagraph( line );
					}
					return;
				}

				if( HasText )
				{
					pending.Append( ' ' );
				}
			}

			Open( line );

			if( raw )
			{
				pending.Append( text );
			}
			else
			{
				Inline( text, line );
			}

			if( Mode != WrapMode.Smart && paragraph is not null )
			{
				EndParagraph();
			}
		}

		public void Finish()
		{
			if( paragraph is not null )
			{
				EndParagraph();
			}
		}

		bool HasText => paragraph is { RunList.Count: > 0 } || pending.Length > 0;

		void Open( int line )
		{
			paragraph ??= Settings( new GuideParagraph { SourceLine = line } );
		}

		GuideParagraph Settings( GuideParagraph p )
		{
			p.Wrap = Mode != WrapMode.None;
			p.LeftIndent = leftIndent;
			p.FirstLineIndent = firstLineIndent;
			p.Align = align;
			return p;
		}

		/// <summary>Adds the paragraph being filled, or an empty one (a blank line) where none is.</summary>
		void EndParagraph( int line = -1 )
		{
			Flush();
			node.ParagraphList.Add( paragraph ?? Settings( new GuideParagraph { SourceLine = Math.Max( 0, line ) } ) );
			paragraph = null;
		}

		/// <summary>The text gathered so far becomes a run with the attributes in force.</summary>
		void Flush()
		{
			if( pending.Length == 0 )
			{
				return;
			}

			paragraph!.RunList.Add( new GuideRun { Text = pending.ToString(), Bold = bold, Italic = italic, Underline = underline, Foreground = foreground, Background = background } );
			pending.Clear();
		}

		/// <summary>A line's text: \@ and \\ stand for @ and \, and @{...} is a command or a link.</summary>
		void Inline( string text, int line )
		{
			for( int i = 0; i < text.Length; i++ )
			{
				char c = text[ i ];

				if( c == '\\' && i + 1 < text.Length && text[ i + 1 ] is '@' or '\\' )
				{
					Open( line );
					pending.Append( text[ ++i ] );
				}
				else if( c == '@' && i + 1 < text.Length && text[ i + 1 ] == '{' && CommandEnd( text, i + 2 ) is int end )
				{
					Command( text[ ( i + 2 )..end ], line );
					i = end;
				}
				else
				{
					Open( line );
					pending.Append( c );
				}
			}
		}

		/// <summary>Where the } that closes a command is, skipping quoted text; null when none does.</summary>
		static int? CommandEnd( string text, int from )
		{
			bool quoted = false;

			for( int i = from; i < text.Length; i++ )
			{
				if( text[ i ] == '"' )
				{
					quoted = !quoted;
				}
				else if( text[ i ] == '}' && !quoted )
				{
					return i;
				}
			}

			return null;
		}

		void Command( string body, int line )
		{
			body = body.Trim();

			if( body.StartsWith( '"' ) )
			{
				Link( body, line );
				return;
			}

			var (name, args) = FirstArgument( body );

			// Attributes apply from here on; the text before keeps the ones it had.
			switch( name.ToLowerInvariant() )
			{
				case "b": Flush(); bold = true; break;
				case "ub": Flush(); bold = false; break;
				case "i": Flush(); italic = true; break;
				case "ui": Flush(); italic = false; break;
				case "u": Flush(); underline = true; break;
				case "uu": Flush(); underline = false; break;
				case "plain": Flush(); bold = italic = underline = false; break;
				case "fg": Flush(); foreground = args.ToLowerInvariant(); break;
				case "bg": Flush(); background = args.ToLowerInvariant(); break;

				case "tab":
					Open( line );
					pending.Append( '\t' );
					break;

				case "par" or "line":
					EndParagraph( line );
					break;

				case "jleft": Paragraph( () => align = GuideAlign.Left ); break;
				case "jcenter": Paragraph( () => align = GuideAlign.Center ); break;
				case "jright": Paragraph( () => align = GuideAlign.Right ); break;
				case "lindent": Paragraph( () => leftIndent = Number( args ) ); break;
				case "pari": Paragraph( () => firstLineIndent = Number( args ) ); break;
				case "pard": Paragraph( () => (leftIndent, firstLineIndent, align) = (0, 0, GuideAlign.Left) ); break;
				case "code": Paragraph( () => code = true ); break;
				case "body": Paragraph( () => code = false ); break;
			}
		}

		/// <summary>A paragraph setting: it applies to the paragraph being filled while that holds no text yet, and to those after.</summary>
		void Paragraph( Action set )
		{
			set();

			if( paragraph is not null && !HasText )
			{
				Settings( paragraph );
			}
		}

		static int Number( string s ) => int.TryParse( FirstArgument( s ).First, out int n ) ? n : 0;

		/// <summary>
		/// @{"label" link node line}: link and alink go to a node (or file/node); system, rx, rxs,
		/// beep, close, quit and the rest would run something, and stay inert.
		/// </summary>
		void Link( string body, int line )
		{
			var (label, rest) = FirstArgument( body );
			var (action, args) = FirstArgument( rest );
			var (target, lineText) = FirstArgument( args );
			bool toNode = action.Equals( "link", StringComparison.OrdinalIgnoreCase ) || action.Equals( "alink", StringComparison.OrdinalIgnoreCase );

			Open( line );
			Flush();
			paragraph!.RunList.Add( new GuideRun
			{
				Text = label,
				Link = toNode ? GuideLinkKind.Node : GuideLinkKind.Inert,
				Target = toNode ? target : rest,
				TargetLine = toNode && int.TryParse( FirstArgument( lineText ).First, out int n ) ? n : 0,
				Bold = bold,
				Italic = italic,
				Underline = underline,
				Foreground = foreground,
				Background = background,
			} );
		}
	}
}
