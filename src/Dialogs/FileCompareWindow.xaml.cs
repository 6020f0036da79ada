using System.Windows;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// The same-named file from both sides of a comparison, side by side in two hex views, with the
/// bytes that differ marked on both. The two scroll and move their cursors together.
/// </summary>
public partial class FileCompareWindow {
    /// <summary>
    /// How the file and its two places are shown: <see cref="Shown"/> is its name as listed (it may
    /// hold Commodore screen codes), the shown locations are null where the plain location says it,
    /// and a PETSCII side shows its text in the C64 font.
    /// </summary>
    public sealed record FileSides(string Shown, string? HereShownLocation, string? ThereShownLocation,
                                   bool HerePetscii, bool TherePetscii);

    /// <summary>Set while one view is made to follow the other, so the follower does not lead back.</summary>
    private bool following;

    private FileCompareWindow(string name, string explanation, string hereLocation, byte[] hereData,
                              string thereLocation, byte[] thereData, FileSides sides) {
        InitializeComponent();
        Title = "Compare · " + name;
        C64Text.Show(NameText, sides.Shown);
        ExplanationText.Text = explanation;
        C64Text.Show(HereText, $"{sides.HereShownLocation ?? hereLocation} · {hereData.Length:N0} bytes");
        C64Text.Show(ThereText, $"{sides.ThereShownLocation ?? thereLocation} · {thereData.Length:N0} bytes");
        HereText.ToolTip = hereLocation;
        ThereText.ToolTip = thereLocation;

        // Where the bytes differ, in order; past the end of the shorter file every offset differs.
        List<int> differing = [];
        for (int i = 0; i < Math.Max(hereData.Length, thereData.Length); i++)
            if (i >= hereData.Length || i >= thereData.Length || hereData[i] != thereData[i]) differing.Add(i);
        DifferenceText.Text = differing.Count == 0 ? "The bytes are the same"
            : $"{differing.Count:N0} byte{(differing.Count == 1 ? "" : "s")} differ, the first at offset {differing[0]:N0} (${differing[0]:X})";

        HereHex.Petscii = sides.HerePetscii;
        ThereHex.Petscii = sides.TherePetscii;
        HereHex.Show(hereData, 0, [.. differing.Where(i => i < hereData.Length)]);
        ThereHex.Show(thereData, 0, [.. differing.Where(i => i < thereData.Length)]);

        HereHex.Scrolled += () => Follow(HereHex, ThereHex);
        ThereHex.Scrolled += () => Follow(ThereHex, HereHex);
        HereHex.CursorMoved += at => FollowCursor(ThereHex, at);
        ThereHex.CursorMoved += at => FollowCursor(HereHex, at);
    }

    /// <summary>Opens the two files side by side.</summary>
    public static FileCompareWindow Open(Window owner, string name, string explanation, string hereLocation, byte[] hereData,
                                         string thereLocation, byte[] thereData, FileSides sides) {
        var window = new FileCompareWindow(name, explanation, hereLocation, hereData, thereLocation, thereData, sides);
        // WPF refuses an Owner that has not been shown yet.
        if (owner is { IsLoaded: true }) window.Owner = owner;
        window.Show();
        return window;
    }

    private void Follow(HexView leader, HexView follower) {
        if (following) return;
        following = true;
        follower.TopRow = leader.TopRow;
        following = false;
    }

    private void FollowCursor(HexView follower, int at) {
        if (following || follower.CursorIndex == at) return;
        following = true;
        follower.MoveCursor(at);
        following = false;
    }
}
