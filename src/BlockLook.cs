using System;
using System.Collections.Generic;
using System.Text.Json;
using MelonLoader;
using UnityEngine;

namespace Bonecraft;

/// <summary>
/// Block materials. The Minecraft texture is applied with scale 1 and offset 0
/// and never tiled; the shader is the game's own where the level has it, lit
/// like the world around.
/// </summary>
internal sealed partial class BlockLook
{
    private const string StandardShader = "SLZ/LitMAS/LitMAS Standard";
    private const string CrackShader = "SLZ/Mod2x";

    /// <summary>
    /// Materials made here carry this flag so Resources.UnloadUnusedAssets does not unload them
    /// while nothing refers to them.
    /// </summary>
    private const HideFlags Keep = HideFlags.DontUnloadUnusedAsset;

    private readonly Link link;
    private readonly MelonLogger.Instance log;
    private readonly Dictionary<string, Material> materials = new();
    /// <summary>
    /// Materials still without a texture, by texture key. Reask sends again for every key in here.
    /// </summary>
    private readonly Dictionary<string, List<Material>> waiting = new();
    private readonly Dictionary<string, Texture2D> textures = new();
    // Blocks whose texture has already been asked for.
    private readonly HashSet<string> requested = new();
    private readonly HashSet<string> seeThroughKeys = new();
    /// <summary>
    /// Keys counted as having no texture at all. Reask never asks for these again.
    /// </summary>
    private readonly HashSet<string> missing = new();
    private Material template;
    private Texture2D roughMas;
    private bool warnedCracks;

    public BlockLook(Link link, MelonLogger.Instance log)
    {
        this.link = link;
        this.log = log;
        link.Connected += Reask;
    }

    /// <summary>
    /// When the link comes back, asks again for the textures that were asked
    /// for and never arrived.
    /// </summary>
    private void Reask()
    {
        // Drops the keys that neither arrived nor are missing, so the loop below can send for them
        // once more.
        requested.RemoveWhere(k => !textures.ContainsKey(k) && !missing.Contains(k));
        foreach (string block in waiting.Keys)
        {
            if (requested.Add(block))
                link.Send(Json.Obj("t", "tex", "block", block));
        }
    }

    /// <summary>
    /// Textures, requested and missing are kept across a reset. A key asked for before the reset is
    /// not asked for again when a new material waits on it.
    /// </summary>
    public void Reset()
    {
        // Kept materials are never unloaded, so they are destroyed here.
        foreach (var m in materials.Values)
            if (m != null) UnityEngine.Object.Destroy(m);
        materials.Clear();
        waiting.Clear();
        template = null;
    }

    public void SetTemplate(Material m)
    {
        // The first opaque material wins. 2450 is Unity's AlphaTest queue, so cutout and
        // transparent materials are never taken as the template.
        if (template == null && m != null && m.shader != null && m.renderQueue < 2450)
            template = m;
    }

    /// <summary>
    /// Particle gets its own material id but the same texture key, so both share one texture.
    /// </summary>
    public Material For(string key) => Get(key, key, 1f);

    // The particles off a block share its texture, a little darker.
    public Material Particle(string key) => Get(key + "#particle", key, 0.6f);

    /// <summary>
    /// The material for a crack stage drawn on top of a block being mined: the
    /// game's multiplicative shader where the level has it, else a blended
    /// emissive one; null when neither is there.
    /// </summary>
    public Material Crack(int stage)
    {
        // The id also serves as the texture key, so the crack texture is asked for as "destroy:N".
        string id = "destroy:" + stage;
        // A material Unity has destroyed compares equal to null, and is built again.
        if (materials.TryGetValue(id, out Material m) && m != null)
            return m;
        Shader crack = Shader.Find(CrackShader);
        if (crack != null)
        {
            m = new Material(crack) { name = "Bonecraft crack " + stage, hideFlags = Keep };
            SetColor(m, "_Color", Color.white);
            SetFloat(m, "_Multiplier", 1f);
            SetFloat(m, "_alpha", 1f);
            SetFloat(m, "_AlphaCutoff", 0f);
            // A negative depth offset draws the crack slightly nearer than the face under it, so
            // the two do not z-fight.
            SetFloat(m, "_OffsetFactor", -1);
            SetFloat(m, "_OffsetUnits", -1);
        }
        else
        {
            m = Glow(StandardShader, "Bonecraft crack " + stage, 1f);
            if (m == null)
            {
                if (!warnedCracks)
                {
                    warnedCracks = true;
                    log.Warning("no shader for cracks in this level: no crack animation");
                }
                // Nothing is cached here, so each later call tries again. The warning is only
                // logged once.
                return null;
            }
            // multiplied onto the surface
            Blend(m, 2, 3);
        }
        materials[id] = m;
        Texture(id, m);
        return m;
    }

