using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Viruses.Xvs;
using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Infrastructure;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// Settings, one tab at a time: where the virus clues come from, the DAT files, the colours, the updates.
/// </summary>
public partial class SettingsWindow {
    /// <summary>Where the virus clues can be had, named outright.</summary>
    private const string XvsPage       = "https://www.vht-dk.dk/amiga/xvs/xvs.htm";
    private const string AdfWorkshopPage = "https://www.tosecdev.org/downloads/category/25-adf-workshop";

    /// <summary>
    /// Set only by OnSave. The Closed handler reads it to decide whether the previewed scheme is
    /// rolled back.
    /// </summary>
    private bool saved;

    /// <summary>Whether the virus source or a DAT was added, removed or given precedence — the open file is read once more with them.</summary>
    public bool SourcesChanged { get; private set; }

    // The scheme on screen, so closing without saving puts the old one back.
    private readonly ColorScheme schemeBefore = ColorSchemes.Current;

    public SettingsWindow() {
        InitializeComponent();

        // The cast relies on the combo items standing in the same order as the ColorScheme values.
        // Setting the index here raises SelectionChanged before the window is loaded, and
        // OnSchemeChosen ignores that.
        ColorSchemeBox.SelectedIndex = (int)App.Settings.ColorScheme;
        AutoUpdateSwitch.IsChecked   = App.Settings.AutoUpdate;
        ShowSourceStatus();
        ShowDats();

        // Runs for Cancel, Escape and the title-bar close alike. Only Save sets saved before it.
        Closed += (_, _) => {
            if (!saved && ColorSchemes.Current != schemeBefore)
                ColorSchemes.Apply(schemeBefore);   // the preview is dropped, the saved scheme comes back
        };
    }

    private void OnSectionChosen(object sender, RoutedEventArgs e) {
        // The first button is checked in markup, so Checked fires while the XAML is still being
        // read and Sections is still null. Tags 0 to 3 follow the tab order.
        if (sender is RadioButton { Tag: string tag } && Sections is not null)
            Sections.SelectedIndex = int.Parse(tag);
    }

    // Where the virus source comes from, and what it looked like.
    // -----------------------------------------------------------

    private void ShowSourceStatus() {
        // The status from App.Viruses is shown only while the file is on disk.
        XvsStatus.Text = File.Exists(AppPaths.XvsLibraryFile) ? App.Viruses.XvsStatus : "Not added";
        AdfWorkshopStatus.Text = Directory.Exists(AppPaths.AdfWorkshopFolder)
            ? App.Viruses.AdfWorkshopStatus : "Not added";
        XfdStatus.Text = App.Viruses.XfdStatus;
    }

