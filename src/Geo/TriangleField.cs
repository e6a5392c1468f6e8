using N = System.Numerics.Vector3;

namespace Bonecraft.Geo;

// Meshes of arbitrary shape, bucketed per axis so that a ray along an axis can tell inside from outside by which
// face of the nearest triangle it meets.
internal sealed class TriangleField
{
    /// <summary>
    /// Grid cell size, in metres, on the plane across each axis.
    /// </summary>
    private const float Bucket = 0.25f;
    private const int MaxBuckets = 256;

    private readonly List<(N A, N B, N C, N Normal)> tris = new();

    // For each axis, triangles per grid cell of the plane across it; a triangle too broad to bucket is tested by
    // every ray.
    private readonly Dictionary<(int, int), List<int>>[] columns =
        { new(), new(), new() };
    private readonly List<int>[] large = { new(), new(), new() };

    public int Count => tris.Count;

    private static float Get(N v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
    private static (int, int) Perp(int axis) => axis == 0 ? (1, 2) : axis == 1 ? (0, 2) : (0, 1);
    private static int Floor(float x) => (int)MathF.Floor(x / Bucket);

    public void Add(N a, N b, N c)
    {
        // The cross product is kept unnormalized, and its length is twice the area; triangles with
        // next to no area are skipped.
        var normal = N.Cross(b - a, c - a);
        if (normal.LengthSquared() < 1e-12f) return;
        int index = tris.Count;
        tris.Add((a, b, c, normal));
        var lo = N.Min(a, N.Min(b, c));
        var hi = N.Max(a, N.Max(b, c));
        for (int axis = 0; axis < 3; axis++)
        {
            var (i, j) = Perp(axis);
            int i0 = Floor(Get(lo, i)), i1 = Floor(Get(hi, i));
            int j0 = Floor(Get(lo, j)), j1 = Floor(Get(hi, j));
            // The product is taken in long so it cannot overflow. A 5 m triangle spans 20 × 20 =
            // 400 cells, so it goes to the large list.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > MaxBuckets) { large[axis].Add(index); continue; }
            for (int gi = i0; gi <= i1; gi++)
                for (int gj = j0; gj <= j1; gj++)
                {
                    var key = (gi, gj);
                    if (!columns[axis].TryGetValue(key, out var list)) columns[axis][key] = list = new List<int>();
                    list.Add(index);
                }
        }
    }

    // Ray from `o` along direction `d` (axis d/2, positive where d is even); returns the distance to the nearest
    // triangle within `maxDist`, and whether the face struck looks back at the origin.
    public bool Cast(N o, int d, float maxDist, out float dist, out bool front)
        => Cast(o, d, maxDist, out dist, out front, out _);

    // Same, and the unit normal of the triangle struck.
    public bool Cast(N o, int d, float maxDist, out float dist, out bool front, out N normal)
    {
        int axis = d / 2;
        // d 0..5 is +X, -X, +Y, -Y, +Z, -Z.
        var dir = axis == 0 ? new N(d % 2 == 0 ? 1 : -1, 0, 0)
            : axis == 1 ? new N(0, d % 2 == 0 ? 1 : -1, 0) : new N(0, 0, d % 2 == 0 ? 1 : -1);
        var (i, j) = Perp(axis);
        float frontDist = float.MaxValue, backDist = float.MaxValue;
        N frontN = N.Zero, backN = N.Zero;
        void Test(int idx)
        {
            var (a, b, c, n) = tris[idx];
            // Hits at the origin itself (t ≤ 1e-5) are ignored, so a sample lying on a face does
            // not count it.
            if (!Ray(o, dir, a, b, c, out float t) || t <= 1e-5f || t >= maxDist) return;
            // A normal that opposes the ray marks a front face, so the winding of the triangle
            // decides inside and outside.
            if (N.Dot(n, dir) < 0f) { if (t < frontDist) { frontDist = t; frontN = n; } }
            else if (t < backDist) { backDist = t; backN = n; }
        }
        // A ray along the axis never leaves its own cell on the plane across that axis, so only
        // that one cell is tested.
        if (columns[axis].TryGetValue((Floor(Get(o, i)), Floor(Get(o, j))), out var cell))
            foreach (var idx in cell) Test(idx);
        foreach (var idx in large[axis]) Test(idx);
        dist = MathF.Min(frontDist, backDist);
        // Within 1 mm, a tie goes to the front face.
        front = frontDist <= backDist + 0.001f;
        if (dist == float.MaxValue) { normal = N.Zero; return false; }
        normal = N.Normalize(front ? frontN : backN);
        return true;
    }

    // Evidence from the casts: positive when the sample is outside what the triangles describe (an opening in
    // front of free ground, the air above an uneven surface), negative when it is inside something or past a
    // real wall, zero where no triangle is within `range` in any direction, i.e. unknown.
    public int Classify(N q, float range)
    {
        float score = 0f;
        bool seen = false;
        for (int d = 0; d < 6; d++)
        {
            if (!Cast(q, d, range, out float dist, out bool front)) continue;
            seen = true;
            // Near hits weigh more: a hit at 0.1 m adds about 6.7, a hit at 1 m about 0.95; the
            // 0.05 keeps a hit at zero finite.
            score += (front ? 1f : -1f) / (dist + 0.05f);
        }
        if (!seen) return 0;
        return score > 0 ? 1 : -1;
    }

    // Moeller-Trumbore, two-sided; `t` is the distance along `dir`.
    private static bool Ray(N o, N dir, N a, N b, N c, out float t)
    {
        t = 0f;
        var e1 = b - a;
        var e2 = c - a;
        var p = N.Cross(dir, e2);
        float det = N.Dot(e1, p);
        // A ray parallel to the triangle's plane never hits it.
        if (MathF.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        var s = o - a;
        float u = N.Dot(s, p) * inv;
        if (u < 0f || u > 1f) return false;
        var q = N.Cross(s, e1);
        float v = N.Dot(dir, q) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = N.Dot(e2, q) * inv;
        return true;
    }
}
