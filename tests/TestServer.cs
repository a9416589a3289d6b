/*
 * Gives tests canned HTTP responses on a free loopback port. The constructor picks the port,
 * starts the listener and leaves Serve running in the background. Dispose closes the listener,
 * which ends that loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DrariVex.Tests;

/// <summary>
/// Serves fixed bodies by path from an HttpListener on http://127.0.0.1; any other path is a 404.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, byte[]> bodies;
    internal string Address { get; }

    internal TestServer(Dictionary<string, byte[]> bodies)
    {
        this.bodies = bodies;
        // Binding to port 0 lets the system choose a free port, which is released again so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Address);
        listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending wait throws and the loop returns.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The lookup uses only the path, so keys must start with "/" and any query string is
            // ignored.
            if (bodies.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
