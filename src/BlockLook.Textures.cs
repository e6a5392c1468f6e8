using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bonecraft;

internal sealed partial class BlockLook
{
    /// <summary>
    /// A "tex" answer: w × h pixels, 4 bytes each with red first, as base64; null where Minecraft
    /// has no such texture. Every material waiting for the key gets it.
    /// </summary>
    public void OnTexture(string block, int w, int h, string rgba)
    {
        if (rgba == null || w <= 0 || h <= 0)
        {
            // Remembered, so Reask doesn't ask for it again; what waits keeps its plain tint.
            missing.Add(block);
            log.Msg($"no texture for {block}");
            return;
        }
        var bytes = Convert.FromBase64String(rgba);
        if (bytes.Length < w * h * 4)
            throw new InvalidOperationException($"texture {block}: {bytes.Length} bytes for {w}x{h}");
        // Minecraft's images start with the top row, Unity's textures with the bottom one.
        var rows = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Array.Copy(bytes, (h - 1 - y) * w * 4, rows, y * w * 4, w * 4);
        // Point filtering keeps Minecraft's pixels blocky.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            name = "Bonecraft " + block, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = Keep,
        };
        t.LoadRawTextureData(rows);
        t.Apply();
        if (textures.TryGetValue(block, out var old) && old != null)
            Object.Destroy(old);
        textures[block] = t;
        if (SeeThrough(rows))
            seeThroughKeys.Add(block);
        if (waiting.Remove(block, out var list))
        {
            foreach (var m in list)
            {
                if (m != null)
                    Texture(block, m);
            }
        }
    }

    /// <summary>
    /// A surface with no shine: the game's lit shader reads metallic, occlusion and smoothness
    /// from one map; URP's shaders have a property for each.
    /// </summary>
    private void Matte(Material m)
    {
        if (m.shader != null && m.shader.name == StandardShader && m.HasProperty("_MetallicGlossMap"))
        {
            if (roughMas == null)
            {
                // Metallic 0 (red), full occlusion 1 (green), smoothness 0 (blue).
                roughMas = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Bonecraft matte", hideFlags = Keep };
                roughMas.SetPixel(0, 0, new Color(0, 1, 0, 1));
                roughMas.Apply();
            }
            m.SetTexture("_MetallicGlossMap", roughMas);
            return;
        }
        SetFloat(m, "_Smoothness", 0f);
        SetFloat(m, "_Metallic", 0f);
        SetColor(m, "_SpecColor", Color.black);
        SetFloat(m, "_SpecularHighlights", 0f);
        SetFloat(m, "_EnvironmentReflections", 0f);
        m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
    }
}
