/*
 * Shows a plain-text report of the current analysis and saves it as HTML, JSON or CSV through a
 * save dialog, reporting the outcome through Status. With no analysis the preview reads "No disk
 * open" and every save returns at once.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Analysis;

namespace DiskAnalyzer.Views;

public partial class ReportView : UserControl
{
    public event Action<string>? Status;

    private DiskAnalysis? analysis;

    public ReportView()
    {
        InitializeComponent();
        // Gives the preview its "No disk open" text before any disk is shown.
        Show(null);
    }

    /// <summary>Shows the report of <paramref name="analysis"/>.</summary>
    public void Show(DiskAnalysis? analysis)
    {
        this.analysis = analysis;
        Preview.Text = analysis is null ? "No disk open" : Report.Text(analysis);
    }

    private void Save(string kind, string extension, Func<DiskAnalysis, string> make)
    {
        if (analysis is null) return;
        // For a side B disk the suggested name comes from Disk.Name rather than the file name,
        // then " report" and the extension follow.
        var dialog = new SaveFileDialog
        {
            Title = "Save the report as " + kind,
            Filter = $"{kind} (*{extension})|*{extension}",
            FileName = (analysis.Disk.IsSideB ? analysis.Disk.Name : Path.GetFileNameWithoutExtension(analysis.Disk.Path))
                       + " report" + extension,
            InitialDirectory = Path.GetDirectoryName(analysis.Disk.Path),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        // Written as UTF-8 without a byte order mark; only I/O and access errors are caught, and
        // their return skips the success message.
        try { File.WriteAllText(dialog.FileName, make(analysis), new UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status?.Invoke("The report could not be saved: " + ex.Message);
            return;
        }
        Status?.Invoke("Saved the report to " + dialog.FileName);
    }

    private void OnSaveHtml(object sender, RoutedEventArgs e) => Save("HTML", ".html", Report.Html);
    private void OnSaveJson(object sender, RoutedEventArgs e) => Save("JSON", ".json", Report.Json);
    private void OnSaveCsv(object sender, RoutedEventArgs e) => Save("CSV", ".csv", Report.Csv);
}
