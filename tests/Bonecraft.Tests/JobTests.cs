using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using BoneLib.BoneMenu;
using Example;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class JobTests : IDisposable
{
    const string PunchSent = "\"t\":\"punch\"";
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    readonly ConcurrentQueue<string> logged = new();

    public JobTests() => MelonLogger.Logged += OnLog;

    public void Dispose() => MelonLogger.Logged -= OnLog;

    void OnLog(string level, string text) => logged.Enqueue(text);

    static JsonElement Next(Peer peer, string t) => JsonDocument.Parse(peer.Next($"\"t\":\"{t}\"")).RootElement;

    static (string Tool, string Hand) ToolAndHand(JsonElement m) => (m.GetProperty("tool").GetString(), m.GetProperty("hand").GetString());

    static void NoPunch(Peer peer) => Assert.Throws<TimeoutException>(() => peer.Next(PunchSent, 1));

    static TomlTable Saved() => TomlParser.ParseFile("UserData/MelonPreferences.cfg").GetSubTable("Bonecraft");

    static Transform Screen() =>
        Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "Bonecraft Minecraft Screen").transform;

    [Fact]
    public void LoadMovesOldDefaultsRegistersTheRelayAndStartsTheLink()
    {
        // Any earlier game registered it: start from none.
        ((HashSet<Type>)typeof(ClassInjector).GetField("registered", Private).GetValue(null)).Clear();
        var game = Games.Start(out var peer, "BulletTicks = 4.0\nMeleeEnergyPerTick = 8.0\nGunDamage = 2.5");
        try
        {
            var s = BonecraftMod.Settings;
            Assert.Equal((2f, 12f, 2.5f), (s.BulletTicks.Value, s.MeleeEnergyPerTick.Value, s.GunDamage.Value));
            var t = Saved();
            Assert.Equal((2f, 12f, 2.5f, 2), (t.GetFloat("BulletTicks"), t.GetFloat("MeleeEnergyPerTick"), t.GetFloat("GunDamage"),
                t.GetInteger("SettingsVersion")));
            Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(HitRelay)));
            Assert.Equal(1, peer.Connections);
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void LevelLoadSaysHelloBuildsThePageOnceAndSpawnsTheScreen()
    {
        var game = Games.Start(out var peer);
        try
        {
            Assert.Equal("Example Level", Next(peer, "hello").GetProperty("level").GetString());
            Assert.NotNull(Screen());
            game.Start("Other");
            Assert.Equal("Other", Next(peer, "hello").GetProperty("level").GetString());
            Assert.NotNull(Screen());
            Assert.Single(Page.Root.Pages, p => p.Name == "Bonecraft");
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void SettingsPageChangesAreSavedAndObeyed()
    {
        var game = Games.Start(out var peer);
        try
        {
            var page = Assert.Single(Page.Root.Pages, p => p.Name == "Bonecraft");
            Assert.Equal(["Bonecraft On", "Fists Break Blocks", "Guns Break Blocks", "Melee Breaks Blocks", "Physics Breaks Blocks"],
                page.Elements.OfType<BoolElement>().Select(e => e.ElementName));
            Assert.Equal(["Gun Damage x", "Melee Damage x", "Physics Damage x", "Block Sound Volume"],
                page.Elements.OfType<FloatElement>().Select(e => e.ElementName));
            game.Set("Gun Damage x", "3");
            Assert.Equal((3f, 3f), (BonecraftMod.Settings.GunDamage.Value, Saved().GetFloat("GunDamage")));
            game.Set("Bonecraft On", "off");
            Assert.False(Saved().GetBoolean("Enabled"));
            game.Move(2.4f);
            game.Punch("R");
            NoPunch(peer);
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void ClosedFistPunchesTheWallOpenHandDoesNot()
    {
        var game = Games.Start(out var peer);
        try
        {
            game.Move(2.2f);
            game.Punch("L", fist: false);
            NoPunch(peer);
            Assert.Contains(logged, t => t.StartsWith("no punch (L): hand not closed into a fist"));
            game.Punch("R");
            var m = Next(peer, "punch");
            Assert.Equal(("[0,1,3]", "minecraft:sandstone", ("hand", "R")),
                (m.GetProperty("cell").GetRawText(), m.GetProperty("hint").GetString(), ToolAndHand(m)));
            var speed = float.Parse(logged.Last(t => t.StartsWith("punch R ")).Split(' ')[2]);
            Assert.Equal(8 * speed / 3, m.GetProperty("ticks").GetSingle(), 0.2);
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void EachShotgunPelletPunches()
    {
        var game = Games.Start(out var peer, "BulletTicks = 3.0\nGunDamage = 1.5");
        try
        {
            game.Shoot();
            for (var i = 0; i < 4; i++)
            {
                var m = Next(peer, "punch");
                Assert.Equal((("best", "G"), 0.5f * 3 * 1.5f), (ToolAndHand(m), m.GetProperty("ticks").GetSingle()));
            }
            NoPunch(peer);
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void SwungWeaponsPunch()
    {
        var game = Games.Start(out var peer);
        try
        {
            game.Swing(true);
            Assert.Equal(("axe", "M"), ToolAndHand(Next(peer, "punch")));
            game.Swing(false);
            Assert.Equal(("best", "M"), ToolAndHand(Next(peer, "punch")));
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void ThrownCratePunches()
    {
        var game = Games.Start(out var peer);
        try
        {
            game.Throw();
            Assert.Equal(("best", "P"), ToolAndHand(Next(peer, "punch")));
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public unsafe void ScreenIsPlacedToggledFollowsAndShowsFrames()
    {
        var game = Games.Start(out var peer, "ScreenDistance = 2.0\nScreenWidth = 1.2");
        try
        {
            var quad = Screen();
            game.Turn(90);
            game.Key(KeyCode.F9);
            Assert.Equal(("(2.50, 1.60, 0.00)", "(1.00, 0.00, 0.00)", "(1.20, 0.68, 1.00)"),
                (quad.position.ToString(), quad.forward.ToString(), quad.localScale.ToString()));
            game.Key(KeyCode.F10);
            Assert.False(quad.gameObject.activeSelf);
            game.Key(KeyCode.F10);
            Assert.True(quad.gameObject.activeSelf);
            game.Turn(-90);
            Assert.Equal("(2.50, 1.60, 0.00)", quad.position.ToString());
            BonecraftMod.Settings.ScreenFollowsHead.Value = true;
            game.Frame(1f / 30);
            Assert.Equal("(0.50, 1.60, 2.00)", quad.position.ToString());

            // The mod's screen: the mapping exists only on Windows, so a frame laid out as it is goes in directly.
            var mod = typeof(Game).GetField("mod", Private).GetValue(game);
            var screen = (MinecraftScreen)typeof(BonecraftMod).GetField("screen", Private).GetValue(mod);
            var map = new byte[544];
            for (var i = 512; i < map.Length; i++) map[i] = (byte)(i - 500);
            fixed (byte* p = map)
            {
                *(long*)(p + 8) = 1;
                *(int*)(p + 16) = 1;
                *(int*)(p + 320) = 4;
                *(int*)(p + 324) = 2;
                *(long*)(p + 328) = 512;
                screen.ReadFrame(p);
                var texture = (Texture2D)quad.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                Assert.Equal(map[512..], texture.GetPixels32().SelectMany(c => new[] { c.r, c.g, c.b, c.a }));
                Assert.Equal("(1.20, 0.60, 1.00)", quad.localScale.ToString());
                map[512] = 0;
                screen.ReadFrame(p);
                Assert.Equal(12, texture.GetPixels32()[0].r);
            }
        }
        finally { game.Quit(); peer.Dispose(); }
    }

    [Fact]
    public void QuitClosesTheLink()
    {
        var game = Games.Start(out var peer);
        game.Quit();
        peer.Dispose();
        peer = new Peer(peer.Port);
        try
        {
            Thread.Sleep(3000);
            Assert.Equal(0, peer.Connections);
        }
        finally { peer.Dispose(); }
    }
}
