// Stand-in for Unity's physics as the IL2CPP game exposes it: colliders (box, mesh, terrain), rigidbodies, the
// queries (Raycast, RaycastAll, SphereCastAll, OverlapBox) over the enabled colliders of live, active objects, and
// Physics.Simulate, which drops bodies, sweeps them against static colliders and sends OnCollisionEnter.
// Plain geometry, no physics engine: exact ray tests, a marched sphere, separating-axis overlaps.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public class PhysicMaterial : Object { }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }

    /// <summary>The Rigidbody on this object or its nearest parent that has one.</summary>
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    /// <summary>The world-space box around the collider.</summary>
    public virtual Bounds bounds => new(transform.position, Vector3.zero);

    public Vector3 ClosestPoint(Vector3 position)
    {
        Distance(position, out var closest);
        return closest;
    }

    // The shape, in world space. A collider without one (a terrain here) answers to nothing.

    /// <summary>The nearest entry of a ray (unit direction) within max.</summary>
    internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
    {
        t = 0;
        normal = default;
        return false;
    }

    /// <summary>Distance from a point to the shape (a box is solid, a mesh is its triangles).</summary>
    internal virtual float Distance(Vector3 p, out Vector3 closest)
    {
        closest = p;
        return float.PositiveInfinity;
    }

    /// <summary>Whether the shape meets a convex box given by its corners and axes.</summary>
    internal virtual bool Overlaps(Vector3[] corners, Vector3[] axes) => false;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    // The box in world space: its centre, unit axes and half sizes along them.
    private (Vector3 c, Vector3[] ax, Vector3 h) Box()
    {
        var m = transform.localToWorldMatrix;
        var ax = new Vector3[3];
        var h = new Vector3();
        for (int i = 0; i < 3; i++)
        {
            var unit = new Vector3();
            unit[i] = 1;
            var col = m.MultiplyVector(unit);
            ax[i] = col.normalized;
            h[i] = MathF.Abs(size[i]) * 0.5f * col.magnitude;
        }
        return (m.MultiplyPoint3x4(center), ax, h);
    }

    private Vector3[] Corners()
    {
        var (c, ax, h) = Box();
        return Physics.Corners(c, ax, h);
    }

    public override Bounds bounds => Renderer.World(new Bounds(center, size), transform.localToWorldMatrix);

    internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
    {
        var (c, ax, h) = Box();
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        normal = default;
        t = 0;
        for (int i = 0; i < 3; i++)
        {
            float p = Vector3.Dot(o - c, ax[i]), v = Vector3.Dot(d, ax[i]);
            if (MathF.Abs(v) < 1e-9f)
            {
                if (MathF.Abs(p) > h[i]) return false;
                continue;
            }
            float t1 = (-h[i] - p) / v, t2 = (h[i] - p) / v, side = -1;
            if (t1 > t2) (t1, t2, side) = (t2, t1, 1);
            if (t1 > near) { near = t1; normal = ax[i] * side; }
            far = MathF.Min(far, t2);
        }
        // A ray that starts inside the box doesn't hit it, as in Unity.
        if (near > far || near < 0 || near > max) return false;
        t = near;
        return true;
    }

    internal override float Distance(Vector3 p, out Vector3 closest)
    {
        var (c, ax, h) = Box();
        closest = c;
        for (int i = 0; i < 3; i++) closest += ax[i] * Math.Clamp(Vector3.Dot(p - c, ax[i]), -h[i], h[i]);
        return (p - closest).magnitude;
    }

    internal override bool Overlaps(Vector3[] corners, Vector3[] axes) =>
        Physics.Convex(Corners(), Box().ax, corners, axes);
}

public class MeshCollider : Collider
{
    private Mesh mesh;
    private List<(Vector3 A, Vector3 B, Vector3 C)> local = new(), world;
    private Matrix4x4 worldAt;

    /// <summary>Its triangles are taken when the mesh is assigned, as Unity cooks them then.</summary>
    public Mesh sharedMesh
    {
        get => mesh;
        set
        {
            mesh = value;
            local = value is null ? new() : value.LocalTriangles();
            world = null;
        }
    }

