using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>One report from the work going on the other side.</summary>
public readonly record struct ProgressReport(string? Status, double? Percent);

/// <summary>
/// The little box shown while work runs off the window's own thread, with a caption,
/// a bar and a Stop button.
/// </summary>
public partial class ProgressDialog : Window
{
    readonly Func<IProgress<ProgressReport>, CancellationToken, Task> work;
    readonly CancellationTokenSource cts = new();
    bool running;

    ProgressDialog(string caption, bool determinate,
                   Func<IProgress<ProgressReport>, CancellationToken, Task> work)
    {
        InitializeComponent();
        this.work = work;
        Title = caption;
        CaptionText.Text = caption;
        Bar.IsIndeterminate = !determinate;
    }

    /// <summary>The exception the work ended with, if it ended with one.</summary>
    public Exception? Error { get; private set; }

    /// <summary>True if the person used Stop, in which case the work has been abandoned.</summary>
    public bool WasCancelled { get; private set; }

    /// <summary>A moving bar with a caption: for work of unknown length.</summary>
    public static ProgressDialog Indeterminate(Window? owner, string caption, Func<CancellationToken, Task> work)
        => new(caption, false, (_, cancel) => work(cancel)) { Owner = owner };

    /// <summary>A moving bar with a line of text beneath it, updated as the work reports.</summary>
    public static ProgressDialog WithStatus(Window? owner, string caption,
                                            Func<IProgress<ProgressReport>, CancellationToken, Task> work)
        => new(caption, false, work) { Owner = owner };

    /// <summary>A filling bar, for work that can say how far through it is.</summary>
    public static ProgressDialog Determinate(Window? owner, string caption,
                                             Func<IProgress<ProgressReport>, CancellationToken, Task> work)
        => new(caption, true, work) { Owner = owner };

    /// <summary>
    /// Setting DialogResult below needs the box to have been opened with ShowDialog. Every
    /// exception is caught here because an async void handler has nowhere else to send it.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        running = true;
        // Created on the window's thread, so Report runs there whatever thread the work reports
        // from.
        var progress = new Progress<ProgressReport>(Report);
        try
        {
            await work(progress, cts.Token);
        }
        catch (OperationCanceledException) { WasCancelled = true; }
        catch (Exception ex)               { Error = ex; }
        finally
        {
            // Cleared before DialogResult closes the window, so OnClosing lets the close through
            // and disposes the token source.
            running = false;
            // Work that returns normally after Stop counts as success; only an
            // OperationCanceledException sets WasCancelled.
            DialogResult = Error is null && !WasCancelled;
        }
    }

    void Report(ProgressReport report)
    {
        if (report.Status is not null) StatusText.Text = report.Status;
        if (report.Percent is double percent)
        {
            Bar.IsIndeterminate = false;
            // Out-of-range reports are pinned: 120 shows as 100, -5 as 0.
            Bar.Value = Math.Clamp(percent, 0, 100);
        }
    }

    void OnCancel(object sender, RoutedEventArgs e)
    {
        // Stop only asks; the box stays until the work notices the token and ends. Escape reaches
        // here too, since the button is IsCancel.
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling…";
        cts.Cancel();
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (running)
        {
            e.Cancel = true;                   // The X button means Stop, until the work has ended.
            cts.Cancel();
        }
        else cts.Dispose();
    }
}
