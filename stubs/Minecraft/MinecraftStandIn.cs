// A stand-in for the Minecraft mod that the game mod (Bonecraft) talks to over a WebSocket: it runs
// no game and draws nothing. It answers the game mod's JSON text messages (punch → mined,
// blockinfo, tex, sound; hello is only printed) from a small table of blocks and keeps the mined
// state of every cell for its life. It publishes no frames: the real mod's frame mapping is a
// named shared-memory map, which is Windows only.
// Usage: Minecraft [ws://127.0.0.1:25600]; Ctrl+C (or SIGTERM) stops it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bonecraft.Stubs;

public sealed class MinecraftStandIn
{
    /// <summary>The game mod's default Url setting.</summary>
    public const string DefaultUrl = "ws://127.0.0.1:25600";

    // Relaxed, so the '+' in base64 and in keys like "stone|+x" is written as is.
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex Base64 = new("\"([A-Za-z0-9+/]{16})[A-Za-z0-9+/]{24,}=*\"");

    private readonly string url;
    private readonly TextWriter log;
    // Every cell hit so far, by x, y, z: its block from the first hit on, and how far it is mined.
    private readonly ConcurrentDictionary<(int, int, int), Cell> cells = new();
    private int clients;

    private sealed class Cell { public string Block; public float Progress; public bool Broken; }

    public MinecraftStandIn(string url, TextWriter log)
    {
        this.url = url ?? DefaultUrl;
        this.log = log ?? TextWriter.Null;
    }

    public static async Task Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        await new MinecraftStandIn(args.Length > 0 ? args[0] : DefaultUrl, Console.Out).RunAsync(stop.Token);
    }

    /// <summary>Listens until cancelled, each client on its own task; then closes them and returns.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var uri = new Uri(url);
        string prefix = (uri.Scheme == "wss" ? "https://" : "http://") + uri.Authority + uri.AbsolutePath.TrimEnd('/') + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Say($"listening on {url} (a stand-in: no game, no frames)");
        var running = new List<Task>();
        var cancelled = Task.Delay(Timeout.Infinite, ct);
        while (true)
        {
            var accept = listener.GetContextAsync();
            if (await Task.WhenAny(accept, cancelled) == cancelled)
            {
                _ = accept.ContinueWith(a => a.Exception);   // fails once the listener closes
                break;
            }
            var context = await accept;
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }
            int id = Interlocked.Increment(ref clients);
            running.RemoveAll(t => t.IsCompleted);
            running.Add(Task.Run(() => Serve(context, id, ct)));
        }
        // The clients get their close frames before the listener (and with it their connections) goes.
        await Task.WhenAll(running);
        listener.Close();
        Say("stopped");
    }

    private async Task Serve(HttpListenerContext context, int id, CancellationToken ct)
    {
        WebSocket ws;
        try { ws = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch (Exception e) { Say($"[{id}] handshake failed: {e.Message}"); return; }
        Say($"[{id}] connected from {context.Request.RemoteEndPoint}");
        var told = new HashSet<string>();   // block ids whose info went with a mined answer to this client
        using var closing = ct.Register(() => _ = Close(ws, context));
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                Say($"[{id}] <- {text}");
                string answer;
                try { answer = Answer(text, told); }
                catch (Exception e) { Say($"[{id}] bad message ({e.GetType().Name}: {e.Message})"); continue; }
                if (answer == null)
                    continue;
                await ws.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, CancellationToken.None);
                Say($"[{id}] -> {Base64.Replace(answer, m => $"\"{m.Groups[1].Value}…({m.Length - 2} chars)\"")}");
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException or IOException) { }
        finally
        {
            ws.Dispose();
            Say($"[{id}] disconnected");
        }
    }

    /// <summary>On cancel: a close frame, and the connection cut a second later if the client doesn't answer it.</summary>
    private static async Task Close(WebSocket ws, HttpListenerContext context)
    {
        try
        {
            using var timeout = new CancellationTokenSource(1000);
            await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Minecraft stopped", timeout.Token);
            await Task.Delay(1000);
        }
        catch { }
        try { ws.Abort(); context.Response.Abort(); } catch { }   // the response's abort drops the connection
    }

    /// <summary>The answer to one message, or null for none (hello, unknown types, punches on air).</summary>
    private string Answer(string text, HashSet<string> told)
    {
        using var doc = JsonDocument.Parse(text);
        var m = doc.RootElement;
        JsonObject o;
        switch (m.GetProperty("t").GetString())
        {
            case "punch":
                o = Punch(m, told);
                break;
            case "blockinfo":
                string block = m.GetProperty("block").GetString();
                o = new JsonObject { ["t"] = "blockinfo", ["block"] = block };
                BlockTable.AddInfo(o, block);
                break;
            case "tex":
                string key = m.GetProperty("block").GetString();
                byte[] rgba = BlockTable.Texture(key);
                int size = rgba == null ? 0 : 16;
                o = new JsonObject
                {
                    ["t"] = "tex", ["block"] = key, ["w"] = size, ["h"] = size,
                    ["rgba"] = rgba == null ? null : Convert.ToBase64String(rgba),
                };
                break;
            case "sound":
                string ev = m.GetProperty("event").GetString();
                o = new JsonObject { ["t"] = "sound", ["event"] = ev, ["variants"] = BlockTable.Sound(ev) };
                break;
            default:
                return null;
        }
        return o?.ToJsonString(Options);
    }

    /// <summary>
    /// A hit on a cell: the cell holds the hinted block from its first hit on and is mined by the
    /// ticks given; broken at progress 1, air from then on (no answer).
    /// </summary>
    private JsonObject Punch(JsonElement m, HashSet<string> told)
    {
        var c = m.GetProperty("cell");
        var at = (c[0].GetInt32(), c[1].GetInt32(), c[2].GetInt32());
        string hint = m.TryGetProperty("hint", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : "minecraft:stone";
        string tool = m.TryGetProperty("tool", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "hand";
        float ticks = m.TryGetProperty("ticks", out var k) && k.ValueKind == JsonValueKind.Number ? k.GetSingle() : 1;
        var cell = cells.GetOrAdd(at, _ => new Cell { Block = hint });
        lock (cell)
        {
            if (cell.Broken)
                return null;
            var block = BlockTable.Get(cell.Block);
            bool unbreakable = block.Hardness < 0;
            if (!unbreakable && ticks > 0)
                cell.Progress += ticks * BlockTable.PerTick(block, tool);
            cell.Broken = !unbreakable && cell.Progress >= 1;
            var o = new JsonObject
            {
                ["t"] = "mined", ["cell"] = new JsonArray(at.Item1, at.Item2, at.Item3), ["block"] = cell.Block,
                ["progress"] = MathF.Round(Math.Min(cell.Progress, 1), 4), ["broken"] = cell.Broken,
            };
            if (unbreakable)
                o["unbreakable"] = true;
            if (told.Add(cell.Block))
                BlockTable.AddInfo(o, cell.Block);
            return o;
        }
    }

    private void Say(string line)
    {
        lock (log)
        {
            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
            log.Flush();
        }
    }
}