    public bool convex { get; set; }

    // The triangles in world space, kept while the transform stays put.
    private List<(Vector3 A, Vector3 B, Vector3 C)> Triangles()
    {
        var m = transform.localToWorldMatrix;
        if (world != null && m.Num() == worldAt.Num()) return world;
        worldAt = m;
        world = local.Select(t => (m.MultiplyPoint3x4(t.A), m.MultiplyPoint3x4(t.B), m.MultiplyPoint3x4(t.C))).ToList();
        return world;
    }

    public override Bounds bounds
    {
        get
        {
            var tris = Triangles();
            if (tris.Count == 0) return base.bounds;
            var b = new Bounds(tris[0].A, Vector3.zero);
            foreach (var (a, bb, c) in tris) { b.Encapsulate(a); b.Encapsulate(bb); b.Encapsulate(c); }
            return b;
        }
    }

    /// <summary>Front faces only (Unity's queriesHitBackfaces is off).</summary>
    internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
    {
        t = float.PositiveInfinity;
        normal = default;
        foreach (var (a, b, c) in Triangles())
            if (Physics.RayTriangle(o, d, a, b, c, out var s) && s <= max && s < t)
            {
                t = s;
                normal = Vector3.Cross(b - a, c - a).normalized;
            }
        return t <= max;
    }

    internal override float Distance(Vector3 p, out Vector3 closest)
    {
        float best = float.PositiveInfinity;
        closest = p;
        foreach (var (a, b, c) in Triangles())
        {
            var q = Physics.ClosestOnTriangle(p, a, b, c);
            var dist = (p - q).magnitude;
            if (dist < best) { best = dist; closest = q; }
        }
        return best;
    }

    internal override bool Overlaps(Vector3[] corners, Vector3[] axes)
    {
        foreach (var (a, b, c) in Triangles())
            if (Physics.Convex(new[] { a, b, c }, new[] { b - a, c - b, a - c }, corners, axes)) return true;
        return false;
    }
}

public class TerrainCollider : Collider { }

public class Rigidbody : Component
{
    public float mass { get; set; } = 1;
    public Vector3 velocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;

    public Vector3 position { get => transform.position; set => transform.position = value; }

    /// <summary>The centre of its colliders' bounds, else its position.</summary>
    public Vector3 worldCenterOfMass => Shape() is { } b ? b.center : position;

    /// <summary>The bounds of the enabled, solid colliders that move with this body; null without any.</summary>
    internal Bounds? Shape()
    {
        Bounds? all = null;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger || !ReferenceEquals(c.attachedRigidbody, this)) continue;
            var b = c.bounds;
            if (all is { } a) { a.Encapsulate(b); b = a; }
            all = b;
        }
        return all;
    }
}

public struct RaycastHit
{
    public Vector3 m_Point, m_Normal;
    public float m_Distance;
    /// <summary>The collider's Pointer (IL2CPP keeps an id here, not a reference).</summary>
    public IntPtr m_Collider;

    public Vector3 point => m_Point;
    public Vector3 normal => m_Normal;
    public float distance => m_Distance;
    public Collider collider => Physics.Hit.TryGetValue(m_Collider, out var c) ? c : null;
}

public struct ContactPoint
{
    public Vector3 m_Point, m_Normal;

    public Vector3 point => m_Point;
    public Vector3 normal => m_Normal;
}

public class Collision
{
    private readonly ContactPoint contact;

    internal Collision(Collider other, ContactPoint contact, Vector3 velocity)
    {
        collider = other;
        this.contact = contact;
        relativeVelocity = velocity;
    }

    public Collider collider { get; }
    public int contactCount => 1;
    public Vector3 relativeVelocity { get; }

    public ContactPoint GetContact(int index) => index == 0 ? contact : throw new IndexOutOfRangeException();
}

public static class Physics
{
    private const float Gravity = -9.81f;

