using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiskAnalyzer.Amiga.Formats;
using DiskAnalyzer.Views;
namespace DiskAnalyzer.Dialogs;
/// <summary>View a file from the disk: hex dump and text, and where the file is one, an AmigaGuide,
/// the code of an Amiga program or an IFF picture.</summary>
public partial class FileViewerWindow : Window
{
    readonly DiskFiles? files;
    /// <summary>Fetch a named file from the disk, relative to another file: the files a guide links to.</summary>
    public delegate (string Path, byte[] Data)? DiskFiles(string name, string relativeTo);
    string guidePath = "";
    AmigaGuide? guide;
    GuideNode? guideNode;
    /// <summary>
    /// Each entry keeps the database and its path along with the node, so Retrace can step back
    /// across a link into another guide file.
    /// </summary>
    readonly Stack<(string Path, AmigaGuide Guide, GuideNode Node)> retrace = new();
    FileViewerWindow(string path, byte[] data, DiskFiles? files, bool petscii, string? shownPath)
    {
        InitializeComponent();
        this.files = files;
        Title = "View · " + path;
        string heading = $"{shownPath ?? path} · {data.Length:N0} bytes";
        C64Text.Show(HeadingText, heading);
        Hex.Petscii = petscii;
        Hex.Show(data);
        TextView.Text = AsText(data);
        // An Amiga load module: what it means is in its hunks, and the listing shows what it does.
        bool isLoadFile = Amiga.Hunks.HunkFile.IsLoadFile(data);
        CodeNav.Visibility = isLoadFile ? Visibility.Visible : Visibility.Collapsed;
        if (isLoadFile)
        {
            CodeBox.Text = Disassembly(data);
        }
        bool isPicture = IffPicture.IsIlbm(data);
        PictureNav.Visibility = isPicture ? Visibility.Visible : Visibility.Collapsed;
        if (isPicture)
        {
            try
            {
                Picture picture = IffPicture.Decode(data);
                // Bgra32 takes 4 bytes a pixel, so a row is Width * 4 bytes: 320 pixels wide gives
                // a stride of 1280.
                BitmapSource source = BitmapSource.Create(picture.Width, picture.Height, 96, 96,
                    PixelFormats.Bgra32, null, picture.Bgra, picture.Width * 4);
                source.Freeze();
                PictureImage.Source = source;
                // heading grows by reassignment, so a later addition would build on this text.
                C64Text.Show(HeadingText, heading += " · " + picture.Description);
            }
            catch (FormatException ex)
            {
                C64Text.Show(HeadingText, heading += " · picture not decoded: " + ex.Message);
                // With the button hidden, the default section chosen below falls through to code,
                // text or hex instead of an empty picture.
                PictureNav.Visibility = Visibility.Collapsed;
            }
        }
        bool isGuide = AmigaGuide.IsGuide(data);
        GuideNav.Visibility = isGuide ? Visibility.Visible : Visibility.Collapsed;
        if (isGuide)
        {
            OpenGuide(path, data);
        }
        ((isGuide ? GuideNav : isPicture && PictureNav.Visibility == Visibility.Visible ? PictureNav : isLoadFile ? CodeNav : LooksLikeText(data) ? TextNav : HexNav)).IsChecked = true;
    }
    public static FileViewerWindow Open(Window? owner, string path, byte[] data, DiskFiles? files = null, bool petscii = false, string? shownPath = null)
    {
        FileViewerWindow window = new(path, data, files, petscii, shownPath);
        // WPF throws when Owner is a window that has not been shown, so a window not yet loaded is
        // left out as owner.
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
        }

