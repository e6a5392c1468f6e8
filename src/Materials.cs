using System;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Bonecraft;

/// <summary>
/// Picks a Minecraft block for a collider: by the name of the surface data its
/// <see cref="ImpactProperties"/> carry, refined by the names of the object and
/// its materials where those say something more specific.
/// </summary>
internal static class Materials
{
    /// <summary>surface data name fragments, mapped to blocks.</summary>
    private static readonly (string MustContain, string Block)[] Surfaces =
    {
        ("redbrick", "minecraft:bricks"), ("red brick", "minecraft:bricks"),
        ("concrete", "minecraft:light_gray_concrete"),
        ("crystalline", "minecraft:amethyst_block"), ("glass", "minecraft:glass"),
        ("pure metal", "minecraft:iron_block"), ("metal", "minecraft:iron_block"),
        ("hydraulic", "minecraft:iron_block"),
        ("wood", "minecraft:oak_planks"), ("dirt", "minecraft:dirt"),
        ("plant", "minecraft:moss_block"), ("cloth", "minecraft:white_wool"),
        ("cardboard", "minecraft:brown_wool"), ("paper", "minecraft:white_wool"),
        ("polymer", "minecraft:white_concrete"),
        ("bioluminescent", "minecraft:shroomlight"),
        ("void", "minecraft:black_concrete"),
        ("bone", "minecraft:bone_block"), ("blood", "minecraft:redstone_block"),
        ("melon", "minecraft:melon"), ("zapper", "minecraft:redstone_block"),
    };

    /// <summary>
    /// Object and material name fragments, mapped to blocks. Used on their own
    /// when there is no surface data, and over the surface's block when they
    /// are a more specific kind of it.
    /// </summary>
    private static readonly (string MustContain, string Block)[] Refinements =
    {
        ("grass", "minecraft:grass_block"), ("lawn", "minecraft:grass_block"),
        ("sandstone", "minecraft:sandstone"),
        ("sand", "minecraft:sand"), ("gravel", "minecraft:gravel"),
        ("snow", "minecraft:snow_block"), ("mud", "minecraft:mud"),
        ("brick", "minecraft:bricks"), ("cobble", "minecraft:cobblestone"),
        ("marble", "minecraft:quartz_block"), ("tile", "minecraft:smooth_quartz"),
        ("asphalt", "minecraft:gray_concrete"), ("road", "minecraft:gray_concrete"),
        ("rock", "minecraft:stone"), ("cliff", "minecraft:stone"),
        ("stone", "minecraft:stone"),
        ("plaster", "minecraft:white_concrete"), ("drywall", "minecraft:white_concrete"),
        ("rust", "minecraft:oxidized_copper"), ("copper", "minecraft:copper_block"),
        ("gold", "minecraft:gold_block"),
        ("bark", "minecraft:oak_log"), ("trunk", "minecraft:oak_log"),
        ("log", "minecraft:oak_log"), ("darkwood", "minecraft:dark_oak_planks"),
        ("carpet", "minecraft:red_wool"), ("lava", "minecraft:magma_block"),
    };

    /// <summary>
    /// What a surface is made of, by its impact properties; falls back to reading
    /// the names on the material and the prop.
    /// </summary>
    public static string BlockFor(Collider collider, Renderer? surface)
    {
        // Worked out first because it serves both as a refinement of the surface block and as the
        // fallback.
        string? fromName = Match(Names(collider, surface), Refinements);
        string? surfaceName = SurfaceName(collider);
        // A surface name that matches no entry falls through to the name-based block.
        if (surfaceName != null && Match(surfaceName, Surfaces) is string generic)
        {
            // the name wins when it is a more specific kind of the same material
            if (fromName != null && Refines(generic, fromName)) return fromName;
            // e.g. a dirt surface on an object named "lawn" gives grass_block, but a metal surface
            // named "wood" stays iron_block.
            return generic;
        }
        // Guess is reached only when neither surface data nor names match.
        return fromName ?? BlockLook.Guess(collider, surface);
    }

    /// <summary>
    /// Whether <paramref name="refined"/> is a more specific kind of
    /// <paramref name="surfaceBlock"/>, so that it wins.
    /// </summary>
    private static bool Refines(string surfaceBlock, string refined) =>
        surfaceBlock switch
        {
            "minecraft:light_gray_concrete" => refined is "minecraft:bricks" or
                "minecraft:cobblestone" or "minecraft:quartz_block" or
                "minecraft:smooth_quartz" or "minecraft:gray_concrete" or
                "minecraft:stone" or "minecraft:white_concrete" or "minecraft:sandstone" or
                "minecraft:snow_block",
            "minecraft:iron_block" => refined is "minecraft:oxidized_copper" or
                "minecraft:copper_block" or "minecraft:gold_block",
            "minecraft:oak_planks" => refined is "minecraft:oak_log" or "minecraft:dark_oak_planks",
            "minecraft:dirt" => refined is "minecraft:grass_block" or "minecraft:sand" or
                "minecraft:gravel" or "minecraft:snow_block" or "minecraft:mud" or "minecraft:stone",
            "minecraft:white_wool" => refined == "minecraft:red_wool",
            _ => false,
        };

    /// <summary>
    /// The lower-case name of the surface data on a collider, or on its parents
    /// when it has no rigidbody of its own; null when there is none.
    /// </summary>
    public static string? SurfaceName(Collider c)
    {
        try
        {
            // A collider on a rigidbody uses only its own ImpactProperties, never a parent's.
            var ip = c.GetComponent<ImpactProperties>() ??
                     (c.attachedRigidbody == null ? c.GetComponentInParent<ImpactProperties>() : null);
            var data = ip != null ? ip.surfaceData ?? ip._cachedSurfaceData : null;
            // Lower-cased because every table key is lower-case.
            return data == null ? null : data.name.ToLowerInvariant();
        }
        catch { return null; }
    }

    private static string Names(Collider c, Renderer? r)
    {
        // Collider object, physic material, renderer object and every material name are joined
        // into one lower-case string, so a single Contains covers them all.
        var s = c.gameObject.name + " " + (c.sharedMaterial != null ? c.sharedMaterial.name : "");
        if (r != null)
        {
            s += " " + r.gameObject.name;
            foreach (var m in r.sharedMaterials)
                if (m != null) s += " " + m.name;
        }
        return s.ToLowerInvariant();
    }

    private static string? Match(string names, (string, string)[] table)
    {
        // The first match in table order wins. Fragments that contain shorter ones, such as
        // "sandstone" before "sand" and "stone", must come earlier.
        foreach (var (key, block) in table)
            if (names.Contains(key)) return block;
        return null;
    }
}
