/*
 * Starts the main window against a feed server bound to the configured UpdateFeedUrl. It checks
 * the window's state while the update check is still waiting, then checks that declining a
 * mandatory update closes the window. The feed handler signals when it is asked and blocks until
 * the test releases it, so the toolbar and status text are read at a known point before any update
 * reply arrives.
 */
using System.Configuration;

namespace SecurePdfViewer.Tests;

public class StartTests
{
    [Fact]
    public void MainWindowStartsUnprotectedWithOnlyOpenActionsAndClosesWhenMandatoryUpdateIsDeclined()
    {
        // feedAsked tells the test the check has begun; answer holds the reply back for up to 30
        // seconds.
        var feedAsked = new ManualResetEventSlim();
        var answer = new ManualResetEventSlim();
        using var feed = new TestServer((_, _) =>
        {
            feedAsked.Set();
            answer.Wait(TimeSpan.FromSeconds(30));
            return (200, "{\"version\": \"99.0\", \"installerUrl\": \"setup.msi\", \"sha256\": \"00\", \"mandatory\": true}");
        }, ConfigurationManager.AppSettings["UpdateFeedUrl"]);
        var closed = new ManualResetEventSlim();
        var form = UiThread.Invoke(() =>
        {
            var main = new Form1();
            main.FormClosed += (_, _) => closed.Set();
            main.Show();
            return main;
        });

        Assert.True(feedAsked.Wait(TimeSpan.FromSeconds(30)));
        // The status label text and each button's enabled state are read on the UI thread.
        var (status, enabled) = UiThread.Invoke(() =>
        {
            var items = Descendants(form).OfType<ToolStrip>().SelectMany(strip => strip.Items.OfType<ToolStripItem>()).ToList();
            return (items.OfType<ToolStripStatusLabel>().Single().Text,
                items.OfType<ToolStripButton>().ToDictionary(button => button.Text, button => button.Enabled));
        });
        Assert.Equal("Screen capture protection unavailable.", status);
        Assert.True(enabled["My documents"] && enabled["Open file"] && enabled["Open link"]);
        // With no document open, printing, fitting and zoom stay disabled.
        Assert.False(enabled["Print"] || enabled["Fit page"] || enabled["Fit width"] || enabled["+"] || enabled["-"]);

        answer.Set();
        Form? prompt = null;
        // Polls for up to 30 seconds for a form titled "Viewer update available".
        for (var i = 0; i < 300 && prompt is null; i++)
        {
            Thread.Sleep(100);
            prompt = UiThread.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Viewer update available"));
        }

        Assert.NotNull(prompt);
        // Closing the prompt without accepting declines the update, and since the feed marked it
        // mandatory the main form must close.
        UiThread.Invoke(() => { prompt!.Close(); return 0; });
        Assert.True(closed.Wait(TimeSpan.FromSeconds(30)), "declining a mandatory update closes the viewer");
    }

    /// <summary>
    /// Walks the whole control tree, so tool strips inside containers are found too.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
    {
        return new[] { control }.Concat(control.Controls.OfType<Control>().SelectMany(Descendants));
    }
}
