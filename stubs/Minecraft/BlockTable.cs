// Part of a stand-in for the Minecraft mod that the game mod (Bonecraft) talks to over its
// WebSocket. There is no game here: this file holds what the stand-in knows of blocks (Minecraft's
// hardness, resistance, tool and sound group for the blocks the game mod names) and makes up the
// textures and sounds it hands out.
using System.Text.Json.Nodes;
using static Bonecraft.Stubs.Tool;

namespace Bonecraft.Stubs;

internal enum Tool { None, Pickaxe, Shovel, Axe, Hoe, Shears }

internal sealed record Block(float Hardness, float Resistance, string Sound, Tool Tool, int Rgb)
{
    /// <summary>Minecraft's "requires the correct tool": here the pickaxe blocks (and bedrock).</summary>
    public bool NeedsTool => Tool == Tool.Pickaxe || Hardness < 0;
}

internal static class BlockTable
{
    private const int Dirt = 0x866043, Grass = 0x7CBD4A;

    private static Block B(float h, float r, string sound, Tool t, int rgb) => new(h, r, sound, t, rgb);

    // Snow counts as needing no tool here (Minecraft's own snow block wants a shovel).
    private static readonly Dictionary<string, Block> Table = new()
    {
        ["stone"] = B(1.5f, 6, "stone", Pickaxe, 0x7F7F7F),
        ["cobblestone"] = B(2, 6, "stone", Pickaxe, 0x767676),
        ["smooth_stone"] = B(2, 6, "stone", Pickaxe, 0x9E9E9E),
        ["bricks"] = B(2, 6, "stone", Pickaxe, 0x976253),
        ["sandstone"] = B(0.8f, 0.8f, "stone", Pickaxe, 0xD8CB9B),
        ["quartz_block"] = B(0.8f, 0.8f, "stone", Pickaxe, 0xECE6DF),
        ["smooth_quartz"] = B(2, 6, "stone", Pickaxe, 0xEDE6E0),
        ["magma_block"] = B(0.5f, 0.5f, "stone", Pickaxe, 0x8E3F1F),
        ["light_gray_concrete"] = B(1.8f, 1.8f, "stone", Pickaxe, 0x7D7D73),
        ["white_concrete"] = B(1.8f, 1.8f, "stone", Pickaxe, 0xCFD5D6),
        ["gray_concrete"] = B(1.8f, 1.8f, "stone", Pickaxe, 0x373A3E),
        ["black_concrete"] = B(1.8f, 1.8f, "stone", Pickaxe, 0x080A0F),
        ["bedrock"] = B(-1, 3600000, "stone", None, 0x555555),
        ["iron_block"] = B(5, 6, "metal", Pickaxe, 0xDCDCDC),
        ["gold_block"] = B(3, 6, "metal", Pickaxe, 0xF6D03D),
        ["redstone_block"] = B(5, 6, "metal", Pickaxe, 0xAF1805),
        ["copper_block"] = B(3, 6, "copper", Pickaxe, 0xC06B4F),
        ["oxidized_copper"] = B(3, 6, "copper", Pickaxe, 0x52A284),
        ["amethyst_block"] = B(1.5f, 1.5f, "amethyst_block", Pickaxe, 0x8562BF),
        ["bone_block"] = B(2, 2, "bone_block", Pickaxe, 0xE5E1CF),
        ["dirt"] = B(0.5f, 0.5f, "gravel", Shovel, Dirt),
        ["grass_block"] = B(0.6f, 0.6f, "grass", Shovel, Grass),
        ["sand"] = B(0.5f, 0.5f, "sand", Shovel, 0xDBCFA3),
        ["gravel"] = B(0.6f, 0.6f, "gravel", Shovel, 0x857F7E),
        ["snow_block"] = B(0.2f, 0.2f, "snow", Shovel, 0xF9FEFE),
        ["mud"] = B(0.5f, 0.5f, "mud", Shovel, 0x3C393D),
        ["oak_planks"] = B(2, 3, "wood", Axe, 0xA2834F),
        ["dark_oak_planks"] = B(2, 3, "wood", Axe, 0x432B14),
        ["oak_log"] = B(2, 2, "wood", Axe, 0x6D5533),
        ["melon"] = B(1, 1, "wood", Axe, 0x6F9130),
        ["moss_block"] = B(0.1f, 0.1f, "moss", Hoe, 0x596E2D),
        ["shroomlight"] = B(1, 1, "shroomlight", Hoe, 0xF09246),
        ["white_wool"] = B(0.8f, 0.8f, "wool", Shears, 0xEAECED),
        ["brown_wool"] = B(0.8f, 0.8f, "wool", Shears, 0x724728),
        ["red_wool"] = B(0.8f, 0.8f, "wool", Shears, 0xA12722),
        ["glass"] = B(0.3f, 0.3f, "glass", None, 0xDCEBF0),
    };

