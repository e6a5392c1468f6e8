/*
 * Simulates and draws short-lived block debris. Destroy and Crack spawn particles into a group per
 * block key. Update advances every group in fixed 0.05 s ticks with gravity, drag and raycast
 * collision. Render rebuilds each group's mesh as camera-facing quads, blending each particle
 * between its last two tick positions by the time Update left pending.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Random = System.Random;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Bonecraft;

/// <summary>block debris, purely visual; collides with the world and disappears after its lifetime.</summary>
internal sealed class Particles
{
    private struct Particle
    {
        public Vector3 Pos, Prev, Vel;
        /// <summary>
        /// Both count ticks; a particle moves for Life ticks and is removed on the next one.
        /// </summary>
        public int Age, Life;
        public float Half; // half the quad's edge, in blocks
        /// <summary>
        /// Corner of a quarter-size texture window; each coordinate lies in [0, 0.75), so the
        /// window stays inside the texture.
        /// </summary>
        public Vector2 Uv;
        public bool Ground;
    }

    // one mesh per block key, since each uses that block's own material
    private sealed class Group
    {
        public GameObject Go;
        public Mesh Mesh;
        public readonly List<Particle> List = new();
    }

    private const float Tick = 0.05f;
    /// <summary>
    /// Once a group holds this many particles, Add drops any further spawns into it.
    /// </summary>
    private const int MaxPerGroup = 600;

    // block size in world metres
    private static float Size => BonecraftMod.Settings.BlockSize.Value;

    private readonly Dictionary<string, Group> groups = new();
    private readonly BlockLook look;
    private readonly Random random = new();
    private float pending; // accumulated time not yet simulated

    public Particles(BlockLook look) => this.look = look;

    public void Reset()
    {
        foreach (var g in groups.Values)
        {
            if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
            if (g.Mesh != null) UnityEngine.Object.Destroy(g.Mesh);
        }
        groups.Clear();
    }

    private float R() => (float)random.NextDouble();

    private Particle Make(Vector3 pos, Vector3 dir)
    {
        var v = new Vector3(dir.X + (R() * 2 - 1) * 0.4f, dir.Y + (R() * 2 - 1) * 0.4f,
                            dir.Z + (R() * 2 - 1) * 0.4f);
        // Speed lies in [0.15, 0.45) and is scaled by 0.4 below, to 0.06–0.18 blocks per tick,
        // before a 0.1 upward lift.
        float speed = (R() + R() + 1) * 0.15f;
        // The floor avoids dividing by zero when the direction and the jitter cancel out.
        float len = System.Math.Max(1e-5f, v.Length());
        v = v / len * speed * 0.4f; //in blocks per tick
        v.Y += 0.1f;
        // Life is 4 / (0.1 to 1): R = 0 gives 40 ticks, R = 0.5 gives 4 / 0.55 = 7, and R near 1
        // gives 4. Half runs from 0.05 to 0.1 blocks.
        return new Particle
        {
            Pos = pos,
            Prev = pos,
            Vel = v,
            Life = (int)(4f / (R() * 0.9f + 0.1f)),
            Half = 0.1f * (R() * 0.5f + 0.5f),
            Uv = new Vector2(R() * 3f / 4, R() * 3f / 4)
        };
    }

    public void Destroy(string key, in Geo.Box box)
    {
        var g = GroupFor(key);
        // Only the X extent is used, so the box is treated as a cube. The 4×4×4 = 64 particles are
        // each aimed outward from the centre; cell 0 sits at 0.125, with direction −0.375.
        float s = box.Size.X;
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++)
                for (int z = 0; z < 4; z++)
                {
                    float px = (x + 0.5f) / 4, py = (y + 0.5f) / 4, pz = (z + 0.5f) / 4;
                    Add(g, Make(box.Min + new Vector3(px, py, pz) * s,
                                new Vector3(px - 0.5f, py - 0.5f, pz - 0.5f)));
                }
    }

    /// <summary>punch-the-block debris, thrown off the face that was hit.</summary>
    public void Crack(string key, Vector3 point, Vector3 normal, int count)
    {
        var g = GroupFor(key);
        Vector3 n = Vector3.Normalize(normal);
        // The helper axis must not be nearly parallel to the normal, or the cross product below
        // would shrink toward zero.
        Vector3 tangent = MathF.Abs(n.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY;
        Vector3 u = Vector3.Normalize(Vector3.Cross(n, tangent));
        Vector3 v = Vector3.Cross(n, u);
        for (int i = 0; i < count; i++)
        {
            var pos = point + (u * (R() - 0.5f) + v * (R() - 0.5f)) * 0.6f * Size + n * 0.1f * Size;
            var p = Make(pos, Vector3.Zero);
            // Removes Make's 0.1 lift, scales the rest to a fifth and adds the lift back, so crack
            // debris pops mostly upward with little spread.
            p.Vel = new Vector3(p.Vel.X * 0.2f, (p.Vel.Y - 0.1f) * 0.2f + 0.1f,
                                p.Vel.Z * 0.2f);
            p.Half *= 0.6f;
            Add(g, p);
        }
    }

    private static void Add(Group g, Particle p)
    {
        if (g.List.Count < MaxPerGroup) g.List.Add(p);
    }

    private Group GroupFor(string key)
    {
        // A destroyed GameObject compares equal to null in Unity. A group whose object was
        // destroyed elsewhere is therefore rebuilt with a fresh mesh, and its old particles are
        // lost.
        if (!groups.TryGetValue(key, out var g) || g.Go == null)
        {
            if (g != null && g.Mesh != null) UnityEngine.Object.Destroy(g.Mesh);
            g = new Group { Go = new GameObject("Bonecraft particles " + key) };
            g.Mesh = new Mesh { name = "Bonecraft particles" };
            g.Mesh.MarkDynamic();
            g.Go.AddComponent<MeshFilter>().sharedMesh = g.Mesh;
            g.Go.AddComponent<MeshRenderer>().sharedMaterial = look.Particle(key);
            g.Go.GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            groups[key] = g;
        }
        return g;
    }

    public void Update(float dt)
    {
        // simulate in fixed ticks, carrying the remainder over to the next frame
        pending = System.Math.Min(pending + dt, 0.25f);
        // The 0.25 s cap allows at most five ticks per frame, so after a long stall the debris
        // slows down instead of catching up.
        while (pending >= Tick)
        {
            pending -= Tick;
            foreach (var group in groups.Values)
            {
                var all = group.List;
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    var p = all[i];
                    // Age is compared before it is incremented, so Life = 7 gives seven moving
                    // ticks and removal on the eighth.
                    if (p.Age++ >= p.Life) { all.RemoveAt(i); continue; }
                    p.Prev = p.Pos;
                    // Gravity is 0.04 blocks per tick squared. Drag then removes 2% per tick, and
                    // on the ground friction removes a further 30% horizontally.
                    p.Vel.Y -= 0.04f;
                    Move(ref p);
                    p.Vel *= 0.98f;
                    if (p.Ground) { p.Vel.X *= 0.7f; p.Vel.Z *= 0.7f; }
                    // Particle is a struct, so changes are lost unless written back.
                    all[i] = p;
                }
            }
        }
    }

    /// moves in world metres, because it collides with the world here.
    private static void Move(ref Particle p)
    {
        var d = p.Vel * Size; // this step, in world metres
        float step = d.Length();
        if (step < 1e-6f) { return; }
        var dir = d / step;
        bool struck = Physics.Raycast(U.V3(p.Pos), U.V3(dir), out var hit, step + 0.01f,
                            ~0, QueryTriggerInteraction.Ignore);
        // A body nearest (a hand, a prop) is looked past, to the nearest static surface behind it.
        if (struck && hit.collider.attachedRigidbody != null)
        {
            struck = false;
            // Keeps the nearest hit that has no rigidbody; the !struck test lets the first such
            // hit replace the rigidbody hit still held in hit.
            foreach (var h in Physics.RaycastAll(U.V3(p.Pos), U.V3(dir), step + 0.01f, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider.attachedRigidbody == null && (!struck || h.distance < hit.distance)) { hit = h; struck = true; }
        }
        if (struck)
        {
            var n = U.N3(hit.normal);
            // The particle rests 1 cm off the surface, and only its velocity into the surface is
            // removed, so it slides along it. A normal within 60 degrees of straight up counts as
            // ground.
            p.Pos = U.N3(hit.point) + n * 0.01f;
            float into = Vector3.Dot(p.Vel, n);
            if (into < 0) p.Vel -= n * into;
            p.Ground = n.Y > 0.5f;
        }
        else
        {
            p.Pos += d;
            p.Ground = false;
        }
    }

    public void Render()
    {
        var cam = Player.Head;
        if (cam == null) return;
        var right = U.N3(cam.right);
        var up = U.N3(cam.up);
        var normal = -U.N3(cam.forward);
        // Update leaves pending below one tick, so f lies in [0, 1) and blends from the previous
        // tick position to the current one.
        float f = pending / Tick;
        foreach (var g in groups.Values)
        {
            if (g.Go == null) continue;
            int n = g.List.Count;
            // Clearing before the empty check stops a group whose particles have all expired from
            // drawing its old quads.
            g.Mesh.Clear();
            if (n == 0) continue;
            // emit in world space; the group object sits at the local origin
            var verts = new Il2CppStructArray<UnityEngine.Vector3>(n * 4);
            var uvs = new Il2CppStructArray<UnityEngine.Vector2>(n * 4);
            var normals = new Il2CppStructArray<UnityEngine.Vector3>(n * 4);
            var tris = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                var p = g.List[i];
                var pos = Vector3.Lerp(p.Prev, p.Pos, f);
                float h = p.Half * Size;
                // Offsetting along the camera's right and up axes makes each quad face the viewer,
                // 2h metres on a side.
                var ru = right * h;
                var ub = up * h;
                int v0 = i * 4;
                verts[v0] = U.V3(pos - ru - ub);
                verts[v0 + 1] = U.V3(pos - ru + ub);
                verts[v0 + 2] = U.V3(pos + ru + ub);
                verts[v0 + 3] = U.V3(pos + ru - ub);
                // a random quarter of the block's texture
                float u0 = p.Uv.X, v = p.Uv.Y;
                float size = 1f / 4;
                uvs[v0] = U.V2(new Vector2(u0, v));
                uvs[v0 + 1] = U.V2(new Vector2(u0, v + size));
                uvs[v0 + 2] = U.V2(new Vector2(u0 + size, v + size));
                uvs[v0 + 3] = U.V2(new Vector2(u0 + size, v));
                for (int k = 0; k < 4; k++) normals[v0 + k] = U.V3(normal);
                int ti = i * 6;
                tris[ti] = v0; tris[ti + 1] = v0 + 1; tris[ti + 2] = v0 + 2;
                tris[ti + 3] = v0; tris[ti + 4] = v0 + 2; tris[ti + 5] = v0 + 3;
            }
            g.Mesh.vertices = verts;
            g.Mesh.uv = uvs;
            g.Mesh.normals = normals;
            g.Mesh.triangles = new Il2CppStructArray<int>(tris);
            // Bounds are recomputed because the vertices move every frame, and stale bounds could
            // cull debris that is in view.
            g.Mesh.RecalculateBounds();
        }
    }
}
