/*
 * Tests how Sounds turns JSON sound events into audio clips and plays them. The first test feeds
 * it good and broken variants, then checks the decoded samples and the requests sent to the peer
 * for unknown events. The second checks that an unknown event is requested only once, that a ring
 * of twelve voices is reused, and how volume, pitch and range are scaled and clamped.
 */
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class SoundsTests
{
    /// <summary>
    /// Sounds reads the shared static settings, so they must exist before any test builds one.
    /// </summary>
    public SoundsTests() => BonecraftMod.Settings ??= new Settings();

    static JsonElement Sound(string name, params string[] variants) =>
        JsonDocument.Parse($"{{\"t\":\"sound\",\"event\":\"{name}\",\"variants\":[{string.Join(",", variants)}]}}").RootElement;
    static string Variant(int rate, int channels, string pcm, float volume = 1, float pitch = 1) =>
        Json.Obj("rate", rate, "channels", channels, "pcm", pcm, "volume", volume, "pitch", pitch);
    /// <summary>
    /// Packs each sample as two bytes with BitConverter, then Base64-encodes them.
    /// </summary>
    static string Pcm(params short[] samples) => Convert.ToBase64String(samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray());
    /// <summary>
    /// Each play uses its own x coordinate, so the voice that played it can be found by position.
    /// </summary>
    static AudioSource Played(float x) => Object.FindObjectsOfType<AudioSource>().SingleOrDefault(v => v.transform.position.x == x);
    static int Plays() => Object.FindObjectsOfType<AudioSource>().Sum(v => v.Plays);

    [Fact]
    public void OnSoundDecodesPcmAndSkipsBadVariants()
    {
        var warnings = new List<string>();
        // Collects only the warnings about these test events. Those are one for the bad second
        // variant of t.stereo and one for t.bad. t.mono's zero channel count raises no warning.
        Action<string, string> onLog = (level, text) => { if (level == "Warning" && text.StartsWith("sound t.")) warnings.Add(text); };
        MelonLogger.Logged += onLog;
        using var peer = new Peer();
        using var link = LinkTests.Open(peer);
        var sounds = new Sounds(link, LinkTests.Log);
        sounds.OnSound(Sound("t.stereo", Variant(22050, 2, Pcm(0, 16384, -32768, 32767, -1, 1)), Variant(8000, 1, "@@")));
        sounds.OnSound(Sound("t.mono", Variant(8000, 0, Pcm(1, 2, 3))));
        sounds.OnSound(Sound("t.bad", Variant(8000, 1, "@@")));
        MelonLogger.Logged -= onLog;
        Assert.Equal(2, warnings.Count);

        sounds.Play("t.stereo", new Vector3(7001, 0, 0), 1, 1);
        var clip = Played(7001).clip;
        // Six interleaved stereo samples make three frames.
        Assert.Equal((3, 2, 22050), (clip.samples, clip.channels, clip.frequency));
        var data = new Il2CppStructArray<float>(6);
        clip.GetData(data, 0);
        // Samples are divided by 32768, so 16384 becomes 0.5 and -32768 becomes -1.
        Assert.Equal(new[] { 0, 0.5f, -1, 32767 / 32768f, -1 / 32768f, 1 / 32768f }, data.ToArray());
        sounds.Play("t.mono", new Vector3(7002, 0, 0), 1, 1);
        clip = Played(7002).clip;
        Assert.Equal((3, 1), (clip.samples, clip.channels));

        int plays = Plays();
        sounds.Play("t.bad", new Vector3(7003, 0, 0), 1, 1);
        // An event whose variants all failed plays nothing.
        Assert.Equal(plays, Plays());
        // An event that was never received is requested from the peer instead.
        sounds.Play("t.new", default, 1, 1);
        Assert.Contains("t.new", peer.Next("\"sound\""));
    }

    [Fact]
    public void PlayAsksOnceAndUsesTwelveVoices()
    {
        var s = BonecraftMod.Settings;
        using var peer = new Peer();
        using var link = LinkTests.Open(peer);
        var sounds = new Sounds(link, LinkTests.Log);
        sounds.Play("t.k", default, 1, 1);
        sounds.Play("t.k", default, 1, 1);
        sounds.Play("t.other", default, 1, 1);
        // The repeated t.k play produced no second request, because the next message is t.other.
        Assert.Contains("t.k", peer.Next("\"sound\""));
        Assert.Contains("t.other", peer.Next("\"sound\""));

        sounds.OnSound(Sound("t.k", Variant(8000, 1, Pcm(1), 0.8f, 1.5f)));
        s.BlockSize.Value = 0.5f;
        s.SoundVolume.Value = 0.5f;
        try
        {
            var voices = new List<AudioSource>();
            for (int i = 0; i < 13; i++)
            {
                sounds.Play("t.k", new Vector3(8000 + i, 0, 0), 4, 1);
                voices.Add(Played(8000 + i));
            }
            Assert.Equal(12, voices.Distinct().Count());
            // The thirteenth play wraps around to the first voice.
            Assert.Same(voices[0], voices[12]);
            // 0.8 × 4 × 0.5 gives 1.6, clamped to 1. Range is 32 with volume 4 and block size 0.5.
            Assert.Equal((1f, 1.5f, 32f), (voices[0].volume, voices[0].pitch, voices[0].maxDistance));

            // After the wrap, voices[1] is the next voice to be reused, so the pool has to cope
            // with a destroyed one.
            Object.Destroy(voices[1].gameObject); // the next voice
            sounds.Play("t.k", new Vector3(8100, 0, 0), 1, 2);
            var v = Played(8100);
            // Pitch 1.5 × 2 = 3 is clamped to 2.
            Assert.Equal((0.4f, 2f, 8f), (v.volume, v.pitch, v.maxDistance));
            sounds.Play("t.k", new Vector3(8101, 0, 0), 0.5f, 0.1f);
            v = Played(8101);
            // Pitch 1.5 × 0.1 = 0.15 is raised to 0.5.
            Assert.Equal((0.2f, 0.5f, 8f), (v.volume, v.pitch, v.maxDistance));

            s.SoundVolume.Value = 0;
            int plays = Plays();
            sounds.Play("t.k", new Vector3(8102, 0, 0), 1, 1);
            Assert.Equal(plays, Plays());
        }
        finally
        {
            // Settings are static and shared, so they are reset even if an assertion fails.
            s.BlockSize.Value = 1;
            s.SoundVolume.Value = 1;
        }
    }
}