    /// <summary>
    /// An emissive material from the given shader: a black base, the texture
    /// as its emission at the given shade.
    /// </summary>
    private Material Glow(string shaderName, string name, float shade)
    {
        Shader s = Shader.Find(shaderName);
        if (s == null)
            return null;
        Material m = new(s) { name = name, hideFlags = Keep };
        SetColor(m, "_BaseColor", new Color(0, 0, 0, 1));
        SetFloat(m, "_Emission", 1f);
        m.EnableKeyword("_EMISSION");
        SetColor(m, "_EmissionColor", new Color(shade, shade, shade, 1));
        Matte(m);
        return m;
    }

    private static void Blend(Material m, int src, int dst)
    {
        SetFloat(m, "_Surface", 1);             // transparent surface
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        SetFloat(m, "_BlendSrc", src);
        SetFloat(m, "_BlendDst", dst);
        SetFloat(m, "_ZWrite", 0);
        // 3000 is the Transparent queue, drawn after all opaque geometry.
        m.renderQueue = 3000;
    }

    private Material Get(string id, string textureKey, float shade)
    {
        if (materials.TryGetValue(id, out Material m) && m != null)
            return m;
        // Create throws when no block shader is loaded. Nothing is cached then, and the exception
        // reaches the caller.
        m = Create(textureKey, shade);
        m.hideFlags = Keep;
        materials[id] = m;
        Texture(textureKey, m);
        return m;
    }

    private void Texture(string key, Material m)
    {
        if (textures.TryGetValue(key, out Texture2D t) && t != null)
        {
            Apply(m, t);
            // Only opaque-queue materials are switched to alpha blending. Blend factors SrcAlpha
            // and OneMinusSrcAlpha give glass-like blending.
            if (seeThroughKeys.Contains(key) && m.renderQueue < 2450)
                Blend(m, 5, 10);  // alpha blended, like glass
        }
        else
        {
            // Several materials can wait on one key, for example a block and its particles.
            if (!waiting.TryGetValue(key, out var list))
                waiting[key] = list = new List<Material>();
            list.Add(m);
            // Ask once per key; Reask asks again when the link comes back.
            if (requested.Add(key))
                link.Send(Json.Obj("t", "tex", "block", key));
        }
    }

    private static void Apply(Material m, Texture2D t)
    {
        m.mainTexture = t;
        // Every map gets scale 1 and offset 0, so the texture covers a face exactly once whatever
        // the shader's defaults.
        foreach (string map in new[] { "_BaseMap", "_MainTex", "_EmissionMap" })
        {
            if (m.HasProperty(map))
            {
                m.SetTexture(map, t);
                m.SetTextureScale(map, Vector2.one);
                m.SetTextureOffset(map, Vector2.zero);
            }
        }
    }

    /// <summary>
    /// Expects 4 bytes per pixel with alpha last. Pixels with alpha below 200 count as see-through.
    /// For 16×16 (1024 bytes) the limit is 1024/4/20 = 12, so 13 such pixels make the block
    /// see-through. An empty array returns false.
    /// </summary>
    private static bool SeeThrough(byte[] rgba)
    {
        int transparent = 0;
        for (int i = 3; i < rgba.Length; i += 4)
            if (rgba[i] < 200)
                transparent++;
        return transparent > rgba.Length / 4 / 20;   // more than 5%
    }

