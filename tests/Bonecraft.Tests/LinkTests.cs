/*
 * Drives a Link against a peer that is absent at first, then drops and returns. The link keeps
 * retrying and joins a fragmented message. It raises Connected only through Drain and logs its
 * wait once. Open is the shared helper for a link that is already open.
 */
using System.Collections.Concurrent;
using MelonLoader;
using Xunit;

namespace Bonecraft.Tests;

public class LinkTests
{
    internal static readonly MelonLogger.Instance Log = new("test");

    /// <summary>A started Link, open to the peer; its Connected waits in Drain.</summary>
    internal static Link Open(Peer peer)
    {
        var link = new Link(peer.Url, Log);
        link.Start();
        peer.WaitConnected();
        Until(() => link.IsOpen);
        return link;
    }

    internal static void Until(Func<bool> done)
    {
        // Polls every 10 ms for at most 5 seconds, then asserts one final check.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(10);
        Assert.True(done());
    }

    [Fact]
    public void ConnectsJoinsFragmentsAndReconnects()
    {
        var logged = new ConcurrentQueue<string>();
        Action<string, string> onLog = (_, text) => logged.Enqueue(text);
        MelonLogger.Logged += onLog;
        var peer = new Peer();
        // Only the port is kept, so a later Peer on that port answers the retrying link.
        peer.Dispose(); // nobody listens yet
        using var link = new Link(peer.Url, Log);
        int connected = 0;
        link.Connected += () => connected++;
        try
        {
            link.Start();
            Until(() => logged.Any(t => t.StartsWith($"waiting for Minecraft at {peer.Url}")));
            Thread.Sleep(2500); // a second attempt fails
            peer = new Peer(peer.Port);
            peer.WaitConnected();
            Until(() => logged.Contains($"connected to Minecraft at {peer.Url}"));

            var json = "{\"t\":\"x\",\"s\":\"" + new string('a', 100) + "\"}";
            // The 116 bytes go in four fragments of 29 and must arrive as one message.
            peer.Send(json, 4);
            Thread.Sleep(200);
            // Connected is raised from Drain, not at connect time.
            Assert.Equal(0, connected);
            var got = new List<string>();
            Until(() => { got.AddRange(link.Drain()); return string.Concat(got) == json; });
            Assert.Equal(json, Assert.Single(got));
            Assert.Equal(1, connected);

            peer.Dispose();
            Until(() => !link.IsOpen);
            // This is sent while closed, and the next message the peer sees is the one sent after
            // reopening.
            link.Send("{\"t\":\"lost\"}");
            peer = new Peer(peer.Port);
            peer.WaitConnected();
            Until(() => link.IsOpen);
            link.Send("{\"t\":\"after\"}");
            Assert.Equal("{\"t\":\"after\"}", peer.Next("\"t\""));
            Until(() => link.Drain().Count() == 0 && connected == 2);
            // The wait message is logged only once across both outages.
            Assert.Single(logged, t => t.StartsWith($"waiting for Minecraft at {peer.Url}"));
        }
        finally
        {
            MelonLogger.Logged -= onLog;
            peer.Dispose();
        }
    }
}
