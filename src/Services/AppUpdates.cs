using System.Diagnostics;
using System.Windows;
using DiskAnalyzer.Dialogs;

namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// The update check as the windows use it: asked for from the menu, it always says what it found;
/// at start it speaks only of a newer version.
/// </summary>
public static class AppUpdates
{
    /// <summary>Checks now and tells the outcome: newer, up to date, or why it could not check.</summary>
    public static async Task CheckNowAsync(Window owner)
    {
        var answer = await UpdateCheck.RunAsync(App.Settings.UpdateUrl, AppVersion.Current);
        switch (answer.Status)
        {
            case UpdateStatus.Newer:
                OfferNewer(owner, answer);
                break;
            case UpdateStatus.UpToDate:
                MessageDialog.Show(owner, "Check for updates", "This is the latest version",
                    "You have " + AppVersion.Current + ".");
                break;
            default:
                Serilog.Log.Information("Update check failed: {Reason}", answer.Problem);
                MessageDialog.Show(owner, "Check for updates", "Could not check for updates", answer.Problem ?? "");
                break;
        }
    }

    /// <summary>The check at start: quiet unless there is a newer version.</summary>
    public static async Task CheckAtStartAsync(Window owner)
    {
        var answer = await UpdateCheck.RunAsync(App.Settings.UpdateUrl, AppVersion.Current);
        if (answer.Status == UpdateStatus.Newer)
            OfferNewer(owner, answer);
        else if (answer.Status == UpdateStatus.CouldNotCheck)
            Serilog.Log.Information("Update check at start failed: {Reason}", answer.Problem);
    }

    static void OfferNewer(Window owner, UpdateAnswer answer)
    {
        var page = Uri.TryCreate(answer.Page, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
        if (page is null)
        {
            MessageDialog.Show(owner, "Check for updates", "Version " + answer.Version + " is out",
                "You have " + AppVersion.Current + ".");
            return;
        }
        if (MessageDialog.Ask(owner, "Check for updates", "Version " + answer.Version + " is out",
                "You have " + AppVersion.Current + ".\n\n" + page, "Open the page", null, "Later") == Answer.Confirm)
            Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
    }
}
