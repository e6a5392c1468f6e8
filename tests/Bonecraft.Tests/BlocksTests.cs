/*
 * Tests how block info and block looks are fetched from a peer over a link and reused. Each test
 * opens a Peer and a Link through LinkTests.Open, calls Blocks or BlockLook, and reads the sent
 * requests back with peer.Next, filtered on a substring. Replies are fed in directly through
 * OnInfo and OnTexture. Draining the link afterwards runs its connect handling, which must re-ask
 * only for what is still unanswered. The last test checks which shader a block material gets under
 * each combination of settings and available shaders.
 */
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Bonecraft.Tests;

public class BlocksTests
{
    /// <summary>
    /// The test removes this name from the global Shader.Available table to force the fallbacks,
    /// and puts it back in the finally block.
    /// </summary>
    const string Lit = "SLZ/LitMAS/LitMAS Standard";

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; ??= keeps a
    /// Settings object that an earlier test already created.
    /// </summary>
    public BlocksTests() => BonecraftMod.Settings ??= new Settings();

    [Fact]
    public void InfoIsAskedOnceFilledInAndAskedAgainWhenUnknownAfterConnect()
    {
        using var peer = new Peer();
        using var link = LinkTests.Open(peer);
        var blocks = new Blocks(link);
        var a = blocks.InfoFor("a");
        Assert.Same(a, blocks.InfoFor("a"));
        blocks.InfoFor("b");
        Assert.Contains("\"a\"", peer.Next("blockinfo"));
        Assert.Contains("\"b\"", peer.Next("blockinfo"));

        // The reply fills in the same object returned as a, so anything already holding it sees
        // the values without asking again.
        blocks.OnInfo(JsonDocument.Parse("{\"t\":\"blockinfo\",\"block\":\"a\",\"hardness\":50,\"resistance\":1200,"
            + "\"sound\":{\"hit\":\"h\",\"break\":\"k\",\"volume\":0.5,\"pitch\":0.8}}").RootElement);
        Assert.Equal((true, 50f, 1200f, "h", "k", 0.5f, 0.8f), (a.Known, a.Hardness, a.Resistance, a.Hit, a.Break, a.Volume, a.Pitch));

        link.Drain().Count(); // Connected, as after every connect
        // Since a is now known, only b is re-asked; if a were sent again, it would be the next
        // blockinfo message and the assertion below would fail.
        blocks.InfoFor("a");
        blocks.InfoFor("b");
        Assert.Contains("\"b\"", peer.Next("blockinfo"));
    }

    [Fact]
    public void TexturesReachWaitingMaterialsAndMissingOnesAreNotAskedAgain()
    {
        using var peer = new Peer();
        using var link = LinkTests.Open(peer);
        var look = new BlockLook(link, LinkTests.Log);
        var stone = look.For("s");
        Assert.Same(stone, look.For("s"));
        var glass = look.For("g");
        look.For("m");
        look.For("w");
        // Every distinct key sends one tex request, in the order the keys were first asked for.
        foreach (var key in new[] { "s", "g", "m", "w" })
            Assert.Contains($"\"{key}\"", peer.Next("\"tex\""));

        // top row red, bottom row blue
        look.OnTexture("s", 1, 2, Convert.ToBase64String(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }));
        // The data is 1 wide and 2 high; red at y 1 shows the first row sent becomes the top row.
        var t = (Texture2D)stone.mainTexture;
        Assert.Equal(FilterMode.Point, t.filterMode);
        Assert.Equal(new Color(1, 0, 0, 1), t.GetPixel(0, 1));
        // An opaque texture keeps the material in Unity's geometry queue (2000), while the
        // zero-alpha pixel moves glass to the transparent queue (3000).
        Assert.Equal(2000, stone.renderQueue);
        look.OnTexture("g", 1, 1, Convert.ToBase64String(new byte[] { 255, 255, 255, 0 }));
        Assert.Equal(3000, glass.renderQueue);
        // A zero size with null data marks m as missing, so it is never requested again.
        look.OnTexture("m", 0, 0, null);

        link.Drain().Count(); // Connected: Reask
        look.For("z");
        // w was never answered and is asked again, ahead of the new key z; m, marked missing, is
        // skipped.
        Assert.Contains("\"w\"", peer.Next("\"tex\""));
        Assert.Contains("\"z\"", peer.Next("\"tex\""));
    }

    [Fact]
    public void MaterialsComeFromTheLitShaderTheTemplateOrUrp()
    {
        var s = BonecraftMod.Settings;
        // Port 1 has no listener, so For must build materials without a connection.
        var look = new BlockLook(new Link("ws://127.0.0.1:1/", LinkTests.Log), LinkTests.Log);
        var lit = Shader.Available[Lit];
        s.BlockBrightness.Value = 1.5f;
        try
        {
            var m = look.For("a");
            Assert.Equal(Lit, m.shader.name);
            // BlockBrightness 1.5 scales the base colour's RGB to 1.5, while alpha stays 1.
            Assert.Equal(new Color(1.5f, 1.5f, 1.5f, 1), m.GetColor("_BaseColor"));
            Assert.Equal(new Color(0, 1, 0, 1), ((Texture2D)m.GetTexture("_MetallicGlossMap")).GetPixel(0, 0));
            Assert.Equal("SLZ/Mod2x", look.Crack(3).shader.name);
            s.UnlitBlocks.Value = true;
            Assert.Equal("Universal Render Pipeline/Unlit", look.For("b").shader.name);
            s.UnlitBlocks.Value = false;

            Shader.Available.Remove(Lit);
            Assert.Equal("Universal Render Pipeline/Lit", look.For("c").shader.name);
            // Registers a shader with just these properties so the template's values can be set
            // and read back.
            Shader.Available["Level/Ground"] = ["_BaseColor", "_BumpMap", "_Smoothness", "_Cull"];
            var template = new Material(Shader.Find("Level/Ground"));
            template.SetTexture("_BumpMap", new Texture2D(1, 1, TextureFormat.RGBA32, false));
            template.SetFloat("_Smoothness", 0.9f);
            template.SetFloat("_Cull", 2);
            template.EnableKeyword("_NORMALMAP");
            // With the Lit shader gone and a template set, new materials take the template's
            // shader and _Cull. They drop its normal map, keyword and smoothness, and turn off
            // specular highlights and environment reflections.
            look.SetTemplate(template);
            m = look.For("d");
            Assert.Same(template.shader, m.shader);
            Assert.Equal(2, m.GetFloat("_Cull"));
            Assert.Null(m.GetTexture("_BumpMap"));
            Assert.False(m.IsKeywordEnabled("_NORMALMAP"));
            Assert.Equal(0, m.GetFloat("_Smoothness"));
            Assert.True(m.IsKeywordEnabled("_SPECULARHIGHLIGHTS_OFF") && m.IsKeywordEnabled("_ENVIRONMENTREFLECTIONS_OFF"));
        }
        finally
        {
            Shader.Available[Lit] = lit;
            Shader.Available.Remove("Level/Ground");
            s.BlockBrightness.Value = 1;
            s.UnlitBlocks.Value = false;
        }
    }
}
