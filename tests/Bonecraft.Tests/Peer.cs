/*
 * Serves one WebSocket client at a time on a loopback port. Accept runs in the background,
 * upgrades each request and makes it the current socket. It adds each completed text to Received,
 * where WaitConnected and Next read it, and Send writes on the current socket. Test
 * parallelization is off for the whole assembly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Bonecraft.Tests;

/// <summary>A loopback WebSocket peer playing the Minecraft side: records what the mod sends,
/// sends what a test tells it to. One client at a time; Stop drops it and stops listening.</summary>
internal sealed class Peer : IDisposable
{
    public readonly int Port;
    public string Url => $"ws://127.0.0.1:{Port}/";
    public readonly BlockingCollection<string> Received = new();
    private readonly HttpListener listener = new();
    private WebSocket socket;
    public volatile int Connections;

    public Peer(int port = 0)
    {
        Port = port != 0 ? port : FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(Accept);
    }

    private static int FreePort()
    {
        // Binding port 0 makes the system choose a free port, which is released again before the
        // HTTP listener claims it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task Accept()
    {
        // Closing the listener makes the pending wait throw, which ends this loop.
        try
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                // A newer connection replaces the earlier socket that Send uses.
                socket = ws;
                Connections++;
                var buffer = new byte[64 * 1024];
                var text = new StringBuilder();
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    if (r.EndOfMessage) { Received.Add(text.ToString()); text.Clear(); }
                }
            }
        }
        catch { }
    }

    /// <summary>Waits until a client is connected.</summary>
    public void WaitConnected(int connections = 1)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        // Both the connection count and an open current socket are needed.
        while (Connections < connections || socket?.State != WebSocketState.Open)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("no connection");
            Thread.Sleep(10);
        }
    }

    /// <summary>The next message the mod sent whose text contains the given part, skipping others.</summary>
    public string Next(string part, int seconds = 5)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Each take waits only for the time left. Messages without the part are removed and not
        // kept.
        while (Received.TryTake(out var m, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (m.Contains(part)) return m;
        throw new TimeoutException("nothing with " + part);
    }

    /// <summary>Sends one message, in as many fragments as given.</summary>
    public void Send(string json, int fragments = 1)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Rounds up: 116 bytes in 4 fragments makes 29 bytes each, sent at 0, 29, 58 and 87, with
        // only the last flagged as the message's end.
        int size = (bytes.Length + fragments - 1) / fragments;
        for (int i = 0; i < bytes.Length; i += size)
            socket.SendAsync(bytes.AsMemory(i, Math.Min(size, bytes.Length - i)), WebSocketMessageType.Text,
                i + size >= bytes.Length, default).AsTask().Wait();
    }

    public void Dispose()
    {
        // Aborts the client first; closing the listener then ends Accept.
        try { socket?.Abort(); } catch { }
        listener.Close();
    }
}
