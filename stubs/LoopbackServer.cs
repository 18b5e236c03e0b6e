// The loopback HTTP server under the server stand-ins of stubs/: it listens on 127.0.0.1 with a
// free port and hands each request to the stand-in that derives from it.
using System.Net;
using System.Net.Sockets;

namespace TreiberPilot.Stubs;

public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LoopbackServer()
    {
        // The port is free when the probe stops; HttpListener takes it right after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Address.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Base address of the server, ending in a slash.</summary>
    public Uri Address { get; }

    /// <summary>Closes the listener, which ends the loop. The loop is not awaited: a GetContext call
    /// that races the closing may never complete.</summary>
    public void Dispose() => _listener.Close();

    /// <summary>Answers one request; the stand-in decides from the request alone.</summary>
    protected abstract (int Status, string ContentType, byte[] Body) Answer(HttpListenerRequest request);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return; // closed
            }

            _ = Task.Run(() =>
            {
                var (status, type, body) = Answer(context.Request);
                try
                {
                    context.Response.StatusCode = status;
                    context.Response.ContentType = type;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
                {
                    // The client went away.
                }
            });
        }
    }
}
