/*
 * Immutable axis-aligned box from min and max corners: center, size, volume, overlap test,
 * bounding box and corners.
 */
using N = System.Numerics.Vector3;

namespace Bonecraft.Geo;

// One axis-aligned box.
internal readonly struct Box
{
    public readonly N Min, Max;
    public Box(N min, N max) { Min = min; Max = max; }
    public N Center => (Min + Max) * 0.5f;
    public N Size => Max - Min;
    public float Volume => Size.X * Size.Y * Size.Z;
    /// <summary>
    /// Strict comparisons: touching boxes overlap only when eps is positive, which widens every
    /// side.
    /// </summary>
    public bool Overlaps(in Box o, float eps = 0f)
        => Min.X < o.Max.X + eps && Max.X > o.Min.X - eps && Min.Y < o.Max.Y + eps && Max.Y > o.Min.Y - eps
           && Min.Z < o.Max.Z + eps && Max.Z > o.Min.Z - eps;
    public static Box Around(IEnumerable<N> points)
    {
        // With no points the box stays inverted: Min at MaxValue, Max at MinValue.
        var lo = new N(float.MaxValue);
        var hi = new N(float.MinValue);
        foreach (var p in points) { lo = N.Min(lo, p); hi = N.Max(hi, p); }
        return new Box(lo, hi);
    }
    public N[] Corners()
    {
        var c = new N[8];
        for (int i = 0; i < 8; i++)
            c[i] = new N((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
        return c;
    }
}