    /// <summary>
    /// Of several dropped items, only the first is used.
    /// </summary>
    private static string? DroppedPath(DragEventArgs e)
        => e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } d ? d[0] : null;

    private void OnSourceDragOver(object sender, DragEventArgs e) {
        string? path = DroppedPath(e);
        e.Effects = path is not null && VirusSources.CanTry(path) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnSourceDrop(object sender, DragEventArgs e) {
        string? path = DroppedPath(e);
        if (path is not null) AddSource(path);
        e.Handled = true;
    }

    private void OnOpenSource(object sender, RoutedEventArgs e) {
        OpenFileDialog dlg = new() {
            Title  = "Open a virus source",
            Filter = "Virus sources (*.lha;*.lzh;*.zip;xvs.library)|*.lha;*.lzh;*.zip;xvs.library|All files|*.*",
        };
        if (dlg.ShowDialog(this) == true) AddSource(dlg.FileName);
    }

    private void AddSource(string path) {
        // Reading and verifying an ADF-Workshop.lha can take a moment — done in the background, and only
        // then decided how it is added.
        string stage = IOPath.Combine(AppPaths.PluginDirectory, ".new-" + IOPath.GetRandomFileName());
        try {
            List<StagedSource>? found = new List<StagedSource>();
            ProgressDialog job = ProgressDialog.Indeterminate(this, "Reading the virus source",
                token => Task.Run(() => found = VirusSources.Prepare(path, stage, token), token));
            job.ShowDialog();
            if (job.WasCancelled) return;            // the read was stopped; the dialog has already gone
            if (job.Error is { } ex) {
                MessageDialog.Show(this, "Virus sources", "It could not be read", ex.Message);
                return;
            }
            if (found!.Count == 0) {
                MessageDialog.Show(this, "Virus sources", "Nothing to add",
                    "It holds neither xvs.library nor ADF-Workshop's databases.");
                return;
            }

            foreach (StagedSource source in found) {
                string which = source.Kind == VirusSourceKind.Xvs ? "xvs.library" : "ADF-Workshop";
                if (source.Refused is { } why) {
                    MessageDialog.Show(this, "Virus sources", which + " was not added", why + "\n\nAny copy from before stays.");
                    continue;
                }
                // A null signature (nothing to check) or a verified one goes in without asking.
                // Any other status needs the user's consent, and declining skips only this source.
                if (source.Signature is not (null or SignatureStatus.Valid)
                    && MessageDialog.Ask(this, "Virus sources", "Its signature is not the author's",
                            source.Status + "\n\nAdd it anyway?", "Add") != Answer.Confirm)
                    continue;

                // Each source is installed and announced on its own, so declining one never undoes
                // another.
                VirusSources.Install(source);
                App.VirusSourcesChanged();
                SourcesChanged = true;
            }

            ShowSourceStatus();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            MessageDialog.Show(this, "Virus sources", "It could not be copied", ex.Message);
        } finally {
            // What could be used is already installed; whatever was left behind in the staging folder goes.
            try {
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                Serilog.Log.Warning("{Stage} could not be removed: {Reason}", stage, ex.Message);
            }
        }
    }

    // The DATs read to name the files that could not be identified.
    // -------------------------------------------------------------

    private void ShowDats() {
        DatLibrary library = App.Dats;
        DatList.ItemsSource = library.Dats.Select(d => new DatRow(d)).ToList();
        // The library's problem text gets its first letter uppercased. Otherwise the line reads
        // like "3 DAT files · 12,345 entries", with "file" singular for one.
        DatStatus.Text = library.Problem is { } bad
            ? char.ToUpperInvariant(bad[0]) + bad[1..]
            : library.Dats.Count == 0
                ? "None added"
                : $"{library.Dats.Count:N0} DAT file{(library.Dats.Count == 1 ? "" : "s")} · {library.Entries:N0} entries";
    }

    private void OnDatDragOver(object sender, DragEventArgs e) {
        string? path = DroppedPath(e);
        e.Effects = path is not null && DatLibrary.CanTry(path) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDatDrop(object sender, DragEventArgs e) {
        string? path = DroppedPath(e);
        if (path is not null) AddDats(path);
        e.Handled = true;
    }

    private void OnOpenDat(object sender, RoutedEventArgs e) {
        OpenFileDialog dlg = new() {
            Title  = "Open DAT files",
            Filter = "DAT files (*.dat;*.xml;*.zip)|*.dat;*.xml;*.zip|All files|*.*",
        };
        if (dlg.ShowDialog(this) == true) AddDats(dlg.FileName);
    }

    private void AddDats(string path) {
        // One folder can hold a few hundred DATs and be several megabytes of wanted-file entries apiece:
        // reading them on the window's own thread would freeze it beyond saying.
        DatAddResult? result = null;
        ProgressDialog job = ProgressDialog.Determinate(this, "Reading the DAT files",
            (report, token) => {
                // Progress posts each report to the synchronization context current where it is
                // created, not on the worker thread.
                IProgress<(string Step, double Fraction)> steps = new Progress<(string Step, double Fraction)>(p =>
                    report.Report(new ProgressReport(p.Step, p.Fraction)));
                return Task.Run(() => result = DatLibrary.Add(AppPaths.DatDirectory, path, steps, token), token);
            });
        job.ShowDialog();
        if (job.WasCancelled) return;                    // the read was stopped; the dialog has already gone
        if (job.Error is { } ex) {
            MessageDialog.Show(this, "DAT files", "They could not be added", ex.Message);
            // The list is redrawn even on failure, from whatever App.Dats holds now.
            ShowDats();
            return;
        }
        if (result is not { } r) return;

        if (r.Added > 0) {
            App.DatsChanged();                           // the open file is read once more with them
            SourcesChanged = true;
            ShowDats();
        }

        // The first ten refusals are shown; the log has them, in full, for anyone looking.
        List<string> said = new();
        if (r.Added > 0)
            said.Add($"{r.Added:N0} added{(r.Replaced > 0 ? $", {r.Replaced:N0} of them in place of one with the same name" : "")}.");
        if (r.NotDats > 0)
            said.Add($"{r.NotDats:N0} file{(r.NotDats == 1 ? " was" : "s were")} not a DAT file.");
        if (r.Refused.Count > 0) {
            said.Add($"{r.Refused.Count:N0} could not be read:");
            // With 15 refusals, ten reasons are listed, then "and 5 more".
            said.AddRange(r.Refused.Take(10));
            if (r.Refused.Count > 10) said.Add($"and {r.Refused.Count - 10:N0} more (the log has them all).");
            foreach (string why in r.Refused) Serilog.Log.Warning("DAT not added: {Why}", why);
        }
        // When nothing was added, a message always appears. With no other detail, the fallback
        // text is shown.
        if (r.Added == 0) {
            MessageDialog.Show(this, "DAT files", "Nothing to add",
                said.Count > 0 ? string.Join("\n", said) : "It holds no DAT files.");
            return;
        }
        // A clean add stays silent. The message appears only when something was skipped or
        // refused.
        if (r.NotDats > 0 || r.Refused.Count > 0)
            MessageDialog.Show(this, "DAT files", "Not all were added", string.Join("\n", said));
    }

    private void OnRemoveDat(object sender, RoutedEventArgs e) {
        // The Remove button's DataContext is the row it sits in.
        if ((sender as FrameworkElement)?.DataContext is not DatRow { Dat: var dat }) return;
        try {
            DatLibrary.Remove(AppPaths.DatDirectory, new(dat.File));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or System.Text.Json.JsonException) {
            MessageDialog.Show(this, "DAT files", "It could not be removed", ex.Message);
        }
        // These run even when removal failed, so the list and the open file follow what is on
        // disk.
        App.DatsChanged();                               // the open file is read once more without it
        SourcesChanged = true;
        ShowDats();
    }

    private void OnDownloadXvs(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(XvsPage) { UseShellExecute = true });

    private void OnDownloadAdfWorkshop(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(AdfWorkshopPage) { UseShellExecute = true });

    /// <summary>One of a column of DATs, its file and what it holds — the buttons rows carry go through <see cref="FrameworkElement.DataContext"/>.</summary>
    public sealed record DatRow(DatInfo Dat) {
        /// <summary>
        /// Formatted with the current culture, e.g. 12345 shows as "12,345" in English.
        /// </summary>
        public string EntriesText => Dat.Entries.ToString("N0");
    }

    private void OnSchemeChosen(object sender, SelectionChangedEventArgs e) {
        // Preview at once; the window picks the new colours up when the palette changes.
        if (IsLoaded && ColorSchemeBox.SelectedIndex >= 0)
            ColorSchemes.Apply((ColorScheme)ColorSchemeBox.SelectedIndex);
    }

    // Save and Cancel
    // ---------------

    private void OnSave(object sender, RoutedEventArgs e) {
        // With nothing selected the index is -1, which is saved as value 0, the first scheme.
        App.Settings.ColorScheme = (ColorScheme)Math.Max(0, ColorSchemeBox.SelectedIndex);
        App.Settings.AutoUpdate  = AutoUpdateSwitch.IsChecked == true;
        App.SaveSettings();

        // Must come before DialogResult. Setting that closes the window at once, and Closed reads
        // saved.
        saved = true;
        DialogResult = true;
    }

    /// <summary>
    /// Closing without saving; the Closed handler puts the old scheme back.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
