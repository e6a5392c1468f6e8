using System.Collections.Concurrent;
using System.Text.Json;
using Example;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

/// <summary>A started game, its peer answering as the Minecraft mod, and what the mod logged.</summary>
public class InGame : IDisposable
{
    internal readonly ConcurrentQueue<string> Logs = new();
    internal readonly Game Game;
    internal readonly Peer Peer;
    readonly Action<string, string> onLog;

    /// <summary>A game started in a fresh working folder with the given preferences, its mod's Url pointing at a
    /// new peer; the level loaded and the link open.</summary>
    public InGame(string prefs = "")
    {
        onLog = (_, text) => Logs.Enqueue(text);
        MelonLogger.Logged += onLog;
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("bonecraft").FullName);
        Peer = new Peer();
        Directory.CreateDirectory("UserData");
        File.WriteAllText("UserData/MelonPreferences.cfg", $"[Bonecraft]\nUrl = \"{Peer.Url}\"\n{prefs}");
        Game = new Game();
        Game.Start();
        Peer.WaitConnected();
    }

    public void Dispose()
    {
        MelonLogger.Logged -= onLog;
        Game.Quit();
        Peer.Dispose();
    }

    internal static string Info(string s) =>
        $"\"hardness\":0.8,\"resistance\":0.8,\"sound\":{{\"hit\":\"{s}.hit\",\"break\":\"{s}.break\",\"volume\":1,\"pitch\":1}}";

    internal static IEnumerable<GameObject> Named(string prefix) =>
        Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith(prefix));

    internal static Material Look(string prefix) => Named(prefix).Single().GetComponent<MeshRenderer>().sharedMaterial;

    /// <summary>Whether the bounds reach into the cell whose lowest corner is given.</summary>
    internal static bool Meets(Bounds b, Vector3 cell)
    {
        for (int i = 0; i < 3; i++)
            if (b.max[i] <= cell[i] + 0.01f || b.min[i] >= cell[i] + 0.99f) return false;
        return true;
    }

    internal void Until(Func<bool> done) => LinkTests.Until(() => { Game.Frame(1f / 30); return done(); });

    /// <summary>The shotgun fired ahead; the cell its first pellet's punch names.</summary>
    internal string Shot()
    {
        while (Peer.Received.TryTake(out _)) { }
        Game.Shoot();
        return JsonDocument.Parse(Peer.Next("\"t\":\"punch\"")).RootElement.GetProperty("cell").GetRawText();
    }

    /// <summary>The next message the mod sent that holds the part, the game running meanwhile.</summary>
    internal string Sent(string part)
    {
        Until(() => Peer.Received.Any(m => m.Contains(part)));
        return Peer.Next(part);
    }

    internal void Mined(string cell, string rest, string block = "minecraft:sandstone") =>
        Peer.Send($"{{\"t\":\"mined\",\"cell\":{cell},\"block\":\"{block}\",{rest}}}");

    internal void Dig(string cell)
    {
        int dug = Logs.Count(l => l.StartsWith("dug "));
        Mined(cell, "\"progress\":1,\"broken\":true");
        Until(() => Logs.Count(l => l.StartsWith("dug ")) > dug);
    }

    // 16-bit PCM 0, 16384, -32768
    internal void Sound(string name, string volume = "1") => Peer.Send($"{{\"t\":\"sound\",\"event\":\"{name}\",\"variants\":" +
        $"[{{\"rate\":8000,\"channels\":1,\"pcm\":\"AAAAQACA\",\"volume\":{volume},\"pitch\":1.5}}]}}");

    internal void Tex(string key, bool missing = false) => Peer.Send($"{{\"t\":\"tex\",\"block\":\"{key}\"," +
        (missing ? "\"w\":0,\"h\":0,\"rgba\":null}" : "\"w\":1,\"h\":1,\"rgba\":\"AAAA/w==\"}"));
}
