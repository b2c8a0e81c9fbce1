/*
 * Serves every path on a free loopback port from a background loop. Each request body is read,
 * recorded with its method and path in Requests, and answered with the fixed JSON body. Dispose
 * closes the listener, which ends the loop.
 */
using System.Net;
using System.Text;

namespace DallaRex.Tests.Security;

/// <summary>A one-route HTTP server on 127.0.0.1 standing in for the central server in tests.</summary>
internal sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }
    public List<(string Method, string Path, string Body)> Requests { get; } = new();

    public TestHttpServer(string responseBody)
    {
        // The port is chosen up front so Url is known before any test sends to it; the prefix
        // needs its trailing slash.
        Url = $"http://127.0.0.1:{TestPaths.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                using var reader = new StreamReader(ctx.Request.InputStream);
                string requestBody = await reader.ReadToEndAsync();
                // The loop runs on a pool thread while the test reads Requests, so additions take
                // the list's lock.
                lock (Requests) Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, requestBody));
                byte[] body = Encoding.UTF8.GetBytes(responseBody);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
