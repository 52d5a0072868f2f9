/*
 * Tests the customer library flow against an in-process HTTP server. It covers the client
 * activating this device and then fetching its document list, the server's error text becoming the
 * exception message, and a secure link opening the library dialog with its fields filled in. The
 * Library handler plays the server: it accepts only customer C-1 with token "right", answers the
 * activate path with an empty object, and answers any other path with a one-grant list. The last
 * test drives Form1 on the shared UI thread and polls the open forms until the dialog appears.
 */
using System.Reflection;

namespace SecurePdfViewer.Tests;

public class LibraryTests
{
    /// <summary>
    /// The identity is taken once per test instance and passed to both calls, so the activation
    /// body can be checked for its id.
    /// </summary>
    private readonly DeviceIdentity _device = DeviceIdentity.Current();

    private static (int, string) Library(string path, string body)
    {
        // The check matches serialized JSON literally, so it relies on the client writing
        // customerCode directly before accessToken with no spaces; a token of "wrong" ends up here
        // with 401.
        if (!body.Contains("\"customerCode\":\"C-1\",\"accessToken\":\"right\""))
        {
            return (401, "{\"error\": \"The access token is not valid.\"}");
        }

        return path == "/api/customer/activate"
            ? (200, "{}")
            : (200, "[{\"id\": \"grant-1\", \"documentName\": \"Handbook\"}]");
    }

    [Fact]
    public async Task ActivatesThisDeviceThenListsTheCustomersDocuments()
    {
        using var server = new TestServer(Library);
        var client = new CustomerAccessClient();
        var credentials = new CustomerCredentials { ServerUrl = server.Url, CustomerCode = "C-1", AccessToken = "right" };

        await client.ActivateAsync(credentials, _device);
        var documents = await client.GetDocumentsAsync(credentials, _device);

        // Activation must be the first request, and the device id is looked for only in that first
        // body.
        Assert.Equal(new[] { "/api/customer/activate", "/api/customer/documents" }, server.Requests.Select(request => request.Path));
        Assert.Contains($"\"deviceId\":\"{_device.Id}\"", server.Requests[0].Body);
        var document = Assert.Single(documents);
        Assert.Equal(("grant-1", "Handbook"), (document.Id, document.DocumentName));
    }

    [Fact]
    public async Task WrongAccessTokenGivesTheServersMessage()
    {
        using var server = new TestServer(Library);
        var credentials = new CustomerCredentials { ServerUrl = server.Url, CustomerCode = "C-1", AccessToken = "wrong" };

        // The message asserted below is the error field of the 401 body, not a generic status
        // text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new CustomerAccessClient().ActivateAsync(credentials, _device));

        Assert.Equal("The access token is not valid.", error.Message);
    }

    [Fact]
    public void SecureLinkWithoutGrantOpensTheLibraryWithTheLinksCredentials()
    {
        var form = UiThread.Invoke(() => new Form1());
        // The method is non-public, so it is reached by reflection; posting the call to the UI
        // thread's context lets its async continuations run on that message loop.
        var open = typeof(Form1).GetMethod("OpenSecureUrlAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        UiThread.Invoke(() =>
        {
            // The server URL is percent-encoded in the link, and the server box is expected to
            // show it decoded.
            SynchronizationContext.Current!.Post(_ => open.Invoke(form, ["ixlatro-secure://open?server=https%3A%2F%2Fdocs.example.com&customerCode=C-7&accessToken=link-token"]), null);
            return 0;
        });

        CustomerLibraryDialog? dialog = null;
        // Polls up to 100 times with 100 ms sleeps, giving the dialog about ten seconds to appear.
        for (var i = 0; i < 100 && dialog is null; i++)
        {
            Thread.Sleep(100);
            dialog = UiThread.Invoke(() => Application.OpenForms.OfType<CustomerLibraryDialog>().FirstOrDefault());
        }

        Assert.NotNull(dialog);
        // The field texts are read on the UI thread before the dialog is closed and the form
        // disposed; the assert comes after cleanup.
        var fields = UiThread.Invoke(() => new[] { "serverBox", "codeBox", "tokenBox" }.Select(name => dialog!.Controls.Find(name, true).Single().Text).ToList());
        UiThread.Invoke(() => { dialog!.Close(); return 0; });
        UiThread.Invoke(() => { form.Dispose(); return 0; });
        Assert.Equal(new[] { "https://docs.example.com", "C-7", "link-token" }, fields);
    }
}
