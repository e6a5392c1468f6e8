/*
 * Runs the mod in a started game against the test peer. Each test fires the shotgun to learn a
 * cell, then feeds mining, sound, texture and block-info messages through the peer. It then
 * advances frames until the scene, the log or the peer's received messages show the mod's answer.
 * Shot empties earlier received messages before firing, so later reads answer that shot. A sound
 * must reach the mod before its play can be checked.
 */
using System.Text.Json;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class JobTests2 : InGame
{
    [Fact]
    public void MiningProgressShowsACrackThatHeals()
    {
        var cell = Shot();
        Mined(cell, "\"progress\":0.1,\"broken\":false,\"unbreakable\":true," + Info("s"));
        // Block info in the mined message makes the mod ask the peer for the hit sound. At
        // progress 0.1 particles show but no crack does.
        Sent("s.hit");
        Assert.NotEmpty(Named("Bonecraft particles "));
        Assert.Empty(Named("Bonecraft crack"));
        Sound("s.hit");
        Until(() => Logs.Contains("sound s.hit: 1 variant(s)"));
        Mined(cell, "\"progress\":0.35,\"broken\":false");
        Until(() => Named("Bonecraft crack").Any());
        // Progress 0.35 is expected to show crack stage 3.
        Assert.Equal("Bonecraft crack 3", Look("Bonecraft crack").name);
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.Plays > 0 && s.clip.name == "s.hit");
        var overlay = Named("Bonecraft crack").Single().GetComponent<MeshFilter>().sharedMesh;
        // Six seconds with no further progress clear the crack. Comparing its mesh to null relies
        // on Unity's null for destroyed objects.
        Game.Frame(6);
        Assert.Empty(Named("Bonecraft crack"));
        Assert.True(overlay == null);
    }

    [Fact]
    public void ABrokenBlockIsDugOutOfTheLevel()
    {
        var cell = Shot();
        Mined(cell, "\"progress\":0.35,\"broken\":false," + Info("s"));
        Sent("s.break");
        Sound("s.break");
        Until(() => Named("Bonecraft crack").Any() && Logs.Contains("sound s.break: 1 variant(s)"));
        Mined(cell, "\"progress\":1,\"broken\":true");
        Until(() => !Named("Bonecraft crack").Any());
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.Plays > 0 && s.clip.name == "s.break");
        // More than 24 vertices is more than one six-faced box at four corners a face.
        Assert.True(Named("Bonecraft particles ").Single().GetComponent<MeshFilter>().sharedMesh.vertexCount > 6 * 4);
        Until(() => Logs.Any(l => l.StartsWith("dug ")));

        var wall = Named("Sandstone Wall").Single();
        Assert.False(wall.GetComponent<MeshRenderer>().enabled);
        Assert.False(wall.GetComponent<BoxCollider>().enabled);
        // The wall's front face, 8 x 4, keeps all but the cell's square.
        var mesh = Named("Bonecraft cut Sandstone Wall").Single().GetComponent<MeshFilter>().sharedMesh;
        var (v, t) = (mesh.vertices, mesh.triangles);
        // Sums the area of every triangle whose three corners lie on z = 3, each half its cross
        // product's length.
        float front = 0;
        for (int i = 0; i < t.Length; i += 3)
            if (new[] { v[t[i]], v[t[i + 1]], v[t[i + 2]] }.All(p => Math.Abs(p.z - 3) < 1e-4f))
                front += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2;
        Assert.Equal(31, front, 3);
        var at = new Vector3(0, 1, 3);
        var pieces = Object.FindObjectsOfType<BoxCollider>().Where(b => b.name == "Bonecraft carve").ToList();
        Assert.NotEmpty(pieces);
        Assert.DoesNotContain(pieces, p => Meets(p.bounds, at));
        // A ray through the dug cell's centre meets nothing within 3 units.
        Assert.False(Physics.Raycast(new Vector3(0.5f, 1.5f, 2), Vector3.forward, out _, 3));

        var walls = Named("Bonecraft wall (").ToList();
        // Past the first 25 characters, each new wall name ends in one of the four side
        // directions.
        Assert.Equal(["+x", "+y", "-x", "-y"], walls.Select(w => w.name[25..]).Order(StringComparer.Ordinal));
        // Each wall's material name past its first 10 characters is the texture key sent back.
        foreach (var w in walls) Tex(w.GetComponent<MeshRenderer>().sharedMaterial.name[10..]);
        Until(() => walls.All(w => w.GetComponent<MeshRenderer>().sharedMaterial.mainTexture != null));
        Assert.Single(Logs, l => l.StartsWith("dug (0, 1, 3)"));

        Game.Turn(50);
        Dig(Shot());
        // Turning 50 aims at the pillar, whose cut collision is built from a mesh read back from
        // the GPU.
        Until(() => Logs.Contains("cut collision of Brick Pillar (read from the GPU, checked against the collider)"));
        Assert.StartsWith("Bonecraft cut collider", Named("Brick Pillar").Single().GetComponent<MeshCollider>().sharedMesh.name);
        Assert.Equal(0, D3D11.Live);
    }

    [Fact]
    public void TexturesReachTheMaterialsWaitingForThem()
    {
        Mined(Shot(), "\"progress\":0.35,\"broken\":false");
        Sent("sandstone|particle");
        Sent("destroy:3");
        Tex("destroy:3");
        Tex("minecraft:sandstone|particle", missing: true);
        var crack = Look("Bonecraft crack");
        // The missing texture is logged and leaves the particle material bare, while the crack
        // texture arrives point-filtered.
        Until(() => crack.mainTexture != null && Logs.Contains("no texture for minecraft:sandstone|particle"));
        Assert.Equal(FilterMode.Point, crack.mainTexture.filterMode);
        Assert.Null(Look("Bonecraft particles ").mainTexture);
    }

    [Fact]
    public void BlockSoundsPlayDecodedOnAHit()
    {
        Game.Set("Block Sound Volume", "0.5");
        Sound("s.hit", "0.8");
        Until(() => Logs.Contains("sound s.hit: 1 variant(s)"));
        Mined(Shot(), "\"progress\":0.1,\"broken\":false," + Info("s"));
        AudioSource voice = null;
        Until(() => (voice = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.Plays > 0)) != null);
        Assert.Equal(("s.hit", 3, 1), (voice.clip.name, voice.clip.samples, voice.clip.channels));
        // (1 + 1) / 8 of the block's volume, times 0.8 and 0.5; pitch 0.5 x 1.5; 16 blocks away
        Assert.Equal((0.1f, 0.75f, 16f), (voice.volume, voice.pitch, voice.maxDistance));
    }

    [Fact]
    public void BlockInfoIsKnownAndItsSoundsAsked()
    {
        // With the info sent first, the mod asks only for sandstone's sounds. A mined message
        // carrying new info for stone then asks for that block's sounds too.
        Peer.Send("{\"t\":\"blockinfo\",\"block\":\"minecraft:sandstone\"," + Info("s") + "}");
        Until(() => Peer.Received.Any(m => m.Contains("s.break")));
        Assert.Contains(Peer.Received, m => m.Contains("s.hit"));
        // its hardness known: not asked for
        Assert.DoesNotContain(Peer.Received, m => m.Contains("blockinfo"));
        Mined(Shot(), "\"progress\":0.1,\"broken\":false," + Info("t"), "minecraft:stone");
        Sent("t.hit");
        Sent("t.break");
    }

    [Fact]
    public void GeometryBackInADugCellIsCarvedAgainThreeTimes()
    {
        Dig(Shot());
        var rocks = new List<BoxCollider>();
        for (int i = 0; i < 4; i++)
        {
            // Four rocks are put into the dug cell 1.5 s apart. The first three are logged and
            // their colliders disabled, and the fourth stays enabled.
            rocks.Add(new GameObject("Rock") { transform = { position = new Vector3(0.5f, 1.5f, 3.5f) } }.AddComponent<BoxCollider>());
            Game.Frame(1.5f);
        }
        Assert.Equal(3, Logs.Count(l => l.StartsWith("level geometry came back in dug cell (0, 1, 3) (Rock)")));
        Assert.Equal([false, false, false, true], rocks.Select(r => r.enabled));
    }
}
