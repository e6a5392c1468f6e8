/*
 * Hooks the mod into the game's lifecycle: at start it loads the settings, registers HitRelay,
 * starts the link and creates the punch detectors, digger and weapons. Each level load marks the
 * level ready, resets those parts, greets the bridge with the level's title, builds the menu and
 * spawns the screen, while loading or unloading a level clears the flag and halts the per-level
 * work. Physics steps feed each hand's position and curl to its detector and pass accepted punches
 * to the digger. Each frame drains the link's messages into the digger and reads the F9 and F10
 * keys, and late frames tick the screen and the digger's visuals.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Bonecraft.BonecraftMod), "Bonecraft", "1.0.0", "Bonecraft")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Bonecraft;

/// <summary>
/// The mod's entry point in the game.
/// </summary>
public sealed class BonecraftMod : MelonMod
{
    /// <summary>
    /// Read by other classes as BonecraftMod.Settings, so it is set before anything else in
    /// OnInitializeMelon.
    /// </summary>
    internal static Settings Settings;

    private Link link;
    private PunchDetector left;
    private PunchDetector right;
    private Digger digger;
    private Weapons weapons;
    private MinecraftScreen screen;
    /// <summary>
    /// True from a level's load until the next loading or unloading; it gates the physics step, the
    /// digger's updates, the hotkeys and the late update.
    /// </summary>
    private bool levelReady;
    /// <summary>
    /// Set the first time reading a hotkey throws; the hotkeys then stay off for the rest of the
    /// session.
    /// </summary>
    private bool keysBroken;
    private bool reportedRunning;
    /// <summary>
    /// Stays true across levels, so the menu page is created once; until then each level load tries
    /// again.
    /// </summary>
    private bool menuBuilt;
    /// <summary>
    /// Shared by both hands: a rejection logged at 10.0 s of unscaled time holds off the next
    /// message until 10.5 s.
    /// </summary>
    private float nextRejectLog;

    public override void OnInitializeMelon()
    {
        Settings = new Settings();
        // Registered with the Il2Cpp runtime before any level loads, so the type can be used as a
        // component.
        ClassInjector.RegisterTypeInIl2Cpp<HitRelay>();
        link = new Link(Settings.Url.Value, LoggerInstance);
        link.Start();
        left = new PunchDetector("L");
        right = new PunchDetector("R");
        digger = new Digger(link, LoggerInstance);
        weapons = new Weapons(digger, LoggerInstance);
        Hooking.OnLevelLoaded += info => OnLevel(info.title);
        Hooking.OnLevelLoading += _ => { levelReady = false; };
        Hooking.OnLevelUnloaded += () => { levelReady = false; };
    }

    private void OnLevel(string title)
    {
        levelReady = true;
        reportedRunning = false;
        // The parts are cleared before the hello, so nothing from the last level is still pending.
        digger.Reset();
        weapons.Reset();
        left.Reset();
        right.Reset();
        link.Send(Json.Obj("t", "hello", "game", "bonelab", "level", title));
        BuildMenu();
        if (Settings.ScreenEnabled.Value)
        {
            // One screen, kept across levels and spawned again in each.
            screen ??= new MinecraftScreen(Settings.ShmName.Value, LoggerInstance);
            screen.Spawn();
        }
    }

    /// <summary>
    /// The settings page in BoneMenu; each change is saved at once.
    /// </summary>
    private void BuildMenu()
    {
        // With no BoneMenu root yet, menuBuilt stays false and the next level load retries.
        if (menuBuilt || Page.Root == null)
            return;
        try
        {
            var s = Settings;
            var page = Page.Root.CreatePage("Bonecraft", Color.green);
            page.CreateBool("Bonecraft On", Color.green, s.Enabled.Value, v => Set(s.Enabled, v));
            page.CreateBool("Fists Break Blocks", Color.white, s.FistsBreak.Value, v => Set(s.FistsBreak, v));
            page.CreateBool("Guns Break Blocks", Color.white, s.GunsBreak.Value, v => Set(s.GunsBreak, v));
            page.CreateBool("Melee Breaks Blocks", Color.white, s.MeleeBreaks.Value, v => Set(s.MeleeBreaks, v));
            page.CreateBool("Physics Breaks Blocks", Color.white, s.PhysicsBreaks.Value, v => Set(s.PhysicsBreaks, v));
            page.CreateFloat("Gun Damage x", Color.yellow, s.GunDamage.Value, 0.25f, 0f, 5f, v => Set(s.GunDamage, v));
            page.CreateFloat("Melee Damage x", Color.yellow, s.MeleeDamage.Value, 0.25f, 0f, 5f, v => Set(s.MeleeDamage, v));
            page.CreateFloat("Physics Damage x", Color.yellow, s.PhysicsDamage.Value, 0.25f, 0f, 5f, v => Set(s.PhysicsDamage, v));
            page.CreateFloat("Block Sound Volume", Color.cyan, s.SoundVolume.Value, 0.1f, 0f, 2f, v => Set(s.SoundVolume, v));
            menuBuilt = true;
            LoggerInstance.Msg("BoneMenu → Bonecraft: settings");
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("BoneMenu: " + e.Message);
        }
    }

    /// <summary>
    /// Writes the entry and saves at once, so a change survives a crash.
    /// </summary>
    private static void Set<T>(MelonPreferences_Entry<T> entry, T value)
    {
        entry.Value = value;
        Settings.Save();
    }

    // Each physics step: the weapons, then each hand's punch detection.
    public override void OnFixedUpdate()
    {
        // Player.Head is also null between a level starting and the rig appearing.
        if (!levelReady || Player.Head == null)
            return;
        if (!reportedRunning)
        {
            reportedRunning = true;
            LoggerInstance.Msg("hands found: left " + (Player.LeftHand != null ? "yes" : "NO")
                + ", right " + (Player.RightHand != null ? "yes" : "NO"));
        }
        weapons.FixedUpdate();
        Vector3 head = Player.Head.position;
        float dt = Time.fixedDeltaTime;
        Detect(left, Player.LeftHand, head, dt);
        Detect(right, Player.RightHand, head, dt);
    }

    private void Detect(PunchDetector detector, Il2CppSLZ.Marrow.Hand hand, Vector3 head, float dt)
    {
        if (hand == null)
            return;
        // With the setting on, a hand holding anything has its punches ignored.
        bool ignore = Settings.IgnoreWhileHolding.Value && Player.GetObjectInHand(hand) != null;
        float curl = Curl(hand);
        bool punched = detector.Step(hand.transform.position, head, dt, ignore, curl, out Punch punch, out string rejected);
        if (rejected != null && Settings.LogRejected.Value && Time.unscaledTime >= nextRejectLog)
        {
            nextRejectLog = Time.unscaledTime + 0.5f;
            LoggerInstance.Msg("no punch (" + detector.Hand + "): " + rejected);
        }
        // the settings can turn the mod or fist breaking off
        if (!punched || !Settings.Enabled.Value || !Settings.FistsBreak.Value)
            return;
        if (Settings.LogPunches.Value)
            LoggerInstance.Msg($"punch {punch.Hand} {punch.Speed:0.0} m/s on {punch.ObjectName} at {punch.Point}");
        digger.Punched(in punch);
    }

    /// <summary>How far the hand's fingers are curled (0 flat, 1 fist): the least curl of
    /// its four fingers, or 1 when the hand has no controller.</summary>
    private static float Curl(Il2CppSLZ.Marrow.Hand hand)
    {
        var controller = hand.Controller;
        if (controller == null)
            return 1f;
        // The least of the four wins: index 0.9, middle 0.8, ring 0.95 and pinky 0.4 give 0.4, so
        // every finger must be curled to count as a fist.
        return Mathf.Min(Mathf.Min(controller.GetIndexCurlAxis(), controller.GetMiddleCurlAxis()),
                         Mathf.Min(controller.GetRingCurlAxis(), controller.GetPinkyCurlAxis()));
    }

    public override void OnUpdate()
    {
        if (levelReady)
            digger.Update();
        // Messages are drained on every frame, even between levels, so they don't pile up in the
        // link.
        foreach (string json in link.Drain())
        {
            // Only mined messages are logged, cut to 160 characters.
            if (Settings.LogPunches.Value && json.StartsWith("{\"t\":\"mined\""))
                LoggerInstance.Msg("minecraft: " + (json.Length > 160 ? json.Substring(0, 160) + "…" : json));
            try
            {
                digger.OnMessage(json);
            }
            catch (Exception e)
            {
                // One bad message is logged and the loop goes on with the rest.
                LoggerInstance.Error($"handling {(json.Length > 120 ? json.Substring(0, 120) : json)}: {e}");
            }
        }
        if (keysBroken || !levelReady)
            return;
        try
        {
            if (Input.GetKeyDown(KeyCode.F9))
                screen?.PlaceInFrontOfPlayer();
            if (Input.GetKeyDown(KeyCode.F10))
                screen?.Toggle();
        }
        catch (Exception e)
        {
            keysBroken = true;
            LoggerInstance.Warning("hotkeys disabled: " + e.Message);
        }
    }

    public override void OnLateUpdate()
    {
        if (levelReady)
        {
            screen?.Tick();
            // the digger's visuals follow here, after the physics
            digger.LateUpdate();
        }
    }

    /// <summary>
    /// Both may be null if initialisation failed part way, hence the null checks.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        link?.Dispose();
        screen?.Dispose();
    }
}