    private static string Strip(string id) => id.StartsWith("minecraft:") ? id[10..] : id;

    /// <summary>The block by its id ("minecraft:stone" or "stone"); stone's values for one it doesn't know.</summary>
    public static Block Get(string id) => Table.TryGetValue(Strip(id ?? ""), out var b) ? b : Table["stone"];

    /// <summary>
    /// Progress one tick of mining adds, as Minecraft works it out: the tool's speed where it is
    /// the block's kind of tool (else 1), over the hardness, over 30 (100 where the block needs a
    /// tool and this is not it). "best" is a diamond tool of the block's kind (speed 8; shears 5,
    /// Minecraft's speed on wool; the hand for glass); "axe" a diamond axe (8, on wooden blocks);
    /// "hand" and anything else the bare hand (1).
    /// </summary>
    public static float PerTick(Block b, string tool)
    {
        bool fits = tool switch { "best" => b.Tool != None, "axe" => b.Tool == Axe, _ => false };
        float speed = !fits ? 1 : b.Tool == Shears ? 5 : 8;
        return speed / b.Hardness / (fits || !b.NeedsTool ? 30 : 100);
    }

    /// <summary>Adds "hardness", "resistance" and "sound" as a blockinfo answer has them.</summary>
    public static void AddInfo(JsonObject o, string id)
    {
        var b = Get(id);
        o["hardness"] = b.Hardness;
        o["resistance"] = b.Resistance;
        o["sound"] = new JsonObject
        {
            ["hit"] = $"block.{b.Sound}.hit", ["break"] = $"block.{b.Sound}.break", ["volume"] = 1f, ["pitch"] = 1f,
        };
    }

