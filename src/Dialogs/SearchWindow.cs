using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// The search box: finds entries by name and by the bytes behind them. Its own window, open
/// while you read elsewhere; it lists what it found, and <see cref="show"/>
/// shows the one you double-click.
/// </summary>
public partial class SearchWindow : Window
{
    /// <summary>Searches inside one volume, or across the set, reporting as it goes.</summary>
    public delegate int Run(NamePattern names, byte[]? needle, Action<SearchHit> found,
                            Action<string> at, CancellationToken cancel);

    readonly Run run;
    readonly Action<SearchHit> show;
    readonly ObservableCollection<SearchHit> hits = new();
    /// <summary>
    /// Non-null exactly while a search runs; that is what turns the Search button into Stop.
    /// </summary>
    CancellationTokenSource? work;

    SearchWindow(string place, Run run, Action<SearchHit> show)
    {
        InitializeComponent();
        this.run = run;
        this.show = show;
        HeadingText.Text    = place;
        HeadingText.ToolTip = place;          // Paths are what ellipsis is for.
        Results.ItemsSource = hits;
        Loaded             += (_, _) => NameBox.Focus();
    }

    public static void Open(Window? owner, string place, Run run, Action<SearchHit> show)
    {
        var window = new SearchWindow(place, run, show);
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        window.Show();
    }

    async void OnSearch(object sender, RoutedEventArgs e)
    {
        // While a search runs, the Search button is Stop.
        if (work is not null) { work.Cancel(); return; }

        NamePattern names = new(NameBox.Text);
        string?     text  = ContainingBox.Text.Trim();
        byte[]?     needle;
        // Text the pattern parser rejects shows its message, and no search starts.
        try { needle = text.Length == 0 ? null : IFF.Pattern(text); }
        catch (FormatException ex) { StatusText.Text = ex.Message; return; }
        if (needle is null && names.Pattern.Length == 0) { StatusText.Text = "Give something to search for."; return; }
        if (needle is null && names.HasWildcard && names.Pattern.Replace("#?", "").Trim('*', '?', '|', ' ').Length == 0) { StatusText.Text = "Give a name to look for."; return; }
        // A needle of two bytes or fewer is refused before any search starts.
        if (needle is { Length: <= 2 })
        {
            MessageDialog.Show(this, "Which letters",
                               "Two letters, or fewer, are found in nearly anything.",
                               "Give the search more of the name, or a little more of the bytes.");
            return;
        }

        // The previous search's hits go.
        Results.SelectedItem = null;
        hits.Clear();
        var cts = new CancellationTokenSource();
        // Set before the first await, so a click during the search takes the Stop path above.
        work              = cts;
        SearchButton.Content = "Stop";

        Func<int, string> summary;
        try
        {
            // run executes on a pool thread, so every callback goes back through the dispatcher
            // before touching the list or the status line.
            int looked = await Task.Run(() => run(names, needle,
                                                  hit => Dispatcher.BeginInvoke(new Action(() => hits.Add(hit))),
                                                  path => Dispatcher.BeginInvoke(new Action(() =>
                                                  {
                                                      if (!ReferenceEquals(work, cts)) return;  // A later search owns the text now.
                                                      StatusText.Text = "Searching " + path;
                                                  })),
                                                  cts.Token));
            // looked is whatever count run returns; the hit count is taken later, once queued hits
            // have landed.
            summary = n => $"{n:N0} found among {looked:N0}";
        }
        catch (OperationCanceledException)
        {
            summary = n => $"{n:N0} found before Stop";
        }
        catch (Exception ex)
        {
            summary = n => $"{n:N0} found; stopped: {ex.Message}";
        }
        finally
        {
            // Once this is null, status callbacks still queued for this search see a different
            // owner and drop out.
            work                 = null;
            SearchButton.Content = "Search";
            cts.Dispose();
        }

        // Hits reported last are still queued; let them land before counting.
        await Dispatcher.InvokeAsync(() => { }).Task;
        StatusText.Text = summary(hits.Count);
    }

    void OnResultDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no row selected does nothing.
        if (Results.SelectedItem is SearchHit hit) show(hit);
    }

    /// <summary>
    /// Closing the window stops a running search; it does not wait for it to end.
    /// </summary>
    void OnClosed(object? sender, EventArgs e) => work?.Cancel();
}
