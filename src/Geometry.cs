using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Object = UnityEngine.Object;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Bonecraft;

internal static class U
{
    public static Vector3 N3(this UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
    public static UnityEngine.Vector3 V3(this Vector3 v) => new() { x = v.X, y = v.Y, z = v.Z };
    public static UnityEngine.Vector2 V2(Vector2 v) => new() { x = v.X, y = v.Y };
    public static UnityEngine.Vector4 V4(Vector4 v) => new() { x = v.X, y = v.Y, z = v.Z, w = v.W };
    public static Color Col(Vector4 v) => new() { r = v.X, g = v.Y, b = v.Z, a = v.W };

    /// <summary>
    /// Unity's mRC is row R, column C. System.Numerics multiplies row vectors, so it gets the
    /// transpose, and Vector3.Transform then gives the same result as Unity's matrix times a column
    /// vector.
    /// </summary>
    public static Matrix4x4 M(this UnityEngine.Matrix4x4 m) => new(m.m00, m.m10, m.m20, m.m30, m.m01, m.m11, m.m21, m.m31, m.m02, m.m12, m.m22, m.m32, m.m03, m.m13, m.m23, m.m33);

    public static Vector3 Point(this in Matrix4x4 m, Vector3 p) => Vector3.Transform(p, m);
    public static Vector3 Dir(in Matrix4x4 m, Vector3 d) => Vector3.TransformNormal(d, m);

    public static Geo.Box Box(this Bounds b)
    {
        var c = N3(b.m_Center);
        var e = N3(b.m_Extents);
        return new(c - e, c + e);
    }

    public static byte[] Bytes(Il2CppStructArray<byte> a)
    {
        var raw = new byte[a.Length];
        // The element data starts four pointer-sizes past the Il2Cpp array pointer, after the
        // array's header.
        Marshal.Copy(IntPtr.Add(a.Pointer, 4 * IntPtr.Size), raw, 0, raw.Length);
        return raw;
    }
}

/// <summary>
/// The Minecraft world's walls: each face of a cell gets box colliders over the solid parts of its 16 x 16 grid, and a textured mesh.
/// </summary>
internal sealed class Walls
{
    public const string WallPrefix = "Bonecraft wall";
    public const int Res = 16;
    private const float Thickness = 0.3f;

    /// <summary>The six face directions, in face order (opposite faces pair up).</summary>
    public static readonly (int X, int Y, int Z)[] Dirs = {(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)};
    public static readonly string[] Names = {"+x", "-x", "+y", "-y", "+z", "-z"};
    internal static readonly bool[] FlipU = {true, false, true, false, false, true};

    private readonly BlockLook look;
    private readonly Dictionary<(Cell, int), GameObject> built = new();
    /// <summary>
    /// Keyed by each box's GameObject pointer. Only the child boxes are registered, not the face
    /// root.
    /// </summary>
    private readonly Dictionary<IntPtr, Cell> owners = new();

    public Walls(BlockLook look) => this.look = look;

    public void Reset()
    {
        built.Clear();
        owners.Clear();
    }

    /// <summary>The cell a collider belongs to (collision, where the hit's cell is unknown yet).</summary>
    public bool OwnerOf(Collider c, out Cell cell) => owners.TryGetValue(c.gameObject.Pointer, out cell);

    /// <summary>
    /// Dirs lists opposite faces next to each other, so flipping the low bit pairs 0 with 1, 2 with
    /// 3 and 4 with 5.
    /// </summary>
    public static int Opposite(int face) => face ^ 1;

    /// <summary>
    /// The normal and the two axes a face lies flat in.
    /// </summary>
    internal static (Vector3 n, Vector3 u, Vector3 v) Axes(int face)
    {
        var (x, y, z) = Dirs[face];
        var n = new Vector3(x, y, z);
        return face switch
        {
            0 or 1 => (n, Vector3.UnitZ, Vector3.UnitY),
            2 or 3 => (n, Vector3.UnitX, Vector3.UnitZ),
            _ => (n, Vector3.UnitX, Vector3.UnitY)
        };
    }

    /// <summary>The corner a face's unit square starts at.</summary>
    internal static Vector3 Origin(in Geo.Box cell, int face)
    {
        var o = cell.Min;
        // Even faces point along a positive axis, so their plane is on the far side. A cell with
        // min (0,0,0) and size 1 gives face 0 the origin (1,0,0).
        if ((face & 1) == 0)
        {
            var (x, y, z) = Dirs[face];
            o += new Vector3(x, y, z) * cell.Size;
        }
        return o;
    }

    /// <summary>
    /// Whether each grid cell's point counts as inside the level's collision, sampled just past the face's own plane.
    /// </summary>
    public static bool[,] Sample(in Geo.Box cell, int face, Func<Vector3, bool> solid)
    {
        var (n, u, v) = Axes(face);
        var o = Origin(in cell, face);
        // Only X is used, so cells are taken to be cubes.
        var scale = cell.Size.X;
        var inside = new bool[Res, Res];
        for (var j = 0; j < Res; j++)
            for (var i = 0; i < Res; i++)
                inside[i, j] = solid(o + u * ((i + 0.5f) / Res * scale) + v * ((j + 0.5f) / Res * scale) + n * (0.02f * scale));
        return inside;
    }

    /// <summary>Something a wall stands on (not our own walls, not held or thrown things).</summary>
    public static bool Level(Collider c) =>
        c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == null && !c.gameObject.name.StartsWith(WallPrefix);

