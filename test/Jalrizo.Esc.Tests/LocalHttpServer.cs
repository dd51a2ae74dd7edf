/*
 * Runs a tiny HTTP server on the loopback address. It stands in for outside systems during tests,
 * answering every request with the same JSON body. Each request's method, path and query, ApiKey
 * header and body are recorded in Requests for later assertions. A background task accepts
 * requests one at a time until the listener is closed.
 */
using System.Net;
using System.Net.Sockets;

namespace Jalrizo.Esc.Tests;

/// <summary>A listener on 127.0.0.1 standing for the systems the module calls (push targets, the order system).</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Locked on itself while it is written, because the accept loop appends from a background task
    /// while test code may read it. An ApiKey entry is null when the header was absent.
    /// </summary>
    public List<(string Method, string Url, string ApiKey, string Body)> Requests { get; } = new();
    public string Url { get; }

    public LocalHttpServer(string responseBody)
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener only accepts prefixes that end with "/", and the same string doubles as the
        // base address callers use.
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                lock (Requests)
                {
                    Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["ApiKey"], reader.ReadToEnd()));
                }

                context.Response.ContentType = "application/json";
                // Every request gets the same responseBody, whatever its path or method.
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(responseBody));
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener ends IsListening, which stops the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
