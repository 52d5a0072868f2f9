using System.Configuration;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

/// <summary>
/// Reads the update feed named by the UpdateFeedUrl setting, downloads and checks the installer,
/// and hands it to Windows Installer.
/// </summary>
internal sealed class ViewerUpdater
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _feedUrl;

    public ViewerUpdater(string? feedUrl = null)
    {
        _feedUrl = feedUrl ?? ConfigurationManager.AppSettings["UpdateFeedUrl"] ?? "";
    }

    /// <summary>
    /// Null when there is no newer version, and also when the feed is unset, unreachable or broken,
    /// so the viewer always starts.
    /// </summary>
    public async Task<ViewerUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(_feedUrl, UriKind.Absolute, out var feedUri))
        {
            return null;
        }

        try
        {
            var feed = await _http.GetFromJsonAsync<UpdateFeed>(feedUri, cancellationToken);
            var current = typeof(ViewerUpdater).Assembly.GetName().Version;
            if (feed is null || !Version.TryParse(feed.Version, out var version) || version <= current)
            {
                return null;
            }

            return new ViewerUpdate(version, new Uri(feedUri, feed.InstallerUrl), feed.Sha256, feed.Mandatory, feed.Message);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the installer to a temporary folder and returns its path. Throws when its SHA-256 is
    /// not the one the feed gave.
    /// </summary>
    public async Task<string> DownloadAsync(ViewerUpdate update, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(update.InstallerUri, cancellationToken);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(hash, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The downloaded installer does not match its SHA-256 checksum.");
        }

        var folder = Path.Combine(Path.GetTempPath(), "SecurePdfViewerUpdate");
        Directory.CreateDirectory(folder);
        var fileName = Path.GetFileName(update.InstallerUri.LocalPath);
        var path = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? $"SecurePdfViewer-{update.Version}.msi" : fileName);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static void StartInstaller(string installerPath)
    {
        Process.Start(new ProcessStartInfo("msiexec", $"/i \"{installerPath}\"") { UseShellExecute = false })?.Dispose();
    }

    private sealed class UpdateFeed
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("installerUrl")]
        public string InstallerUrl { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }
}
