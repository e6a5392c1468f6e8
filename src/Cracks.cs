using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Bonecraft.Geo;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Bonecraft;

/// <summary>
/// The breaking overlay: one of ten crack stages drawn just in front of the side that was
/// hit, at most one per block at a time, gone once the block has not been hit for a while.
/// </summary>
internal sealed class Cracks
{
    /// <summary>
    /// Seconds without a hit before a crack overlay is removed.
    /// </summary>
    private const float Heal = 5f;

    private readonly BlockLook look;
    private readonly Dictionary<Cell, (GameObject Go, MeshRenderer Renderer, int Stage, float At)> active = new();

    public Cracks(BlockLook look) => this.look = look;

    public void Reset()
    {
        foreach (var a in active.Values) {
            if (a.Go != null) {
                UnityEngine.Object.Destroy(a.Go);
            }
        }
        active.Clear();
    }

    /// A plane through the hit point, clipped to the block's own box and set a hair in front
    /// of the surface.
    public void Show(Cell cell, in Box box, Vector3 point, Vector3 normal, float progress)
    {
        // Progress 0.35 gives stage 3. Progress 1.0 and above clamps to 9, and negative progress
        // clamps to 0.
        int stage = Math.Clamp((int)(progress * 10), 0, 9);
        var mat = look.Crack(stage);
        if (mat == null) {
            return;
        }
        if (active.TryGetValue(cell, out var shown) && shown.Go != null) {
            // An existing overlay keeps the plane of its first hit. Only its material and time
            // change.
            if (shown.Stage != stage) {
                shown.Renderer.sharedMaterial = mat;
            }
            active[cell] = (shown.Go, shown.Renderer, stage, Time.unscaledTime);
            return;
        }
        var mesh = Overlay(box, point, normal);
        if (mesh == null) {
            return;
        }
        var go = new GameObject("Bonecraft crack");
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        active[cell] = (go, renderer, stage, Time.unscaledTime);
    }

    public void Hide(Cell cell)
    {
        if (active.Remove(cell, out var a) && a.Go != null) {
            // The overlay's mesh was made here, so destroying the object alone would leave it.
            UnityEngine.Object.Destroy(a.Go.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.Destroy(a.Go);
        }
    }

    public void Update()
    {
        List<Cell>? stale = null;
        foreach (var (cell, a) in active) {
            if (Time.unscaledTime - a.At > Heal) {
                (stale ??= new()).Add(cell);
            }
        }
        if (stale != null) {
            // Hiding happens after the loop because Hide removes entries from the dictionary being
            // enumerated.
            foreach (var cell in stale) {
                Hide(cell);
            }
        }
    }

    /// A large square in the plane of the hit, clipped to the block's box, with UVs running
    /// over the cell along the two axes of the hit side.
    private static Mesh? Overlay(in Box box, Vector3 point, Vector3 normal)
    {
        normal = Vector3.Normalize(normal);
        // Two axes in the plane of the hit.
        var abs = Vector3.Abs(normal);
        int axis = abs.X >= abs.Y && abs.X >= abs.Z ? 0 : abs.Y >= abs.Z ? 1 : 2;
        // X is used when the normal is mostly along Y, and Y otherwise, so the reference is never
        // near-parallel to the normal.
        var reference = axis == 1 ? Vector3.UnitX : Vector3.UnitY;
        var u = Vector3.Normalize(Vector3.Cross(normal, reference));
        var v = Vector3.Cross(normal, u);
        // Twice the box diagonal, so the clipped square always spans the whole box.
        float far = box.Size.Length() * 2f;
        var corners = new[] { point + (u + v) * far, point + (u - v) * far, point + (-u - v) * far, point + (-u + v) * far };
        var poly = Clip.ClipToBox(new List<Vector3>(corners), in box);
        if (poly.Count < 3) {
            return null;
        }
        float size = box.Size.X;
        var vertices = new UnityEngine.Vector3[poly.Count];
        var uv = new UnityEngine.Vector2[poly.Count];
        var normals = new UnityEngine.Vector3[poly.Count];
        for (int i = 0; i < poly.Count; i++) {
            var d = poly[i];
            // Cell units, so UVs run from 0 to 1 across the block.
            var c = (d - box.Min) / size;
            var t = axis switch { 1 => new Vector2(c.X, c.Z), 0 => new Vector2(c.Z, c.Y), _ => new Vector2(c.X, c.Y) };
            vertices[i] = U.V3(d + normal * 0.003f);
            uv[i] = U.V2(t);
            normals[i] = U.V3(normal);
        }
        var tris = new List<int>();
        // The winding is flipped when needed so the triangles face along the normal. The fan
        // assumes a convex polygon, which clipping a square to a box gives.
        bool flip = Vector3.Dot(Vector3.Cross(poly[1] - poly[0], poly[2] - poly[0]), normal) < 0;
        for (int i = 1; i + 1 < poly.Count; i++) {
            tris.AddRange(flip ? new[] { 0, i + 1, i } : new[] { 0, i, i + 1 });
        }
        var mesh = new Mesh { name = "Bonecraft crack" };
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.normals = normals;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }
}