    /// <summary>
    /// 16×16 RGBA (red first, top row first) for a texture key: "block|face", "block|particle",
    /// "block" or "destroy:0".."destroy:9"; null for a block it doesn't know.
    /// </summary>
    public static byte[] Texture(string key)
    {
        if (key.StartsWith("destroy:"))
            return int.TryParse(key[8..], out int stage) && stage is >= 0 and <= 9 ? Crack(stage) : null;
        string[] parts = key.Split('|');
        string id = Strip(parts[0]), face = parts.Length > 1 ? parts[1] : "";
        if (!Table.TryGetValue(id, out var b))
            return null;
        var rng = new Random(Hash(key));
        var px = new byte[16 * 16 * 4];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                int i = (y * 16 + x) * 4, rgb = b.Rgb;
                float grain = 0.85f + 0.3f * rng.NextSingle();
                bool edge = x == 0 || y == 0 || x == 15 || y == 15;
                if (id == "grass_block")
                    rgb = face == "+y" ? Grass : face is "-y" or "particle" ? Dirt
                        : y < 3 + (Hash(key + x) & 1) ? Grass : Dirt;   // sides: dirt under a green fringe
                else if (id == "oak_log" && face is "+y" or "-y")
                    rgb = edge ? b.Rgb : (int)MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) % 2 == 0 ? 0xB19257 : 0x9A7B47;
                else if (id == "oak_log")
                    grain *= x % 3 == 0 ? 0.8f : 1f;                     // bark runs up and down
                if (b.Sound == "glass" && !edge)
                    continue;                                            // see-through inside, a light frame
                px[i] = Shade(rgb >> 16, grain);
                px[i + 1] = Shade(rgb >> 8, grain);
                px[i + 2] = Shade(rgb, grain);
                px[i + 3] = 255;
            }
        return px;
    }

    private static byte Shade(int channel, float grain) => (byte)Math.Clamp((channel & 0xFF) * grain, 0, 255);

    /// <summary>
    /// A crack stage: clear, with dark crack pixels. The walks are the same for every stage, so a
    /// stage holds all the pixels of the one before and more.
    /// </summary>
    private static byte[] Crack(int stage)
    {
        var px = new byte[16 * 16 * 4];
        var rng = new Random(9);
        int want = 10 + stage * 14, n = 0;
        while (n < want)
        {
            int x = 6 + rng.Next(4), y = 6 + rng.Next(4), dx = rng.Next(-1, 2), dy = rng.Next(-1, 2);
            for (int step = 0; step < 10 && n < want && x is >= 0 and < 16 && y is >= 0 and < 16; step++)
            {
                int i = (y * 16 + x) * 4;
                if (px[i + 3] == 0)
                {
                    px[i] = px[i + 1] = px[i + 2] = 40;
                    px[i + 3] = 255;
                    n++;
                }
                x += dx != 0 ? dx : rng.Next(-1, 2);
                y += dy != 0 ? dy : rng.Next(-1, 2);
            }
        }
        return px;
    }

    /// <summary>The variants of a sound event such as "block.stone.hit": 2 or 3 short sounds made for it.</summary>
    public static JsonArray Sound(string ev)
    {
        string[] parts = ev.Split('.');
        string group = parts.Length > 2 ? parts[1] : "stone";
        bool brk = ev.EndsWith(".break");
        var variants = new JsonArray();
        for (int v = 0, count = 2 + (Hash(ev) & 1); v < count; v++)
            variants.Add(new JsonObject
            {
                ["rate"] = Rate, ["channels"] = 1, ["pcm"] = Convert.ToBase64String(Pcm(group, brk, v, Hash(ev) + v)),
                ["volume"] = 1f, ["pitch"] = 1f,
            });
        return variants;
    }

    private const int Rate = 22050;

    /// <summary>
    /// A decaying noise burst as 16-bit little-endian mono PCM: 0.10–0.14 s for a hit, 0.20–0.25 s
    /// for a break; brighter noise (and a ringing tone) for glass and metal, duller for soft blocks.
    /// </summary>
    private static byte[] Pcm(string group, bool brk, int v, int seed)
    {
        float dur = brk ? 0.2f + 0.025f * v : 0.1f + 0.02f * v;
        float bright = group switch
        {
            "glass" => 0.9f, "metal" or "copper" or "amethyst_block" => 0.7f, "stone" or "bone_block" => 0.5f,
            "wood" or "shroomlight" => 0.3f, _ => 0.12f,
        };
        float tone = group switch { "glass" => 3200f, "amethyst_block" => 2400f, "metal" or "copper" => 1400f, _ => 0f } * (1 + 0.07f * v);
        float gain = MathF.Sqrt((2 - bright) / bright), decay = dur / (brk ? 3 : 5), lp = 0;
        var rng = new Random(seed);
        int n = (int)(Rate * dur);
        var pcm = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            lp += bright * (rng.NextSingle() * 2 - 1 - lp);
            float s = (0.5f * gain * lp + 0.35f * MathF.Sin(2 * MathF.PI * tone * t)) * MathF.Exp(-t / decay) * MathF.Min(1, i / 40f) * 0.7f;
            short q = (short)Math.Clamp(s * 32767, short.MinValue, short.MaxValue);
            pcm[2 * i] = (byte)q;
            pcm[2 * i + 1] = (byte)(q >> 8);
        }
        return pcm;
    }

    /// <summary>FNV-1a, so the grain and the sounds are the same on every run.</summary>
    private static int Hash(string s)
    {
        uint h = 2166136261;
        foreach (char c in s)
            h = (h ^ c) * 16777619;
        return (int)(h & 0x7FFFFFFF);
    }
}