        window.Show();
        return window;
    }

    void OnSection(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tab } && Sections != null)
        {
            // Tag is the TabItem index, not the button's place in the row: Guide is fourth of the
            // buttons but tab 4. The null check covers a Checked event before the TabControl,
            // declared after the buttons, exists.
            Sections.SelectedIndex = int.Parse(tab);
        }
    }
    /// <summary>Parse an AmigaGuide database and show its main node.</summary>
    void OpenGuide(string path, byte[] data)
    {
        guidePath = path;
        // Files the guide pulls in are looked up relative to the guide itself.
        guide = AmigaGuide.Parse(data, name => files?.Invoke(name, path)?.Data);
        ShowNode(guide.Main, 0);
    }
    /// <summary>A node is a column of paragraphs, each wrapped to the window or left ragged, so the
    /// SMARTWRAP bits of a guide work exactly as written.</summary>
    void ShowNode(GuideNode? node, int line)
    {
        guideNode = node;
        GuideTitle.Text = node?.Title ?? "This guide has no nodes";
        FlowDocument document = new()
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            PagePadding = new Thickness(10),
        };
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextPrimaryBrush");
        document.SetResourceReference(FlowDocument.BackgroundProperty, "SurfaceBrush");
        Paragraph? target = null;
        double width = 0;
        foreach (GuideParagraph itemParagraph in node?.Paragraphs ?? new List<GuideParagraph>())
        {
            Paragraph paragraph = GuideParagraphView(itemParagraph);
            document.Blocks.Add(paragraph);
            if (line > 0 && itemParagraph.SourceLine <= line)
            {
                target = paragraph;
            }
            if (!itemParagraph.Wrap)
            {
                width = Math.Max(width, itemParagraph.Runs.Sum(r => r.Text.Replace("\t", "        ").Length));
            }
        }
        // A nowrap line is as wide as it is, however long: the grid the author typed holds at any width
        // the font gives it.
        document.PageWidth = width > 0 ? width * 13 * 0.56 + 40 : double.NaN;
        GuideView.Document = document;
        if (target != null)
        {
            // Taken once the node is laid out: before then there is nothing to bring into view.
            Paragraph toSee = target;
            // Done once the node is laid out, or there is nothing there to bring into view.
            Dispatcher.BeginInvoke(toSee.BringIntoView, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        // Each button is enabled only where pressing it would reach a node.
        GuideContents.IsEnabled = TocOf(node) != null;
        GuideIndex.IsEnabled = guide?.Find(node?.Index ?? guide?.GlobalIndex) != null;
        GuideHelp.IsEnabled = guide?.Find(node?.Help ?? guide?.GlobalHelp) != null;
        GuideRetrace.IsEnabled = retrace.Count > 0;
        GuidePrev.IsEnabled = Browse(-1) != null;
        GuideNext.IsEnabled = Browse(1) != null;
    }
    /// <summary>Indents count characters, about 7.15 pixels each at the node's font, and the
    /// paragraph is aligned the way the guide asks.</summary>
    Paragraph GuideParagraphView(GuideParagraph p)
    {
        Paragraph paragraph = new()
        {
            Margin = new Thickness(p.LeftIndent * 7.15, 0, p.RightIndent * 7.15, 0),
            TextIndent = p.FirstLineIndent * 7.15,
            TextAlignment = p.Align switch
            {
                GuideAlign.Center => TextAlignment.Center,
                GuideAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };
        foreach (GuideRun r in p.Runs)
        {
            paragraph.Inlines.Add(GuideInline(r));
        }
        if (p.Runs.Count == 0)
        {
            // A paragraph with no runs still holds a line, as a blank line of the node.
            paragraph.Inlines.Add(new Run(" "));
        }
        return paragraph;
    }
    /// <summary>Links to nodes are clickable; links that would run something are muted and show what
    /// they would run; other text is drawn the way its attributes say.</summary>
    Inline GuideInline(GuideRun r)
    {
        // Tabs become 8 spaces.
        Inline inline = new Run(r.Text.Replace("\t", "        "));
        switch (r.Link)
        {
            case GuideLinkKind.Node:
                Hyperlink link = new(inline) { ToolTip = r.Target };
                link.Click += (_, _) => FollowLink(r.Target!, r.TargetLine);
                inline = link;
                break;
            case GuideLinkKind.Inert:
                inline.SetResourceReference(TextElement.ForegroundProperty, "MutedTextBrush");
                inline.ToolTip = "Not run: " + r.Target;
                // Returns before the attributes below, so an inert link always keeps the muted
                // look.
                return inline;
        }
        if (r.Bold)
        {
            inline.FontWeight = FontWeights.Bold;
        }
        if (r.Italic)
        {
            inline.FontStyle = FontStyles.Italic;
        }
        if (r.Underline)
        {
            inline.TextDecorations = TextDecorations.Underline;
        }
        // Only where the run is not already a link, which has its own colour.
        if (r.Link == null && r.Foreground != null)
        {
            inline.SetResourceReference(TextElement.ForegroundProperty, r.Foreground switch
            {
                "shine" or "fill" or "highlight" => "AccentBrush",
                "shadow" => "MutedTextBrush",
                "background" => "SurfaceBrush",
                _ => "TextPrimaryBrush",
            });
        }
        // Any background other than the default one is drawn with a single highlight brush.
        if (r.Background != null && r.Background != "background")
        {
            inline.SetResourceReference(TextElement.BackgroundProperty, "BorderBrush");
        }
        return inline;
    }
    GuideNode? TocOf(GuideNode? node)
    {
        GuideNode? toc = guide?.Find(node?.Toc) ?? guide?.Main;
        // Falls back to the main node; when that is the node shown, null disables Contents.
        return !ReferenceEquals(toc, node) ? toc : null;
    }
    /// <summary>The nodes in the order the file lists them, which is the order the author put them.</summary>
    GuideNode? Browse(int step)
    {
        if (guide == null || guideNode == null)
        {
            return null;
        }
        // A node's own next or previous link wins over its place in the file.
        GuideNode? byLink = guide.Find(step > 0 ? guideNode.Next : guideNode.Prev);
        if (byLink != null)
        {
            return byLink;
        }
        int other = guide.Nodes.IndexOf(guideNode) + step;
        return other < 0 || other >= guide.Nodes.Count ? null : guide.Nodes[other];
    }
    void GoTo(GuideNode? node, int line = 0)
    {
        if (node == null)
        {
            return;
        }
        if (guide != null && guideNode != null)
        {
            // Nothing is pushed before a first node is shown, so Retrace has nowhere to go until a
            // jump.
            retrace.Push((guidePath, guide, guideNode));
        }
        ShowNode(node, line);
    }
    /// <summary>A link is to a node in this database, or to another file on the disk: one that is a
    /// guide replaces it (retraceable like a jump), anything else is opened for looking at, and a file
    /// that is not there stays put to say so.</summary>
    void FollowLink(string target, int line)
    {
        if (guide?.Find(target) is { } sameFile)
        {
            GoTo(sameFile, line);
            return;
        }
        // A target of "docs/intro.guide/main" is first tried as file "docs/intro.guide", node
        // "main"; when that file is not found, the whole target is taken as a file name and its
        // main node shown.
        int colon = target.LastIndexOf('/');
        string name = colon >= 0 ? target[(colon + 1)..] : "";
        (string Path, byte[] Data)? file = colon >= 0 ? files?.Invoke(target[..colon], guidePath) : null;
        if (file == null)
        {
            name = "";
            file = files?.Invoke(target, guidePath);
        }
        if (file == null)
        {
            GuideTitle.Text = target + " is not on this disk";
            return;
        }
        if (!AmigaGuide.IsGuide(file.Value.Data))
        {
            // Not a guide, so it opens in a window of its own and is not retraceable here.
            Open(this, file.Value.Path, file.Value.Data, files);
            return;
        }
        if (guide != null && guideNode != null)
        {
            retrace.Push((guidePath, guide, guideNode));
        }
        guidePath = file.Value.Path;
        // The resolver captures this local, not the guidePath field, which changes on the next
        // jump.
        string relativeTo = file.Value.Path;
        guide = AmigaGuide.Parse(file.Value.Data, fileName => files?.Invoke(fileName, relativeTo)?.Data);
        // A node name the file does not have falls back to the main node.
        ShowNode(guide.Find(name) ?? guide.Main, line);
    }
    void OnGuideContents(object sender, RoutedEventArgs e)
    {
        GoTo(TocOf(guideNode));
    }
    void OnGuideIndex(object sender, RoutedEventArgs e)
    {
        GoTo(guide?.Find(guideNode?.Index ?? guide?.GlobalIndex));
    }
    void OnGuideHelp(object sender, RoutedEventArgs e)
    {
        GoTo(guide?.Find(guideNode?.Help ?? guide?.GlobalHelp));
    }
    void OnGuidePrev(object sender, RoutedEventArgs e)
    {
        GoTo(Browse(-1));
    }
    void OnGuideNext(object sender, RoutedEventArgs e)
    {
        GoTo(Browse(1));
    }
    void OnGuideRetrace(object sender, RoutedEventArgs e)
    {
        if (retrace.Count == 0)
        {
            return;
        }
        (string path, AmigaGuide db, GuideNode node) = retrace.Pop();
        guidePath = path;
        guide = db;
        ShowNode(node, 0);
    }

    internal static string AsText(byte[] data)
    {
        StringBuilder text = new(data.Length);
        foreach (byte b in data)
        {
            // LF becomes CRLF for the TextBox; CR is dropped, so a CRLF file does not get doubled
            // lines.
            if (b == 10)
            {
                text.Append("\r\n");
            }
            else if (b == 9 || b >= 32 && b < 127 || b >= 160)
            {
                // Bytes from 160 up are shown as the Latin-1 characters of the same code.
                text.Append((char)b);
            }
            else if (b != 13)
            {
                // Every other control byte shows as a middle dot, one per byte.
                text.Append('·');
            }
        }

        return text.ToString();
    }
    /// <summary>True if the bytes read as a text file, i.e. mostly printable characters in the first
    /// 4096.</summary>
    internal static bool LooksLikeText(byte[] data)
    {
        if (data.Length == 0)
        {
            return false;
        }
        int sample = Math.Min(data.Length, 4096);
        int printable = data.Take(sample).Count(b => b == 9 || b == 10 || b == 13 || b >= 32 && b < 127 || b >= 160);
        // More than 95%: of a full 4096-byte sample, at least 3892 bytes must be printable.
        return printable > sample * 0.95;
    }
    /// <summary>An Amiga load module is its hunks: read them, print what each hunk is and
    /// disassemble its code.</summary>
    internal static string Disassembly(byte[] data)
    {
        Amiga.Hunks.HunkFile file;
        try
        {
            file = Amiga.Hunks.HunkFile.Parse(data);
        }
        catch (Amiga.Hunks.HunkFormatException e)
        {
            // A damaged hunk file still yields a listing, one line saying why it could not be
            // read.
            return "; not readable as an Amiga program: " + e.Message;
        }
        StringBuilder listing = new();
        foreach (Amiga.Hunks.HunkFile.Hunk hunk in file.Hunks)
        {
            listing.Append($"; hunk {hunk.Index}: {hunk.TypeName}, {hunk.AllocSize:N0} bytes");
            if (hunk.Relocations.Count > 0)
            {
                listing.Append($", {hunk.Relocations.Count} relocations");
            }
            if (hunk.Symbols.Count > 0)
            {
                listing.Append($", {hunk.Symbols.Count} symbols");
            }
            listing.Append("\r\n");
            // HUNK_CODE
            if (hunk.Type == 0x3E9)
            {
                // Symbols, where the hunk has them, label the lines they point at.
                Dictionary<uint, string> names = hunk.Symbols.GroupBy(s => s.Offset).ToDictionary(g => g.Key, g => g.First().Name);
                foreach (Emulation.M68k.DisassembledLine line in Emulation.M68k.Disassembler.Disassemble(hunk.Data, 0, int.MaxValue))
                {
                    if (names.TryGetValue(line.Address, out string? label))
                    {
                        listing.Append(label).Append(":\r\n");
                    }
                    // Addresses count from the start of the hunk. Hex words pad to 30 columns, so
                    // instructions of up to six words line up their text.
                    listing.Append(line.Address.ToString("X6")).Append("  ")
                        .Append(string.Join(" ", line.Words.Select(w => w.ToString("X4"))).PadRight(30))
                        .Append(line.Text).Append("\r\n");
                }
            }
            listing.Append("\r\n");
        }

        return listing.ToString();
    }
}