    /// <summary>
    /// Rebuild one face: a collider box per solid rectangle of the grid, and a textured mesh over the drawn rectangles.
    /// </summary>
    public void Build(Cell key, in Geo.Box cell, int face, bool[,] mask, bool[,] draw, string textureKey, int layer)
    {
        // Removing first means a rebuild never leaves the old face's objects, and an empty mask
        // simply clears the face.
        Remove(key, face);

        // The collision shape is the solid cells (holes stay holes)
        var boxes = Geo.Clip.Rectangles(mask);
        // With no solid rectangles, nothing is built, not even the picture, whatever draw holds.
        if (boxes.Count == 0) return;

        var (n, u, v) = Axes(face);
        var o = Origin(in cell, face);
        var scale = cell.Size.X;

        var root = new GameObject($"{WallPrefix} {key} {Names[face]}") { layer = layer };

        foreach (var (i0, j0, i1, j1) in boxes)
        {
            var x0 = i0 / (float)Res; var y0 = j0 / (float)Res; var x1 = i1 / (float)Res; var y1 = j1 / (float)Res;

            var wall = new GameObject(WallPrefix) { layer = layer };
            wall.transform.SetParent(root.transform, false);
            owners[wall.Pointer] = key;
            var shape = wall.AddComponent<BoxCollider>();
            // The box reaches from the face plane along n, which is the same side Sample tested,
            // so it never sits inside the cell itself.
            var center = o + u * ((x0 + x1) * 0.5f * scale) + v * ((y0 + y1) * 0.5f * scale) + n * (0.5f * Thickness * scale);
            // Abs is needed because u, v and n can point along negative axes, and a size must be
            // positive.
            var size = Vector3.Abs(u) * ((x1 - x0) * scale) + Vector3.Abs(v) * ((y1 - y0) * scale) + Vector3.Abs(n) * (Thickness * scale);
            shape.center = U.V3(center);
            shape.size = U.V3(size);
        }

        built[(key, face)] = root;

        // The picture: one quad per rectangle of drawn cells (the solid ones when nothing else is given)
        var pieces = Geo.Clip.Rectangles(draw ?? mask);
        if (pieces.Count == 0) return;

        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // The picture faces back into the cell, away from the solid side the boxes stand on.
        var outward = -n;
        var mirror = FlipU[face];

        foreach (var (i0, j0, i1, j1) in pieces)
        {
            var x0 = i0 / (float)Res; var y0 = j0 / (float)Res; var x1 = i1 / (float)Res; var y1 = j1 / (float)Res;
            var b = verts.Count;
            verts.Add(o + u * (x0 * scale) + v * (y0 * scale));
            verts.Add(o + u * (x1 * scale) + v * (y0 * scale));
            verts.Add(o + u * (x1 * scale) + v * (y1 * scale));
            verts.Add(o + u * (x0 * scale) + v * (y1 * scale));

            var ux0 = mirror ? 1 - x0 : x0;
            var ux1 = mirror ? 1 - x1 : x1;
            uvs.Add(new(ux0, y0)); uvs.Add(new(ux1, y0)); uvs.Add(new(ux1, y1)); uvs.Add(new(ux0, y1));

            // Facing outward, whichever way these corners wind
            var t = Vector3.Dot(Vector3.Cross(verts[b + 1] - verts[b], verts[b + 2] - verts[b]), outward) < 0
                ? new[] {b, b + 2, b + 1, b, b + 3, b + 2}
                : new[] {b, b + 1, b + 2, b, b + 2, b + 3};
            tris.AddRange(t);
        }

        var mesh = new Mesh { name = root.name };
        var vi = new Il2CppStructArray<UnityEngine.Vector3>(verts.Count);
        var ti = new Il2CppStructArray<UnityEngine.Vector2>(verts.Count);
        var ni = new Il2CppStructArray<UnityEngine.Vector3>(verts.Count);
        for (var k = 0; k < verts.Count; k++) { vi[k] = U.V3(verts[k]); ti[k] = U.V2(uvs[k]); ni[k] = U.V3(outward); }
        mesh.vertices = vi;
        mesh.uv = ti;
        mesh.normals = ni;
        mesh.triangles = new Il2CppStructArray<int>(tris.ToArray());
        mesh.RecalculateBounds();

        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        root.AddComponent<MeshRenderer>().sharedMaterial = look.For(textureKey);
    }

    public void Remove(Cell key, int face)
    {
        if (!built.Remove((key, face), out var obj)) return;
        if (obj != null)
        {
            // Only the children were registered in owners.
            for (var k = 0; k < obj.transform.childCount; k++)
                owners.Remove(obj.transform.GetChild(k).gameObject.Pointer);
            // Destroy takes effect at the end of the frame, while the face is forgotten here at
            // once. The picture's mesh was made here and goes with it.
            var filter = obj.GetComponent<MeshFilter>();
            if (filter != null) Object.Destroy(filter.sharedMesh);
            Object.Destroy(obj);
        }
    }
}

/// <summary>Passes its object's collisions on to the weapons.</summary>
public sealed class HitRelay : MonoBehaviour
{
    /// <summary>
    /// Il2Cpp-injected MonoBehaviours need this pointer constructor.
    /// </summary>
    public HitRelay(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Collisions are ignored while there is no Weapons instance.
    /// </summary>
    public void OnCollisionEnter(Collision collision) => Weapons.Instance?.OnCollision(this, collision);
}
