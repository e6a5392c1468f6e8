/*
 * Checks how Materials.BlockFor picks a block for a collider. It uses surface data on the collider
 * or a parent, refined by the name only when the name is more specific. Failing that it uses the
 * name, then the renderer's material names, then stone. Dispose destroys every object the tests
 * made.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class MaterialsTests : IDisposable
{
    readonly List<GameObject> made = new();

    public void Dispose()
    {
        foreach (var go in made) Object.Destroy(go);
    }

    // A collider named `name`, under a parent when one is given, with surface data when `surface` is given.
    BoxCollider Collider(string name, string surface = null, GameObject parent = null)
    {
        var go = new GameObject(name);
        made.Add(go);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        // The surface data's name is the only field set.
        if (surface != null) go.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = surface };
        return go.AddComponent<BoxCollider>();
    }

    [Fact]
    public void SurfaceDataRefinedOnlyByAMoreSpecificName()
    {
        Assert.Equal("minecraft:light_gray_concrete", Materials.BlockFor(Collider("Wall_03", "Concrete"), null));
        var building = Collider("Building", "Concrete").gameObject;
        // The child has no surface data and takes its parent's Concrete, which its brick name
        // refines.
        Assert.Equal("minecraft:bricks", Materials.BlockFor(Collider("brick facade", parent: building), null));
        var ip = Collider("Beam").gameObject.AddComponent<ImpactProperties>();
        // Surface data set only in the cached field still counts, and a wood name doesn't refine
        // metal.
        ip._cachedSurfaceData = new SurfaceData { name = "Metal_Rough" };
        Assert.Equal("minecraft:iron_block", Materials.BlockFor(Collider("wood log", parent: ip.gameObject), null));
    }

    [Fact]
    public void NamesDecideWithoutUsableSurfaceData()
    {
        Assert.Equal("minecraft:cobblestone", Materials.BlockFor(Collider("Cobble_01"), null));
        Assert.Equal("minecraft:quartz_block", Materials.BlockFor(Collider("Marble steps", "Unknown"), null));
        // A body's collider doesn't take its parent's metal: its name guesses a crate of wood.
        var crate = Collider("crate", parent: Collider("Shelf", "Metal").gameObject);
        // A Rigidbody keeps the lookup from reaching the parent.
        crate.gameObject.AddComponent<Rigidbody>();
        Assert.Equal("minecraft:oak_planks", Materials.BlockFor(crate, null));
    }

    [Fact]
    public void GuessReadsRenderMaterialsThenFallsToStone()
    {
        var c = Collider("Prop_07");
        Assert.Equal("minecraft:stone", Materials.BlockFor(c, null));
        var r = c.gameObject.AddComponent<MeshRenderer>();
        // The null entry is skipped and Plain matches nothing, so the frosted window decides.
        r.sharedMaterials = new[] { null, new Material((Shader)null) { name = "Plain" }, new Material((Shader)null) { name = "Window_Frosted" } };
        Assert.Equal("minecraft:glass", Materials.BlockFor(c, r));
    }
}
