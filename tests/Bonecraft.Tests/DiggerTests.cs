/*
 * Tests Digger, which turns hits into punch messages and handles mined replies, and Carver, which
 * cuts a dug cell out of level colliders and meshes. The first two tests run in an InGame scene
 * and read punches from the Peer. The rest build boxes at (50, 0, 0) with Box, At, Solid and
 * Drawn, then carve Cell, which overlaps them. The constructor unloads every scene object first,
 * so objects built by one test do not meet another test's raycasts or carving.
 */
using System.Text.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using N = System.Numerics;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class DiggerTests
{
    /// <summary>
    /// The unit cell starting at the objects' origin, so a box 2 long loses exactly its first half.
    /// </summary>
    static readonly Geo.Box Cell = new(new(50, 0, 0), new(51, 1, 1));

    public DiggerTests()
    {
        Object.UnloadScene(all: true);
        BonecraftMod.Settings ??= new Settings();
    }

    /// <summary>
    /// Reads the next punch message and returns its cell as raw JSON text and its hint.
    /// </summary>
    static (string, string) Punch(Peer peer)
    {
        var m = JsonDocument.Parse(peer.Next("\"t\":\"punch\"")).RootElement;
        return (m.GetProperty("cell").GetRawText(), m.GetProperty("hint").GetString());
    }

    [Fact]
    public void HitsNameTheBlockHitOrTheOneBehindADugCell()
    {
        using var g = new InGame();
        using var peer = new Peer();
        using var link = LinkTests.Open(peer);
        var d = new Digger(link, LinkTests.Log);
        var wall = InGame.Named("Sandstone Wall").Single().GetComponent<Collider>();
        var floor = InGame.Named("Floor 0").Single().GetComponent<Collider>();
        // on the floor's top face, y 0: the floor block under it
        d.Hit(new(0.5f, 0, 0.5f), N.Vector3.UnitY, floor, "hand", 1, "R");
        Assert.Equal("[0,-1,0]", Punch(peer).Item1);

        d.Hit(new(0.5f, 1.5f, 3), -N.Vector3.UnitZ, wall, "hand", 1, "R");
        Assert.Equal(("[0,1,3]", "minecraft:sandstone"), Punch(peer));
        // The broken reply digs the cell and records gold_block as the block that was there.
        d.OnMessage("{\"t\":\"mined\",\"cell\":[0,1,3],\"block\":\"minecraft:gold_block\",\"progress\":1,\"broken\":true}");
        // Digging completes over later updates and plugin events, so this loops until the log
        // reports the dug cell.
        LinkTests.Until(() => { d.Update(); GL.RunPluginEvents(); return g.Logs.Any(l => l.StartsWith("dug (0, 1, 3)")); });

        // on the dug cell: nothing sent
        d.Hit(new(0.5f, 1.5f, 3), -N.Vector3.UnitZ, wall, "hand", 1, "R");
        // a point in the dug cell: the cell 0.6 further in, under it
        d.Hit(new(0.5f, 1.5f, 3.5f), N.Vector3.UnitY, wall, "hand", 1, "R");
        Assert.Equal(("[0,0,3]", "minecraft:sandstone"), Punch(peer));
        // the wall built on the dug cell's floor shows the block dug there
        var side = InGame.Named("Bonecraft wall (0, 1, 3) -y").Single().transform.GetChild(0).GetComponent<Collider>();
        // Hitting the wall built for the dug cell's -y side reports the recorded block, not the
        // sandstone of the level object.
        d.Hit(new(0.5f, 1, 3.5f), N.Vector3.UnitY, side, "hand", 1, "R");
        Assert.Equal(("[0,0,3]", "minecraft:gold_block"), Punch(peer));
    }

    [Fact]
    public void ADugNeighbourOpensTheSidesBetweenAndSplitsTheBoxesAgain()
    {
        using var g = new InGame();
        // Digs the cell the shot hits, then turns and digs the cell above it.
        g.Dig(g.Shot());
        var top = InGame.Named("Bonecraft wall (0, 1, 3) +y").Single().GetComponent<MeshFilter>().sharedMesh;
        g.Game.Turn(0, 17);
        g.Dig(g.Shot());
        // The lower cell's +y wall faces the newly dug cell, so it is destroyed; Unity's == null
        // is true for a destroyed object.
        Assert.True(top == null);
        // name[15..] drops "Bonecraft wall "; the shared side between the two cells appears for
        // neither of them.
        Assert.Equal(["(0, 1, 3) +x", "(0, 1, 3) -x", "(0, 1, 3) -y", "(0, 2, 3) +x", "(0, 2, 3) +y", "(0, 2, 3) -x"],
            InGame.Named("Bonecraft wall (").Select(w => w.name[15..]).Order(StringComparer.Ordinal));
        // The level wall's own box collider is turned off, and "Bonecraft carve" boxes stand in
        // for the parts left, none touching either dug cell.
        Assert.False(InGame.Named("Sandstone Wall").Single().GetComponent<BoxCollider>().enabled);
        var pieces = Object.FindObjectsOfType<BoxCollider>().Where(b => b.name == "Bonecraft carve").ToList();
        Assert.NotEmpty(pieces);
        Assert.DoesNotContain(pieces, p => InGame.Meets(p.bounds, new(0, 1, 3)) || InGame.Meets(p.bounds, new(0, 2, 3)));
    }

    // A box x long, 1 high and deep from its object's origin, each side facing out; without triangles when asked.
    static Mesh Box(float x, bool triangles = true)
    {
        var v = new Vector3[8];
        // Bit 0 of i picks x 0 or the length, bit 1 picks y, and bit 2 picks z, so vertex 7 is the
        // far top corner.
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) * x, i >> 1 & 1, i >> 2 & 1);
        var m = new Mesh { vertices = v };
        // Two triangles per face, twelve in all; without them, RecalculateBounds still gives the
        // mesh bounds.
        if (triangles) m.triangles = new[] { 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6 };
        else m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// Every object is placed at (50, 0, 0), the corner of Cell.
    /// </summary>
    static GameObject At(string name) => new(name) { transform = { position = new Vector3(50, 0, 0) } };

    static MeshCollider Solid(string name, Mesh mesh, bool readable = false)
    {
        // Drops the CPU copy of the mesh, so it can't be read unless readable is set.
        if (!readable) mesh.UploadMeshData(true);
        var c = At(name).AddComponent<MeshCollider>();
        c.sharedMesh = mesh;
        return c;
    }

    static MeshRenderer Drawn(string name, Mesh mesh)
    {
        var go = At(name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        return go.AddComponent<MeshRenderer>();
    }

    [Fact]
    public void AReadableMeshColliderIsRebuiltConcave()
    {
        var level = Box(2);
        var c = Solid("Beam", level, readable: true);
        c.convex = true;
        // The beam's first half, x 50 to 51, blocks this ray before carving.
        Assert.True(Physics.Raycast(new Vector3(50.5f, 0.5f, -1), Vector3.forward, out _, 3));
        var carver = new Carver(LinkTests.Log);
        carver.Carve(Cell);
        Assert.False(c.convex);
        Assert.Equal("Bonecraft cut collider Beam", c.sharedMesh.name);
        // After the cut, the ray through the carved half misses while the ray through the second
        // half hits.
        Assert.False(Physics.Raycast(new Vector3(50.5f, 0.5f, -1), Vector3.forward, out _, 3));
        Assert.True(Physics.Raycast(new Vector3(51.5f, 0.5f, -1), Vector3.forward, out _, 3));
        // Cut again: the mesh of the cut before is freed, the level's own is not.
        var first = c.sharedMesh;
        carver.Carve(new(new(51, 0, 0), new(52, 1, 1)));
        Assert.True(first == null && level != null && c.sharedMesh != null);
    }

    [Fact]
    public void FailedReadBacksLeaveLargeThingsWholeAndTakeSmallOnesOut()
    {
        using var g = new InGame();
        // no index buffer to read back
        MeshRenderer big = Drawn("Big", Box(3, false)), small = Drawn("Small", Box(1, false));
        var carver = new Carver(LinkTests.Log);
        carver.Carve(Cell);
        // Read-backs finish over updates and plugin events, so two rounds are run before checking.
        for (int i = 0; i < 2; i++) { carver.Update(); GL.RunPluginEvents(); }
        Assert.True(big.enabled);
        Assert.False(small.enabled);

        MeshCollider large = Solid("Large", Box(3)), little = Solid("Little", Box(1));
        // Switched to a device type for which read-back is not supported, and always switched back
        // so later tests read on Direct3D 11.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        try
        {
            carver = new Carver(LinkTests.Log);
            carver.Carve(Cell);
            carver.Carve(new(new(51, 0, 0), new(52, 1, 1)));
        }
        finally
        {
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
        }
        Assert.True(big.enabled);
        // Big is logged exactly once, even though it overlaps both carves.
        Assert.Single(g.Logs, l => l == "couldn't cut mesh of Big: mesh readback needs Direct3D 11");
        Assert.True(large.enabled);
        // Like the renderers, the collider inside the cut is taken out, while the one reaching
        // past it stays whole.
        Assert.False(little.enabled);
    }
}