    /// <summary>
    /// A block's material: the game's lit shader where found, else a copy of
    /// the level's template with its maps and keywords stripped, else a URP
    /// shader; tinted by the brightness setting.
    /// </summary>
    private Material Create(string key, float shade)
    {
        // With UnlitBlocks on, lit stays null and both lit branches are skipped.
        Shader lit = BonecraftMod.Settings.UnlitBlocks.Value ? null : Shader.Find(StandardShader);
        bool fabric = template != null && template.shader.name.Contains("Triplanar", StringComparison.OrdinalIgnoreCase);
        Material m;
        if (lit != null)
        {
            // the game's own lit material
            m = new Material(lit);
        }
        else if (template != null && !BonecraftMod.Settings.UnlitBlocks.Value && (!fabric || Find(LitShaders) == null))
        {
            // a copy of the level's own material with its maps and keywords
            // off; a triplanar one only when no URP lit shader is there
            m = new Material(template);
            // The copy keeps the template's shader but not its textures, so only the block texture
            // shows.
            foreach (string map in Maps)
                if (m.HasProperty(map))
                    m.SetTexture(map, null);
            foreach (string keyword in Keywords)
                m.DisableKeyword(keyword);
            // Stops the copy glowing with the template's emission colour.
            SetColor(m, "_EmissionColor", Color.black);
            log.Msg(key + ": a copy of " + template.name + " (" + template.shader.name + ")");
        }
        else
        {
            // With no lit URP shader, falls back to unlit.
            Shader s = Find(BonecraftMod.Settings.UnlitBlocks.Value ? UnlitShaders : LitShaders) ?? Find(UnlitShaders);
            if (s == null)
                throw new InvalidOperationException("no shader for blocks yet (none of the URP shaders is loaded)");
            m = new Material(s);
            log.Msg(key + ": " + s.name);
        }
        m.name = "Bonecraft " + key;
        // The brightness setting is scaled by shade. At brightness 1, particles get 0.6 grey.
        float level = BonecraftMod.Settings.BlockBrightness.Value * shade;
        Color tint = new(level, level, level, 1);
        // Shaders name the base tint differently. SetColor skips whichever property is absent.
        SetColor(m, "_BaseColor", tint);
        SetColor(m, "_Color", tint);
        Matte(m);
        return m;
    }

    private static Shader Find(string[] names)
    {
        foreach (string name in names)
        {
            Shader s = Shader.Find(name);
            if (s != null)
                return s;
        }
        return null;
    }

    private static readonly string[] LitShaders = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit" };
    private static readonly string[] UnlitShaders = { "Universal Render Pipeline/Unlit" };
    private static readonly string[] Maps = { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailMask", "_ParallaxMap", "_SpecGlossMap" };
    private static readonly string[] Keywords = { "_NORMALMAP", "_EMISSION", "_METALLICSPECGLOSSMAP", "_DETAIL_MULX2", "_PARALLAXMAP", "_OCCLUSIONMAP", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_SURFACE_TYPE_TRANSPARENT" };

    /// <summary>
    /// These helpers skip properties the shader does not have, so one setup serves several shaders.
    /// </summary>
    private static void SetColor(Material m, string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }
    private static void SetFloat(Material m, string p, float f) { if (m.HasProperty(p)) m.SetFloat(p, f); }

    /// <summary>
    /// Words in a surface's names and the block each one stands for; the
    /// first match wins.
    /// </summary>
    private static readonly (string[] Names, string Block)[] Guesses =
    {
        (new[] { "grass", "lawn", "turf" }, "minecraft:grass_block"),
        (new[] { "dirt", "soil", "mud", "earth", "ground" }, "minecraft:dirt"),
        (new[] { "sand", "desert", "beach" }, "minecraft:sand"),
        (new[] { "gravel" }, "minecraft:gravel"),
        (new[] { "snow", "ice" }, "minecraft:snow_block"),
        (new[] { "brick" }, "minecraft:bricks"),
        (new[] { "wood", "plank", "timber", "crate", "log" }, "minecraft:oak_planks"),
        (new[] { "glass", "window" }, "minecraft:glass"),
        (new[] { "metal", "steel", "iron", "pipe", "vent", "grate" }, "minecraft:iron_block"),
        (new[] { "tile", "marble", "lab" }, "minecraft:smooth_stone"),
        (new[] { "lava", "magma" }, "minecraft:magma_block"),
        (new[] { "concrete", "cement", "rock", "stone", "cliff", "cave", "wall", "floor" }, "minecraft:stone"),
    };

    /// <summary>
    /// Which block a surface is made of, roughly: from its collider's object
    /// and material names, then from its renderer's materials; stone when
    /// nothing matches.
    /// </summary>
    public static string Guess(Collider c, Renderer surface)
    {
        // The collider's object and physics-material names are tried before any render material.
        string block = Match(c.gameObject.name + " " + (c.sharedMaterial != null ? c.sharedMaterial.name : ""));
        if (block != null)
            return block;
        if (surface != null)
        {
            foreach (Material m in surface.sharedMaterials)
            {
                // Each render material is tried together with the renderer's object name, in
                // order, and the first hit wins.
                if (m != null && (block = Match(m.name + " " + surface.gameObject.name)) != null)
                    return block;
            }
        }
        return "minecraft:stone";
    }

    private static string Match(string names)
    {
        // Lower-cased so the lower-case keys match. A key matches anywhere in the string, not only
        // as a whole word.
        string s = names.ToLowerInvariant();
        foreach (var (words, block) in Guesses)
        {
            foreach (string key in words)
            {
                if (s.Contains(key))
                    return block;
            }
        }
        return null;
    }
}
