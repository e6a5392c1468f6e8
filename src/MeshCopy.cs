/*
 * Keeps an editable copy of a mesh: a vertex list plus one index list per submesh, where every
 * three indices make a triangle. MeshReader fills it and then calls CaptureOriginal, which records
 * the triangles as first read from the W of each vertex. Subtract then cuts boxes out of the
 * triangles in place, appending any new vertices to V. Build turns the current state into a new
 * Unity Mesh.
 */
using System.Numerics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Bonecraft.Geo;
using Object = UnityEngine.Object;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Bonecraft;

/// <summary>One mutable mesh: positions, normals and UVs per vertex, indices split by material.</summary>
internal sealed class MeshCopy
{
    public readonly List<Vtx> V = [];
    public readonly List<List<int>> Subs = [];
    public readonly bool[] HasUv = new bool[4];
    public bool HasNormals, HasTangents, HasColors;
    public Box Bounds;
    /// <summary>Triangles as authored, in world space.</summary>
    public List<(Vector3 A, Vector3 B, Vector3 C)> Original;

    public void CaptureOriginal()
    {
        Original = [];
        // A trailing group of fewer than three indices is skipped, so a ragged list never reads
        // past its end.
        foreach (var sub in Subs)
            for (var i = 0; i + 2 < sub.Count; i += 3)
                Original.Add((V[sub[i]].W, V[sub[i + 1]].W, V[sub[i + 2]].W));
    }

    /// <summary>The range of lightmap UVs the vertices cover.</summary>
    public (Vector2 Min, Vector2 Max)? LightmapUvRange()
    {
        // Channel 1 is the one Build uploads as uv2; with no such channel or no vertices there is
        // no range.
        if (!HasUv[1] || V.Count == 0) return null;
        // Starting at the extreme floats lets the first vertex set both corners.
        var lo = new Vector2(float.MaxValue);
        var hi = new Vector2(float.MinValue);
        foreach (var v in V) { lo = Vector2.Min(lo, v.U1); hi = Vector2.Max(hi, v.U1); }
        return (lo, hi);
    }

    /// <summary>A new mesh with the streams the renderer reads.</summary>
    public Mesh Build(string name)
    {
        var n = V.Count;
        var m = new Mesh { name = name };
        // 16-bit indices reach only 65535, so past 65000 vertices the mesh switches to 32-bit
        // indices.
        if (n > 65000) m.indexFormat = IndexFormat.UInt32;

        var verts = new Il2CppStructArray<UnityEngine.Vector3>(n);
        for (var i = 0; i < n; i++) verts[i] = U.V3(V[i].L);
        m.vertices = verts;

        if (HasNormals)
        {
            var normals = new Il2CppStructArray<UnityEngine.Vector3>(n);
            // Each normal is normalized on the way out, so a stored normal of any length reaches
            // the renderer at unit length.
            for (var i = 0; i < n; i++) normals[i] = U.V3(Vector3.Normalize(V[i].N));
            m.normals = normals;
        }
        if (HasTangents)
        {
            var tangents = new Il2CppStructArray<UnityEngine.Vector4>(n);
            for (var i = 0; i < n; i++) tangents[i] = U.V4(V[i].T);
            m.tangents = tangents;
        }
        if (HasColors)
        {
            var colors = new Il2CppStructArray<Color>(n);
            for (var i = 0; i < n; i++) colors[i] = U.Col(V[i].C);
            m.colors = colors;
        }
        // Channels 0 to 3 go to uv, uv2, uv3 and uv4; channels whose flag is off are not uploaded.
        for (var ch = 0; ch < 4; ch++)
        {
            if (!HasUv[ch]) continue;
            var uv = new Il2CppStructArray<UnityEngine.Vector2>(n);
            for (var i = 0; i < n; i++)
            {
                var v = V[i];
                uv[i] = U.V2(ch switch { 0 => v.U0, 1 => v.U1, 2 => v.U2, _ => v.U3 });
            }

            switch (ch)
            {
                case 0: m.uv = uv; break;
                case 1: m.uv2 = uv; break;
                case 2: m.uv3 = uv; break;
                default: m.uv4 = uv; break;
            }
        }

        // The submesh count has to be set before SetTriangles can address submesh s.
        m.subMeshCount = Subs.Count;
        for (var s = 0; s < Subs.Count; s++)
            m.SetTriangles(new Il2CppStructArray<int>([.. Subs[s]]), s);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Carves the box out of every triangle that reaches it.</summary>
    public bool Subtract(in Box hole, Surfaces removed = null)
    {
        // A mesh whose bounds miss the box, allowing a 0.001 margin, is left alone and reports no
        // change.
        if (!Bounds.Overlaps(in hole, 0.001f)) return false;
        var changed = false;
        var scratch = new List<Vtx>();
        foreach (var sub in Subs)
        {
            var kept = new List<int>(sub.Count);
            for (var i = 0; i + 2 < sub.Count; i += 3)
            {
                scratch.Clear();
                var a = V[sub[i]];
                var b = V[sub[i + 1]];
                var c = V[sub[i + 2]];
                // When Clip reports the triangle untouched, its three indices are kept unchanged;
                // otherwise every vertex it wrote to scratch is appended to V with its own new
                // index, so an empty scratch drops the triangle.
                if (!Clip.Subtract(a, b, c, in hole, scratch, removed))
                {
                    kept.Add(sub[i]);
                    kept.Add(sub[i + 1]);
                    kept.Add(sub[i + 2]);
                    continue;
                }
                changed = true;
                foreach (var v in scratch)
                {
                    kept.Add(V.Count);
                    V.Add(v);
                }
            }
            // The list is refilled in place, so a caller holding a reference to a submesh list
            // sees the new triangles.
            sub.Clear();
            sub.AddRange(kept);
        }
        return changed;
    }
}
