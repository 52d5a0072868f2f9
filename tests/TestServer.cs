/*
 * Serves HTTP on loopback for tests. It picks a free port when no URL is given, then answers
 * requests on a background loop until it is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SecurePdfViewer.Tests;

/// <summary>
/// A loopback HTTP listener: each request's path and body are recorded and answered with the
/// handler's status and body.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer(Func<string, string, (int Status, string Body)> handler, string? url = null)
    {
        if (url is null)
        {
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end with a slash.
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
        }

        Url = url;
        _listener.Prefixes.Add(url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // Requests are handled one at a time, so a handler that blocks, as the feed in
                // StartTests does, holds up any later request.
                var context = await _listener.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The request is recorded before the handler is called, so tests can see it while
                // the handler is still blocked.
                Requests.Add((context.Request.Url.AbsolutePath, body));
                var (status, reply) = handler(context.Request.Url.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public List<(string Path, string Body)> Requests { get; } = new();

    public void Dispose()
    {
        // Closing the listener makes IsListening false, which ends the loop.
        _listener.Close();
    }
}
