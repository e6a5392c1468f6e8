// Stand-in for Unity's audio as the IL2CPP game exposes it: clips that keep their samples, and sources that keep
// their settings and know when they were played. Nothing is heard.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioClip : Object
{
    private float[] data;

    private AudioClip() { }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

    /// <summary>Interleaved samples, written from the sample frame offsetSamples on.</summary>
    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        var n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
        for (var i = 0; i < n; i++) this.data[offsetSamples * channels + i] = data[i];
        return true;
    }

    public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        var n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
        for (var i = 0; i < n; i++) data[i] = this.data[offsetSamples * channels + i];
        return true;
    }
}

public sealed class AudioSource : Behaviour
{

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1;
    public float pitch { get; set; } = 1;
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1;
    public float maxDistance { get; set; } = 500;
    public float dopplerLevel { get; set; } = 1;
    public bool playOnAwake { get; set; } = true;

    /// <summary>Stand-in only: how many times Play was called.</summary>
    public int Plays { get; private set; }

    public void Play()
    {
        Plays++;
    }
}