    /// <summary>Colliders that a hit has named, by Pointer.</summary>
    internal static readonly Dictionary<IntPtr, Collider> Hit = new();
    /// <summary>Body and static collider pairs in contact since the contact began.</summary>
    private static readonly HashSet<(Rigidbody, Collider)> touching = new();

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var any = false;
        foreach (var h in Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            if (!any || h.m_Distance < hitInfo.m_Distance) { hitInfo = h; any = true; }
        return any;
    }

    /// <summary>One hit per collider, unsorted.</summary>
    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    /// <summary>A sphere swept along the ray; a collider the start sphere already overlaps is reported at
    /// distance 0, with point zero and normal -direction, as Unity does.</summary>
    public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = new List<RaycastHit>();
        var d = direction.normalized;
        if (d.sqrMagnitude == 0) return hits.ToArray();
        foreach (var c in Colliders(layerMask, queryTriggerInteraction))
        {
            if (!Sweep(c, origin, d, radius, maxDistance, out var t, out var p)) continue;
            var n = (origin + d * t - p).normalized;
            hits.Add(t > 0 ? Record(c, p, n.sqrMagnitude > 0 ? n : -d, t) : Record(c, Vector3.zero, -d, 0));
        }
        return hits.ToArray();
    }

    /// <summary>The colliders meeting a box (exact for any orientation).</summary>
    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
        var corners = Corners(center, axes, halfExtents);
        return Colliders(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(corners, axes)).ToArray();
    }

    /// <summary>One physics step: every live, active, non-kinematic body falls and moves, swept against static
    /// colliders; a contact that begins sends OnCollisionEnter to the body's object, and the body stops there.</summary>
    public static void Simulate(float step)
    {
        var contacts = new List<(Rigidbody, Collision)>();
        foreach (var body in Object.FindObjectsOfType<Rigidbody>())
        {
            if (body.isKinematic) continue;
            if (body.useGravity) body.velocity += new Vector3(0, Gravity * step, 0);
            var move = body.velocity * step;
            var length = move.magnitude;
            if (length == 0) continue;
            var dir = move / length;

            Collider hit = null;
            float at = float.PositiveInfinity;
            var point = Vector3.zero;
            if (body.Shape() is { } shape)
            {
                var centre = shape.center;
                var e = shape.extents;
                var radius = MathF.Max(0.02f, MathF.Min(e.x, MathF.Min(e.y, e.z)));
                foreach (var c in Colliders(~0, QueryTriggerInteraction.Ignore))
                {
                    if (c.attachedRigidbody is not null || !Sweep(c, centre, dir, radius, length, out var t, out var p)) continue;
                    // Already touching at the start counts only when moving into it, so a body can leave.
                    if (t == 0 && Vector3.Dot(dir, p - centre) < 0) continue;
                    if (t < at) { hit = c; at = t; point = p; }
                }
                if (hit is not null)
                {
                    var n = (centre + dir * at - point).normalized;
                    if (touching.Add((body, hit)))
                    {
                        var contact = new ContactPoint { m_Point = point, m_Normal = n.sqrMagnitude > 0 ? n : -dir };
                        contacts.Add((body, new Collision(hit, contact, body.velocity)));
                    }
                    body.velocity = Vector3.zero;
                    move = dir * at;
                }
            }
            touching.RemoveWhere(p => ReferenceEquals(p.Item1, body) && !ReferenceEquals(p.Item2, hit));
            body.position += move;
        }
        foreach (var (body, collision) in contacts) Send(body, collision);
    }

    // Every component on the body's object with an OnCollisionEnter(Collision), public or not.
    private static void Send(Rigidbody body, Collision collision)
    {
        foreach (var c in body.gameObject.Components.ToArray())
        {
            var m = c.GetType().GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(Collision) }, null);
            // Unity logs an exception thrown by a message and goes on.
            try { m?.Invoke(c, new object[] { collision }); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    // ---- geometry

    private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction rule)
    {
        foreach (var go in GameObject.Live)
            if (go.activeInHierarchy && (mask & (1 << go.layer)) != 0)
                foreach (var c in go.Components)
                    if (c is Collider col && col.enabled && !(col.isTrigger && rule == QueryTriggerInteraction.Ignore))
                        yield return col;
    }

    private static List<RaycastHit> Rays(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction rule)
    {
        var hits = new List<RaycastHit>();
        var d = direction.normalized;
        if (d.sqrMagnitude == 0) return hits;
        foreach (var c in Colliders(mask, rule))
            if (c.Ray(origin, d, max, out var t, out var n)) hits.Add(Record(c, origin + d * t, n, t));
        return hits;
    }

    private static RaycastHit Record(Collider c, Vector3 point, Vector3 normal, float distance)
    {
        Hit[c.Pointer] = c;
        return new RaycastHit { m_Point = point, m_Normal = normal, m_Distance = distance, m_Collider = c.Pointer };
    }

    /// <summary>The first contact of a sphere moving from o along d (unit) within max: t 0 when it starts
    /// touching, else marched (by the free distance, at least a small step) and bisected to the contact.</summary>
    private static bool Sweep(Collider c, Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 point)
    {
        t = 0;
        var dist = c.Distance(o, out point);
        if (dist <= r) return true;
        var minStep = MathF.Max(r * 0.05f, 1e-3f);
        while (t < max)
        {
            var next = MathF.Min(max, t + MathF.Max(dist - r, minStep));
            dist = c.Distance(o + d * next, out point);
            if (dist <= r)
            {
                float lo = t, hi = next;
                for (int i = 0; i < 24; i++)
                {
                    var mid = (lo + hi) * 0.5f;
                    if (c.Distance(o + d * mid, out _) <= r) hi = mid; else lo = mid;
                }
                // The last free place, with the point it touches.
                c.Distance(o + d * hi, out point);
                t = lo > 0 ? lo : hi;
                return true;
            }
            t = next;
        }
        return false;
    }

    internal static Vector3[] Corners(Vector3 c, Vector3[] ax, Vector3 h)
    {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = c + ax[0] * ((i & 1) == 0 ? -h.x : h.x) + ax[1] * ((i & 2) == 0 ? -h.y : h.y)
                           + ax[2] * ((i & 4) == 0 ? -h.z : h.z);
        return corners;
    }

    /// <summary>Separating axes for two convex shapes, each given by its points and edge directions (a box's
    /// three axes, a triangle's three edges): the edges, each shape's face normal and every edge pair's cross.</summary>
    internal static bool Convex(Vector3[] pa, Vector3[] ea, Vector3[] pb, Vector3[] eb)
    {
        var axes = new List<Vector3>(ea) { Vector3.Cross(ea[0], ea[1]), Vector3.Cross(eb[0], eb[1]) };
        axes.AddRange(eb);
        foreach (var a in ea)
            foreach (var b in eb) axes.Add(Vector3.Cross(a, b));
        foreach (var axis in axes)
        {
            var (amin, amax) = Project(pa, axis);
            var (bmin, bmax) = Project(pb, axis);
            if (amax < bmin || bmax < amin) return false;
        }
        return true;
    }

    private static (float, float) Project(Vector3[] points, Vector3 axis)
    {
        float min = float.PositiveInfinity, max = float.NegativeInfinity;
        foreach (var p in points)
        {
            var s = Vector3.Dot(p, axis);
            min = MathF.Min(min, s);
            max = MathF.Max(max, s);
        }
        return (min, max);
    }

    /// <summary>Möller-Trumbore, front faces only: the face whose Cross(b - a, c - a) points back at the ray.</summary>
    internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0;
        Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
        var det = Vector3.Dot(e1, p);
        if (det <= 0) return false;
        var s = o - a;
        var u = Vector3.Dot(s, p) / det;
        if (u < 0 || u > 1) return false;
        var q = Vector3.Cross(s, e1);
        var v = Vector3.Dot(d, q) / det;
        if (v < 0 || u + v > 1) return false;
        t = Vector3.Dot(e2, q) / det;
        return t >= 0;
    }

    /// <summary>The point of a triangle nearest to p (Ericson, Real-Time Collision Detection 5.1.5).</summary>
    internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        var sum = va + vb + vc;
        return sum == 0 ? a : a + ab * (vb / sum) + ac * (vc / sum);
    }
}
