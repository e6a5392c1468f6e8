/*
 * End-to-end tests that drive the mod through the example game harness InGame. Loading migrates
 * saved settings and registers HitRelay; level loads send hello, build the menu page once and
 * spawn the screen. Fists, guns, swung weapons and thrown objects each send punches with a tool,
 * hand and tick count. Saved values are read back from the MelonPreferences file, and private
 * fields are reached by reflection. Peer.Next waits for the next message containing a given text,
 * and NoPunch expects that wait to time out.
 */
using System.Reflection;
using System.Text.Json;
using BoneLib.BoneMenu;
using Example;
using Il2CppInterop.Runtime.Injection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class JobTests
{
    const string PunchSent = "\"t\":\"punch\"";
    /// <summary>
    /// Includes Static because ClassInjector's registered set is a static field.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static JsonElement Next(Peer peer, string t) => JsonDocument.Parse(peer.Next($"\"t\":\"{t}\"")).RootElement;

    static (string Tool, string Hand) ToolAndHand(JsonElement m) => (m.GetProperty("tool").GetString(), m.GetProperty("hand").GetString());

    static void NoPunch(Peer peer) => Assert.Throws<TimeoutException>(() => peer.Next(PunchSent, 1));

    /// <summary>
    /// Reads the Bonecraft table from the preferences file the mod writes.
    /// </summary>
    static TomlTable Saved() => TomlParser.ParseFile("UserData/MelonPreferences.cfg").GetSubTable("Bonecraft");

    static Transform Screen() =>
        Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "Bonecraft Minecraft Screen").transform;

    [Fact]
    public void LoadMovesOldDefaultsRegistersTheRelayAndStartsTheLink()
    {
        // Any earlier game registered it: start from none.
        ((HashSet<Type>)typeof(ClassInjector).GetField("registered", Private).GetValue(null)).Clear();
        // BulletTicks and MeleeEnergyPerTick are moved to 2 and 12 and SettingsVersion becomes 2,
        // while GunDamage 2.5 is kept as it was.
        using var g = new InGame("BulletTicks = 4.0\nMeleeEnergyPerTick = 8.0\nGunDamage = 2.5");
        var (game, peer) = (g.Game, g.Peer);
        var s = BonecraftMod.Settings;
        Assert.Equal((2f, 12f, 2.5f), (s.BulletTicks.Value, s.MeleeEnergyPerTick.Value, s.GunDamage.Value));
        var t = Saved();
        Assert.Equal((2f, 12f, 2.5f, 2), (t.GetFloat("BulletTicks"), t.GetFloat("MeleeEnergyPerTick"), t.GetFloat("GunDamage"),
            t.GetInteger("SettingsVersion")));
        Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(HitRelay)));
        // Loading opens exactly one connection to the peer.
        Assert.Equal(1, peer.Connections);
    }

    [Fact]
    public void LevelLoadSaysHelloBuildsThePageOnceAndSpawnsTheScreen()
    {
        using var g = new InGame();
        var (game, peer) = (g.Game, g.Peer);
        Assert.Equal("Example Level", Next(peer, "hello").GetProperty("level").GetString());
        Assert.NotNull(Screen());
        // A second level sends a fresh hello and still has a screen, while the menu page exists
        // only once.
        game.Start("Other");
        Assert.Equal("Other", Next(peer, "hello").GetProperty("level").GetString());
        Assert.NotNull(Screen());
        Assert.Single(Page.Root.Pages, p => p.Name == "Bonecraft");
    }

    [Fact]
    public void SettingsPageChangesAreSavedAndObeyed()
    {
        using var g = new InGame();
        var (game, peer) = (g.Game, g.Peer);
        var page = Assert.Single(Page.Root.Pages, p => p.Name == "Bonecraft");
        // The page elements are listed in this exact order.
        Assert.Equal(["Bonecraft On", "Fists Break Blocks", "Guns Break Blocks", "Melee Breaks Blocks", "Physics Breaks Blocks"],
            page.Elements.OfType<BoolElement>().Select(e => e.ElementName));
        Assert.Equal(["Gun Damage x", "Melee Damage x", "Physics Damage x", "Block Sound Volume"],
            page.Elements.OfType<FloatElement>().Select(e => e.ElementName));
        // A change from the menu reaches the setting and the saved file at once.
        game.Set("Gun Damage x", "3");
        Assert.Equal((3f, 3f), (BonecraftMod.Settings.GunDamage.Value, Saved().GetFloat("GunDamage")));
        game.Set("Bonecraft On", "off");
        Assert.False(Saved().GetBoolean("Enabled"));
        // With the mod off, a punch from close to the wall sends nothing.
        game.Move(2.4f);
        game.Punch("R");
        NoPunch(peer);
    }

    [Fact]
    public void ClosedFistPunchesTheWallOpenHandDoesNot()
    {
        using var g = new InGame();
        var (game, peer) = (g.Game, g.Peer);
        game.Move(2.2f);
        game.Punch("L", fist: false);
        NoPunch(peer);
        Assert.Contains(g.Logs, t => t.StartsWith("no punch (L): hand not closed into a fist"));
        game.Punch("R");
        var m = Next(peer, "punch");
        Assert.Equal(("[0,1,3]", "minecraft:sandstone", ("hand", "R")),
            (m.GetProperty("cell").GetRawText(), m.GetProperty("hint").GetString(), ToolAndHand(m)));
        // The speed is the third word of the last "punch R" log line; the ticks sent must equal 8
        // × speed / 3, give or take 0.2.
        var speed = float.Parse(g.Logs.Last(t => t.StartsWith("punch R ")).Split(' ')[2]);
        Assert.Equal(8 * speed / 3, m.GetProperty("ticks").GetSingle(), 0.2);
    }

    [Fact]
    public void EachShotgunPelletPunches()
    {
        using var g = new InGame("BulletTicks = 3.0\nGunDamage = 1.5");
        var (game, peer) = (g.Game, g.Peer);
        game.Shoot();
        for (var i = 0; i < 4; i++)
        {
            var m = Next(peer, "punch");
            Assert.Equal((("best", "G"), 0.5f * 3 * 1.5f), (ToolAndHand(m), m.GetProperty("ticks").GetSingle()));
        }
        NoPunch(peer);
    }

    [Fact]
    public void SwungWeaponsPunch()
    {
        using var g = new InGame();
        var (game, peer) = (g.Game, g.Peer);
        // true sends the axe tool and false sends best, both on hand M.
        game.Swing(true);
        Assert.Equal(("axe", "M"), ToolAndHand(Next(peer, "punch")));
        game.Swing(false);
        Assert.Equal(("best", "M"), ToolAndHand(Next(peer, "punch")));
    }

    [Fact]
    public void ThrownCratePunches()
    {
        using var g = new InGame();
        var (game, peer) = (g.Game, g.Peer);
        game.Throw();
        Assert.Equal(("best", "P"), ToolAndHand(Next(peer, "punch")));
    }

    [Fact]
    public unsafe void ScreenIsPlacedToggledFollowsAndShowsFrames()
    {
        using var g = new InGame("ScreenDistance = 2.0\nScreenWidth = 1.2");
        var (game, peer) = (g.Game, g.Peer);
        var quad = Screen();
        game.Turn(90);
        // F9 places the screen 2 ahead of the turned head, facing +x, at width 1.2.
        game.Key(KeyCode.F9);
        Assert.Equal(("(2.50, 1.60, 0.00)", "(1.00, 0.00, 0.00)", "(1.20, 0.68, 1.00)"),
            (quad.position.ToString(), quad.forward.ToString(), quad.localScale.ToString()));
        game.Key(KeyCode.F10);
        Assert.False(quad.gameObject.activeSelf);
        game.Key(KeyCode.F10);
        Assert.True(quad.gameObject.activeSelf);
        // Turning back leaves the screen in place; only with ScreenFollowsHead set does the next
        // frame move it 2 ahead of the head.
        game.Turn(-90);
        Assert.Equal("(2.50, 1.60, 0.00)", quad.position.ToString());
        BonecraftMod.Settings.ScreenFollowsHead.Value = true;
        game.Frame(1f / 30);
        Assert.Equal("(0.50, 1.60, 2.00)", quad.position.ToString());

        // The mod's screen: the mapping exists only on Windows, so a frame laid out as it is goes in directly.
        var mod = typeof(Game).GetField("mod", Private).GetValue(game);
        var screen = (MinecraftScreen)typeof(BonecraftMod).GetField("screen", Private).GetValue(mod);
        var map = new byte[544];
        // The 32 bytes from offset 512 hold 12, 13, 14 and so on, so the texture can be compared
        // byte for byte.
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
            // The screen's height now follows the new frame's shape, while the width stays at 1.2.
            Assert.Equal("(1.20, 0.60, 1.00)", quad.localScale.ToString());
            map[512] = 0;
            // A second read with the header unchanged leaves the texture as it was, so the first
            // byte is still 12.
            screen.ReadFrame(p);
            Assert.Equal(12, texture.GetPixels32()[0].r);
        }
    }

    [Fact]
    public void QuitClosesTheLink()
    {
        var g = new InGame();
        g.Dispose();
        // A new peer on the same port checks, after 3 seconds, that the disposed game's link has
        // not connected again.
        var peer = new Peer(g.Peer.Port);
        try
        {
            Thread.Sleep(3000);
            Assert.Equal(0, peer.Connections);
        }
        finally { peer.Dispose(); }
    }
}
