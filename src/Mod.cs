/*
 * Reads the mod's user settings and plays Minecraft block sounds that arrive over the link.
 * Settings registers every option in the "Bonecraft" preferences category, then moves saved values
 * that still equal an older build's defaults to the current ones. Sounds asks the Minecraft mod
 * for a sound group the first time it is wanted, and skips that play. It decodes each reply's
 * base64 PCM variants into AudioClips in OnSound, caches them by group name, and plays a random
 * variant on a small pool of 3D AudioSources. Play reads SoundVolume and BlockSize from
 * BonecraftMod.Settings on every call, so changed values apply to the next sound.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bonecraft;

internal sealed class Settings
{
    /// <summary>
    /// This is only the value stored after migrating; the migration block tests the literal 2, so
    /// raising this constant alone adds no migration step.
    /// </summary>
    private const int CurrentVersion = 2;

    public readonly MelonPreferences_Entry<string> Url;
    public readonly MelonPreferences_Entry<string> ShmName;
    public readonly MelonPreferences_Entry<bool> Enabled;
    public readonly MelonPreferences_Entry<bool> FistsBreak;
    public readonly MelonPreferences_Entry<bool> GunsBreak;
    public readonly MelonPreferences_Entry<bool> MeleeBreaks;
    public readonly MelonPreferences_Entry<bool> PhysicsBreaks;
    public readonly MelonPreferences_Entry<float> GunDamage;
    public readonly MelonPreferences_Entry<float> MeleeDamage;
    public readonly MelonPreferences_Entry<float> PhysicsDamage;
    public readonly MelonPreferences_Entry<float> SoundVolume;
    public readonly MelonPreferences_Entry<float> MinPunchSpeed;
    public readonly MelonPreferences_Entry<float> Cooldown;
    public readonly MelonPreferences_Entry<float> FistRadius;
    public readonly MelonPreferences_Entry<float> Reach;
    public readonly MelonPreferences_Entry<bool> IgnoreWhileHolding;
    public readonly MelonPreferences_Entry<bool> RequireMeshCollider;
    public readonly MelonPreferences_Entry<bool> LogPunches;
    public readonly MelonPreferences_Entry<bool> LogRejected;
    public readonly MelonPreferences_Entry<float> FistCurl;
    public readonly MelonPreferences_Entry<float> BulletTicks;
    public readonly MelonPreferences_Entry<float> MeleeEnergyPerTick;
    public readonly MelonPreferences_Entry<float> MinMeleeSpeed;
    public readonly MelonPreferences_Entry<float> PhysicsEnergyPerTick;
    public readonly MelonPreferences_Entry<float> MinPhysicsSpeed;
    public readonly MelonPreferences_Entry<float> MinPhysicsEnergy;
    public readonly MelonPreferences_Entry<float> BlockSize;
    public readonly MelonPreferences_Entry<bool> UnlitBlocks;
    /// <summary>Multiplies the Minecraft textures' colour (above 1 brightens them).</summary>
    public readonly MelonPreferences_Entry<float> BlockBrightness;
    public readonly MelonPreferences_Entry<bool> ScreenEnabled;
    public readonly MelonPreferences_Entry<bool> ScreenFollowsHead;
    public readonly MelonPreferences_Entry<float> ScreenWidth;
    public readonly MelonPreferences_Entry<float> ScreenDistance;

    /// <summary>
    /// Its default of 1 means a preferences file with no SettingsVersion entry counts as made with
    /// the old defaults, so the migration below runs for it.
    /// </summary>
    private readonly MelonPreferences_Entry<int> version;

    public Settings()
    {
        var category = MelonPreferences.CreateCategory("Bonecraft");
        Url = category.CreateEntry("Url", "ws://127.0.0.1:25600", description: "the Minecraft mod's WebSocket");
        ShmName = category.CreateEntry("SharedMemory", "Local\\BonecraftFrame", description: "the Minecraft mod's frame mapping");
        Enabled = category.CreateEntry("Enabled", true, description: "BoneMenu. Off: nothing breaks (holes already made stay)");
        FistsBreak = category.CreateEntry("FistsBreak", true, description: "BoneMenu. Punching with a closed fist mines");
        GunsBreak = category.CreateEntry("GunsBreak", true, description: "BoneMenu. Bullets mine (and light TNT)");
        MeleeBreaks = category.CreateEntry("MeleeBreaks", true, description: "BoneMenu. Melee weapons and things you throw mine");
        PhysicsBreaks = category.CreateEntry("PhysicsBreaks", true, description: "BoneMenu. Props crashing into blocks mine them, by how hard they hit (1/2 m v^2)");
        GunDamage = category.CreateEntry("GunDamage", 1f, description: "BoneMenu. Multiplier on how much each bullet mines");
        MeleeDamage = category.CreateEntry("MeleeDamage", 1f, description: "BoneMenu. Multiplier on how much each melee hit mines");
        PhysicsDamage = category.CreateEntry("PhysicsDamage", 1f, description: "BoneMenu. Multiplier on how much a crashing prop mines");
        SoundVolume = category.CreateEntry("SoundVolume", 1f, description: "BoneMenu. Volume of the Minecraft block sounds");
        MinPunchSpeed = category.CreateEntry("MinPunchSpeed", 1.8f, description: "fist speed (m/s, relative to the head) that counts as a punch");
        Cooldown = category.CreateEntry("Cooldown", 0.2f, description: "seconds between punches of one hand");
        FistRadius = category.CreateEntry("FistRadius", 0.06f, description: "radius of the sphere swept ahead of the hand (m)");
        Reach = category.CreateEntry("Reach", 0.08f, description: "how far ahead of the hand a surface still counts as hit (m)");
        IgnoreWhileHolding = category.CreateEntry("IgnoreWhileHolding", true, description: "no punches from a hand that holds something (its weapon hits instead)");
        RequireMeshCollider = category.CreateEntry("RequireMeshCollider", false, description: "only MeshColliders count (otherwise any static collider)");
        LogPunches = category.CreateEntry("LogPunches", true);
        LogRejected = category.CreateEntry("LogRejected", true, description: "log why a fast hand near a surface didn't count");
        FistCurl = category.CreateEntry("FistCurl", 0.7f, description: "how curled (0-1) index, middle, ring and pinky must all be for a fist");
        BulletTicks = category.CreateEntry("BulletTicks", 2f, description: "ticks of mining (with the best tool) per point of a bullet's damage (a 9mm is 0.9)");
        MeleeEnergyPerTick = category.CreateEntry("MeleeEnergyPerTick", 12f, description: "joules of a melee hit (1/2 m v^2) per tick of mining (best tool for blunt weapons, axe for blades)");
        MinMeleeSpeed = category.CreateEntry("MinMeleeSpeed", 2.5f, description: "slowest melee or thrown hit (m/s) that mines");
        PhysicsEnergyPerTick = category.CreateEntry("PhysicsEnergyPerTick", 25f, description: "joules of a crashing prop's impact (1/2 m v^2, v into the surface) per tick of mining");
        MinPhysicsSpeed = category.CreateEntry("MinPhysicsSpeed", 3f, description: "slowest impact (m/s, into the surface) of a prop that mines");
        MinPhysicsEnergy = category.CreateEntry("MinPhysicsEnergy", 15f, description: "weakest impact (joules) of a prop that mines");
        BlockSize = category.CreateEntry("BlockSize", 1f, description: "metres per Minecraft block");
        BlockBrightness = category.CreateEntry("BlockBrightness", 1f, description: "multiplier on the Minecraft textures' colour (above 1 brightens them; they're still lit by the level)");
        UnlitBlocks = category.CreateEntry("UnlitBlocks", false, description: "draw blocks unlit (if lit ones look wrong in a level)");
        ScreenEnabled = category.CreateEntry("ScreenEnabled", true, description: "show Minecraft's picture in the level");
        ScreenFollowsHead = category.CreateEntry("ScreenFollowsHead", false, description: "keep the screen in front of you instead of fixed in the level");
        ScreenWidth = category.CreateEntry("ScreenWidth", 1.6f, description: "metres");
        ScreenDistance = category.CreateEntry("ScreenDistance", 2.5f, description: "metres in front of you");
        version = category.CreateEntry("SettingsVersion", 1, description: "don't change: tells Bonecraft which defaults the saved values were made with");

        // Saved values that still hold an earlier build's defaults move to the current ones
        if (version.Value < 2)
        {
            // Only a value exactly equal to the old default moves: a saved BulletTicks of 4
            // becomes 2, but a user's 3 stays 3.
            if (BulletTicks.Value == 4f) BulletTicks.Value = 2f;
            if (MeleeEnergyPerTick.Value == 8f) MeleeEnergyPerTick.Value = 12f;
            // Storing and saving the new version straight away makes the migration run once; on
            // the next start version reads 2 and the block is skipped.
            version.Value = CurrentVersion;
            Save();
        }
    }

    public void Save()
    {
        // Any exception from writing the file is swallowed, so callers get no sign that a save
        // failed.
        try { MelonPreferences.Save(); } catch { }
    }
}

/// <summary>
/// Each sound group is requested at most once per connection, and plays asked for before its reply
/// arrives are dropped rather than queued.
/// </summary>
internal sealed class Sounds
{
    /// <summary>
    /// At most 12 sounds play at once; a thirteenth reuses a voice in rotation and cuts off
    /// whatever it was playing.
    /// </summary>
    private const int Voices = 12;

    private readonly Link link;
    private readonly MelonLogger.Instance log;
    /// <summary>
    /// Group name to its decoded variants; an empty list means the reply held no usable variant,
    /// and that group then stays silent without being asked for again.
    /// </summary>
    private readonly Dictionary<string, List<(AudioClip clip, float volume, float pitch)>> events = new();
    /// <summary>
    /// Names already sent to the mod, so a group that is still pending is not requested twice.
    /// </summary>
    private readonly HashSet<string> requested = new();
    private readonly List<AudioSource> voices = new();
    private readonly System.Random random = new();
    private int next;

    public Sounds(Link link, MelonLogger.Instance log)
    {
        this.link = link;
        this.log = log;

        // A reconnect may be a new server: what never arrived is asked for again
        link.Connected += () =>
        {
            // Only groups with no reply yet are forgotten, so they can be asked for again, while
            // clips already received are kept across reconnects.
            requested.RemoveWhere(e => !events.ContainsKey(e));
        };
    }

    /// <summary>Ask the mod for a group's variants (a no-op once they've arrived).</summary>
    public void Preload(string soundEvent)
    {
        // requested.Add comes last so it only records a name when a request is actually sent; it
        // returns false for a name already pending.
        if (!string.IsNullOrEmpty(soundEvent) && !events.ContainsKey(soundEvent) && requested.Add(soundEvent))
            link.Send(Json.Obj("t", "sound", "event", soundEvent));
    }

    public void Play(string soundEvent, Vector3 at, float volume, float pitch)
    {
        if (string.IsNullOrEmpty(soundEvent)) return;

        if (!events.TryGetValue(soundEvent, out var variants))
        {
            // Not here (yet): ask, and this one is skipped
            if (requested.Add(soundEvent))
                link.Send(Json.Obj("t", "sound", "event", soundEvent));
            return;
        }

        var gain = BonecraftMod.Settings.SoundVolume.Value;
        // Returning here, before Voice is called, means a muted or empty group does not advance
        // the rotation.
        if (variants.Count == 0 || gain <= 0f) return;

        // One of the group, with its own volume and pitch
        var (clip, cv, cp) = variants[random.Next(variants.Count)];

        var source = Voice();
        source.transform.position = at;
        source.clip = clip;
        // The three volumes multiply and are clamped: a volume of 2 with a variant volume of 0.8
        // at gain 1 gives 1.6, played as 1.
        source.volume = Mathf.Clamp01(volume * cv * gain);
        // For example, a pitch of 1.5 with a variant pitch of 1.6 gives 2.4, played at 2.
        source.pitch = Mathf.Clamp(pitch * cp, 0.5f, 2f);

        // Falloff measured in blocks: louder sounds carry further
        var block = BonecraftMod.Settings.BlockSize.Value;
        // With 1 m blocks, any volume up to 1 carries 16 m, and a volume of 3 carries 48 m.
        source.maxDistance = 16f * block * Mathf.Max(1f, volume);
        source.Play();
    }

    /// <summary>The next voice, picked round-robin so overlapping sounds overlap.</summary>
    private AudioSource Voice()
    {
        // The pool is filled on the first call and topped back up to 12 whenever a destroyed voice
        // has been dropped.
        while (voices.Count < Voices)
        {
            var go = new GameObject("Bonecraft sound");
            // Voices survive level loads, so the pool is built once rather than per level.
            Object.DontDestroyOnLoad(go);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D sound with a linear fade from 0.5 m out to the maxDistance that Play sets
            // on each use.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 0.5f;
            source.dopplerLevel = 0f;
            voices.Add(source);
        }

        // A voice that was destroyed is dropped and replaced
        next = (next + 1) % voices.Count;
        // Unity's overloaded null check is true for a destroyed source; it is removed, and the
        // recursive call refills the pool in the loop above.
        if (voices[next] == null)
        {
            voices.RemoveAt(next);
            return Voice();
        }
        return voices[next];
    }

    public void OnSound(JsonElement m)
    {
        // A message without "event" or "variants" throws out of OnSound, since only the
        // per-variant work sits inside the try.
        var name = m.GetProperty("event").GetString()!;
        var list = new List<(AudioClip, float, float)>();

        foreach (var v in m.GetProperty("variants").EnumerateArray())
        {
            try
            {
                var rate = v.GetProperty("rate").GetInt32();
                // Clamping to at least 1 keeps the frame count below from dividing by zero.
                var channels = Math.Max(1, v.GetProperty("channels").GetInt32());
                var pcm = Convert.FromBase64String(v.GetProperty("pcm").GetString()!);

                // Signed sixteen-bit little-endian samples
                var count = pcm.Length / 2;
                var data = new Il2CppStructArray<float>(count);
                for (var i = 0; i < count; i++)
                    data[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;

                // The length is in frames: 88200 interleaved samples in stereo give 44100 frames,
                // one second at 44100 Hz.
                var clip = AudioClip.Create(name, count / channels, channels, rate, false);
                clip.SetData(data, 0);
                // This keeps the clip from being unloaded as unused while only this dictionary
                // refers to it.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;

                list.Add((clip, v.GetProperty("volume").GetSingle(), v.GetProperty("pitch").GetSingle()));
            }
            catch (Exception e) { log.Warning($"sound {name}: {e.Message}"); }
        }

        // Replaces any earlier list for this name, and an empty list is stored too, so Preload and
        // Play stop asking for the group.
        events[name] = list;
        log.Msg($"sound {name}: {list.Count} variant(s)");
    }
}
