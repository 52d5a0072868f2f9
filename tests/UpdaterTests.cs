/*
 * Checks the updater against a local feed. An update is offered only when its version is newer
 * than the viewer assembly's own, a failing feed gives no update, and a downloaded installer is
 * returned only when its SHA-256 matches. The feed handler captures status and version as locals,
 * so changing them between calls changes the next reply.
 */
using System.Security.Cryptography;
using System.Text;

namespace SecurePdfViewer.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The assembly version is the baseline; adding one to the minor part makes a strictly newer
    /// version.
    /// </summary>
    private static readonly Version Current = typeof(ViewerUpdater).Assembly.GetName().Version;

    [Fact]
    public async Task OffersOnlyANewerVersionAndNothingWhenTheFeedFails()
    {
        var (status, version) = (200, new Version(Current.Major, Current.Minor + 1).ToString());
        using var feed = new TestServer((_, _) => (status, $"{{\"version\": \"{version}\", \"installerUrl\": \"setup.msi\", \"sha256\": \"ab\", \"mandatory\": true, \"message\": \"Fixes\"}}"));
        var updater = new ViewerUpdater(feed.Url + "feed");

        var update = await updater.CheckAsync(CancellationToken.None);
        // The relative installerUrl "setup.msi" is resolved against the feed URL.
        Assert.Equal(new ViewerUpdate(new Version(version), new Uri(feed.Url + "setup.msi"), "ab", true, "Fixes"), update);

        version = Current.ToString();
        // An equal version gives null.
        Assert.Null(await updater.CheckAsync(CancellationToken.None));

        (status, version) = (500, "99.0");
        // A 500 gives null rather than an exception, even with a much higher version.
        Assert.Null(await updater.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadGivesTheInstallerOnlyWhenItsHashMatches()
    {
        using var server = new TestServer((_, _) => (200, "installer"));
        // The expected hash is upper-case hex with the dashes removed.
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("installer"))).Replace("-", "");
        var update = new ViewerUpdate(new Version(99, 0), new Uri(server.Url + "setup.msi"), sha256, false, "");
        var updater = new ViewerUpdater(server.Url);

        var path = await updater.DownloadAsync(update, CancellationToken.None);
        Assert.Equal(("setup.msi", "installer"), (Path.GetFileName(path), File.ReadAllText(path)));

        // A hash that differs from the body's makes the download throw instead of returning a
        // path.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(update with { Sha256 = new string('0', 64) }, CancellationToken.None));
    }
}
