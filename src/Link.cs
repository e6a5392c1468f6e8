/*
 * Keeps one WebSocket connection alive on a background task. Run connects, sends queued outgoing
 * text while Read collects incoming messages, and on any drop or failure clears its state, waits
 * two seconds and tries again until Dispose cancels. Send and Drain are the game-thread side and
 * reach the background task only through concurrent queues. The Connected event is raised from
 * inside Drain, on whichever thread enumerates it, not from the socket task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;

namespace Bonecraft;

/// <summary>
/// Keeps a plain <see cref="ClientWebSocket"/> to the given address, reconnects
/// whenever it drops, and exposes messages as they arrive.
/// </summary>
internal sealed class Link : IDisposable
{
    public event Action? Connected;

    private readonly Uri uri;
    private readonly MelonLogger.Instance log;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Bounded to 256 messages, so TryAdd in Send drops a message rather than blocking when the
    /// queue is full.
    /// </summary>
    private readonly BlockingCollection<string> outbox = new(256);
    private readonly ConcurrentQueue<string> inbox = new();
    private readonly ConcurrentQueue<Action> mainThread = new();
    private volatile ClientWebSocket? socket;

    public Link(string url, MelonLogger.Instance log)
    {
        uri = new Uri(url);
        this.log = log;
    }

    public bool IsOpen => socket?.State == WebSocketState.Open;

    public void Start() => Task.Run(Run);

    public void Send(string json)
    {
        // Anything sent while disconnected is discarded, not held for the next connection.
        if (IsOpen) outbox.TryAdd(json);
    }

    /// <summary>runs the callbacks queued for the main thread, then yields the messages received so far</summary>
    public IEnumerable<string> Drain()
    {
        while (mainThread.TryDequeue(out var a)) a();
        while (inbox.TryDequeue(out var s)) yield return s;
    }

    private async Task Run()
    {
        // Limits the waiting message to one per outage; it is reset on connecting, so the next
        // outage logs again.
        bool announced = false;
        while (!stop.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(uri, stop.Token);
                socket = ws;
                announced = false;
                log.Msg($"connected to Minecraft at {uri}");
                mainThread.Enqueue(() => Connected?.Invoke());

                var read = Read(ws);
                while (ws.State == WebSocketState.Open && !read.IsCompleted)
                {
                    // The 100 ms timeout makes the loop recheck the socket and the reader at least
                    // that often, even when nothing is queued.
                    if (outbox.TryTake(out var json, 100, stop.Token))
                        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)),
                                           WebSocketMessageType.Text, true, stop.Token);
                }
                log.Warning("lost the connection to Minecraft");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                if (!announced) log.Msg($"waiting for Minecraft at {uri} ({e.GetType().Name})");
                announced = true;
            }
            finally
            {
                socket = null;
                while (outbox.TryTake(out _)) { } //no point holding a backlog of stale messages
            }

            // Cancellation during this pause ends the loop the same way as cancellation during
            // connect or send.
            try { await Task.Delay(2000, stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task Read(ClientWebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        var text = new StringBuilder();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) return;
                // Fragments accumulate until EndOfMessage, so a message larger than the 16 KB
                // buffer still reaches the inbox as one string.
                text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (r.EndOfMessage) { inbox.Enqueue(text.ToString()); text.Clear(); }
            }
        }
        catch { }
    }

    public void Dispose() => stop.Cancel();
}
