using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskAnalyzer.Infrastructure;

/// <summary>What an update check found.</summary>
public enum UpdateStatus
{
    /// <summary>The manifest names a later version than the one running.</summary>
    Newer,
    UpToDate,
    /// <summary>The manifest could not be had or made no sense; <see cref="UpdateAnswer.Problem"/> says why.</summary>
    CouldNotCheck
}

/// <summary>The outcome of one check: the version the manifest offers and where it can be had.</summary>
public sealed record UpdateAnswer(UpdateStatus Status, string? Version = null, string? Page = null, string? Problem = null);

/// <summary>
/// Looks for a newer version in a small JSON manifest, <c>{"version": "1.2.0", "page": "https://…"}</c>,
/// read from the address in <see cref="AppSettings.UpdateUrl"/>.
/// </summary>
public static class UpdateCheck
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    sealed record Manifest(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("page")] string? Page);

    /// <summary>Compares the manifest at <paramref name="url"/> with <paramref name="current"/>. Never throws
    /// but for cancellation; every failure is a <see cref="UpdateStatus.CouldNotCheck"/>.</summary>
    public static async Task<UpdateAnswer> RunAsync(string url, string current, CancellationToken cancel = default)
    {
        Manifest? manifest;
        try
        {
            using var response = await Http.GetAsync(url, cancel);
            if (!response.IsSuccessStatusCode)
                return new(UpdateStatus.CouldNotCheck, Problem: $"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}");
            manifest = JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync(cancel));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                      or InvalidOperationException or ArgumentException or UriFormatException or NotSupportedException)
        {
            // A timeout arrives as a TaskCanceledException, a relative address as InvalidOperationException
            // and one that is not http or https as ArgumentException.
            return new(UpdateStatus.CouldNotCheck, Problem: ex is TaskCanceledException ? url + " did not answer in time" : ex.Message);
        }
        if (manifest?.Version is not { } offered || Parse(offered) is not { } latest)
            return new(UpdateStatus.CouldNotCheck, Problem: "The manifest at " + url + " names no version");
        if (Parse(current) is not { } running)
            return new(UpdateStatus.CouldNotCheck, Problem: "This program's version " + current + " cannot be compared");
        return new(latest > running ? UpdateStatus.Newer : UpdateStatus.UpToDate, offered, manifest.Page);
    }

    // "1.2", "v1.2.3" and "1.2.3-beta" compare by their numbers; anything else is no version.
    static Version? Parse(string text)
    {
        text = text.Trim().TrimStart('v', 'V');
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0)
            text = text[..cut];
        if (!System.Version.TryParse(text.Contains('.') ? text : text + ".0", out var v))
            return null;
        // 1.2 and 1.2.0 are the same version.
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }
}
