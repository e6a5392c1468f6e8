using N = System.Numerics.Vector3;

namespace Bonecraft.Geo;

// Cutting boxes out of boxes, grids and triangles, and clipping polygons to a box.
internal static class Clip
{
    // Triangles and polygons with less area than this (m²) count as slivers.
    private const float Sliver = 1e-10f;
    // How near a plane a point counts as lying on it.
    private const float OnPlane = 1e-4f;

    private static float Get(N v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    private static N Set(N v, int axis, float x)
    {
        if (axis == 0) v.X = x; else if (axis == 1) v.Y = x; else v.Z = x;
        return v;
    }

    // Plane p (0..5) is axis p/2, the Min side where p is even. The distance is positive on the box's side.
    private static float Inside(N v, in Box box, int p)
    {
        int axis = p / 2;
        return p % 2 == 0 ? Get(v, axis) - Get(box.Min, axis) : Get(box.Max, axis) - Get(v, axis);
    }

    private static float Plane(in Box box, int p) => Get(p % 2 == 0 ? box.Min : box.Max, p / 2);

    /// <summary>Whether the hole takes a non-zero volume out of the box; touching faces take nothing.</summary>
    public static bool Cuts(Box box, Box hole)
    {
        var lo = N.Max(box.Min, hole.Min);
        var hi = N.Min(box.Max, hole.Max);
        return hi.X > lo.X && hi.Y > lo.Y && hi.Z > lo.Z;
    }

    /// <summary>
    /// What is left of the box once the hole is out: up to six disjoint slabs, first below and above the
    /// overlap in X, then in Y within its X range, then in Z within its X and Y range.
    /// </summary>
    public static List<Box> SubtractBox(Box box, Box hole)
    {
        var left = new List<Box>(6);
        if (!Cuts(box, hole)) { left.Add(box); return left; }
        var lo = N.Max(box.Min, hole.Min);
        var hi = N.Min(box.Max, hole.Max);
        // The part still to split: it narrows to the overlap one axis at a time.
        var min = box.Min;
        var max = box.Max;
        for (int axis = 0; axis < 3; axis++)
        {
            float l = Get(lo, axis), h = Get(hi, axis);
            if (l > Get(min, axis)) left.Add(new Box(min, Set(max, axis, l)));
            if (h < Get(max, axis)) left.Add(new Box(Set(min, axis, h), max));
            min = Set(min, axis, l);
            max = Set(max, axis, h);
        }
        return left;
    }

    /// <summary>
    /// The true cells of the grid as rectangles (i1, j1 exclusive) that cover each exactly once: a run along
    /// i, grown along j while the whole run is true and still free.
    /// </summary>
    public static List<(int i0, int j0, int i1, int j1)> Rectangles(bool[,] mask)
    {
        var rects = new List<(int, int, int, int)>();
        if (mask == null) return rects;
        int ni = mask.GetLength(0), nj = mask.GetLength(1);
        var used = new bool[ni, nj];
        for (int j0 = 0; j0 < nj; j0++)
            for (int i0 = 0; i0 < ni; i0++)
            {
                if (!mask[i0, j0] || used[i0, j0]) continue;
                int i1 = i0 + 1;
                while (i1 < ni && mask[i1, j0] && !used[i1, j0]) i1++;
                int j1 = j0 + 1;
                while (j1 < nj && RowFree(mask, used, i0, i1, j1)) j1++;
                for (int j = j0; j < j1; j++)
                    for (int i = i0; i < i1; i++) used[i, j] = true;
                rects.Add((i0, j0, i1, j1));
            }
        return rects;
    }

    private static bool RowFree(bool[,] mask, bool[,] used, int i0, int i1, int j)
    {
        for (int i = i0; i < i1; i++)
            if (!mask[i, j] || used[i, j]) return false;
        return true;
    }

    /// <summary>
    /// One triangle with the hole cut out. False when the triangle does not reach into the hole (touching
    /// its surface does not count, but a face lying on one of its sides and facing out of it, whose solid
    /// side is the hole, does). Else true, with the rest appended to scratch as triangles of the same
    /// winding (nothing if the hole swallows it), and the cut-away part added to removed.
    /// </summary>
    public static bool Subtract(in Vtx a, in Vtx b, in Vtx c, in Box hole, List<Vtx> scratch, Surfaces removed)
    {
        var bounds = new Box(N.Min(a.W, N.Min(b.W, c.W)), N.Max(a.W, N.Max(b.W, c.W)));
        if (!bounds.Overlaps(in hole, OnPlane)) return false;
        var normal = N.Cross(b.W - a.W, c.W - a.W);

        // The outside of the box is six half-spaces: each plane peels off the part beyond it, and the
        // part within goes on to the next plane. What survives all six is the triangle clipped to the box.
        int start = scratch.Count;
        var poly = new List<Vtx>(9) { a, b, c };
        var inner = new List<Vtx>(9);
        var outer = new List<Vtx>(9);
        for (int p = 0; p < 6 && poly.Count >= 3; p++)
        {
            Split(poly, in hole, p, normal, inner, outer);
            Fan(outer, scratch);
            (poly, inner) = (inner, poly);
        }

        var (area, centroid) = AreaCentroid(poly);
        if (area <= Sliver)
        {
            // Nothing of substance lies inside: the triangle stays as it is.
            scratch.RemoveRange(start, scratch.Count - start);
            return false;
        }
        removed?.Add(normal, centroid, area);
        return true;
    }

    // Splits a convex polygon by plane p into the part on the box's side and the part beyond. Vertices on
    // the plane go to both, and an edge that crosses it gets a new vertex, set exactly on the plane. A
    // polygon lying on the plane is within when its face looks out of the box, else beyond.
    private static void Split(List<Vtx> poly, in Box box, int p, N normal, List<Vtx> inner, List<Vtx> outer)
    {
        inner.Clear();
        outer.Clear();
        int axis = p / 2;
        float plane = Plane(in box, p);
        var on = true;
        foreach (var v in poly) on &= MathF.Abs(Inside(v.W, in box, p)) <= OnPlane;
        if (on)
        {
            (Get(normal, axis) * (p % 2 == 0 ? -1f : 1f) > 0f ? inner : outer).AddRange(poly);
            return;
        }
        for (int k = 0; k < poly.Count; k++)
        {
            var cur = poly[k];
            var next = poly[(k + 1) % poly.Count];
            float dc = Inside(cur.W, in box, p), dn = Inside(next.W, in box, p);
            if (dc >= 0f) inner.Add(cur);
            if (dc <= 0f) outer.Add(cur);
            if ((dc < 0f && dn > 0f) || (dc > 0f && dn < 0f))
            {
                var v = Vtx.Lerp(in cur, in next, dc / (dc - dn));
                v.W = Set(v.W, axis, plane);
                inner.Add(v);
                outer.Add(v);
            }
        }
    }

    // Fan-triangulates a convex polygon into the list, skipping slivers.
    private static void Fan(List<Vtx> poly, List<Vtx> into)
    {
        for (int k = 1; k + 1 < poly.Count; k++)
        {
            if (TriArea(poly[0].W, poly[k].W, poly[k + 1].W) <= Sliver) continue;
            into.Add(poly[0]);
            into.Add(poly[k]);
            into.Add(poly[k + 1]);
        }
    }

    private static float TriArea(N a, N b, N c) => 0.5f * N.Cross(b - a, c - a).Length();

    // Area and area-weighted centroid of a convex polygon, from its fan.
    private static (float area, N centroid) AreaCentroid(List<Vtx> poly)
    {
        float area = 0f;
        var sum = N.Zero;
        for (int k = 1; k + 1 < poly.Count; k++)
        {
            float t = TriArea(poly[0].W, poly[k].W, poly[k + 1].W);
            area += t;
            sum += t * (poly[0].W + poly[k].W + poly[k + 1].W) / 3f;
        }
        return (area, area > 0f ? sum / area : N.Zero);
    }

    /// <summary>A convex polygon clipped to the box (Sutherland–Hodgman against its six planes).</summary>
    public static List<N> ClipToBox(List<N> polygon, in Box box)
    {
        var poly = new List<N>(polygon);
        var next = new List<N>(poly.Count + 6);
        for (int p = 0; p < 6 && poly.Count > 0; p++)
        {
            next.Clear();
            int axis = p / 2;
            float plane = Plane(in box, p);
            for (int k = 0; k < poly.Count; k++)
            {
                var cur = poly[k];
                var to = poly[(k + 1) % poly.Count];
                float dc = Inside(cur, in box, p), dn = Inside(to, in box, p);
                // Within OnPlane counts as on the plane, so a polygon lying on a face of the box stays whole.
                if (MathF.Abs(dc) <= OnPlane) dc = 0f;
                if (MathF.Abs(dn) <= OnPlane) dn = 0f;
                if (dc >= 0f) next.Add(cur);
                if ((dc < 0f && dn > 0f) || (dc > 0f && dn < 0f))
                    next.Add(Set(N.Lerp(cur, to, dc / (dc - dn)), axis, plane));
            }
            (poly, next) = (next, poly);
        }
        return poly;
    }
}
