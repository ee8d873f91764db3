/*
 * Serves HTTP on a free loopback port. Each incoming request is recorded in Requests as its
 * method, path, key query parameter, UTF-8 body and Range header, then passed to the handler,
 * whose Reply sets the status, headers and body. A single background loop takes requests one after
 * another until the listener is closed. Tests read Requests after their calls to see what the
 * program asked.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace Program.Tests.Support;

/// <summary>
/// A small HTTP server on 127.0.0.1 that plays the web APIs and the update server.
/// </summary>
public sealed class FakeServer : IDisposable
{
    /// <summary>
    /// Key is the "key" query value, or empty when there is none. Range is null when the header is
    /// absent.
    /// </summary>
    public record Request(string Method, string Path, string Key, string Body, string? Range);

    public record Reply(int Status, byte[] Body, IDictionary<string, string>? Headers = null)
    {
        /// <summary>
        /// Text sends UTF-8 bytes, Json serializes with Newtonsoft and sends the result as text,
        /// and Empty sends no body.
        /// </summary>
        public static Reply Text(string text, int status = 200) => new(status, Encoding.UTF8.GetBytes(text));
        public static Reply Json(object value) => Text(JsonConvert.SerializeObject(value));
        public static Reply Empty(int status) => new(status, Array.Empty<byte>());
    }

    private readonly HttpListener _listener = new();
    private readonly Func<Request, Reply> _handler;

    public ConcurrentQueue<Request> Requests { get; } = new();
    public string Url { get; }

    public FakeServer(Func<Request, Reply> handler)
    {
        _handler = handler;
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// An address on this machine where nothing listens.
    /// </summary>
    public static string Unreachable => $"http://127.0.0.1:{FreePort()}";

    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is read and then released for the
    /// caller to use.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync throws once Dispose has closed the listener, and the loop then
                // ends.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // The request body is read in full before the handler sees the request.
            string body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.QueryString["key"] ?? string.Empty, body, context.Request.Headers["Range"]);
            Requests.Enqueue(request);

            Reply reply = _handler(request);
            context.Response.StatusCode = reply.Status;
            // A null Headers means no extra headers are added.
            foreach (var header in reply.Headers ?? new Dictionary<string, string>())
                context.Response.Headers[header.Key] = header.Value;
            // The length is set before the body is written, so the response goes out with a fixed
            // Content-Length.
            context.Response.ContentLength64 = reply.Body.Length;
            // A write error is swallowed so that one client dropping its connection does not end
            // the loop for later requests.
            try
            {
                await context.Response.OutputStream.WriteAsync(reply.Body);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }
    }

    public void Dispose()
    {
        // Closing the listener stops IsListening and makes the pending GetContextAsync throw,
        // which ends Serve.
        _listener.Close();
    }
}
