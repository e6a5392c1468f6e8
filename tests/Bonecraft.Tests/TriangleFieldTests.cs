/*
 * Exercises TriangleField's axis-aligned casts and its inside/outside classification against a
 * closed cube and one large triangle. Direction indices 0 to 5 mean +X, -X, +Y, -Y, +Z, -Z, which
 * the first test rebuilds from d / 2 and d % 2.
 */
using System.Numerics;
using Bonecraft.Geo;
using Xunit;

namespace Bonecraft.Tests;

public class TriangleFieldTests
{
    static readonly Vector3[] Axes = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };

    // The faces of a cube from -1 to 1, wound so their normals point out.
    static TriangleField Cube()
    {
        var f = new TriangleField();
        for (int a = 0; a < 3; a++)
            for (int s = -1; s <= 1; s += 2)
            {
                // Each face quad spans the next two axes in cyclic order, e.g. a = 2, s = -1 gives
                // n = -Z, u = X, v = Y.
                Vector3 n = Axes[a] * s, u = Axes[(a + 1) % 3], v = Axes[(a + 2) % 3];
                var (p, q, r, t) = (n - u - v, n + u - v, n + u + v, n - u + v);
                // Since u × v equals the axis, the (p, q, r) winding faces +axis, so negative
                // faces reverse it to keep normals outward.
                if (s > 0) { f.Add(p, q, r); f.Add(p, r, t); }
                else { f.Add(p, r, q); f.Add(p, t, r); }
            }
        return f;
    }

    [Fact]
    public void CastAlongEachAxisFindsTheNearestFaceAndItsSide()
    {
        var f = Cube();
        var o = new Vector3(0.3f, 0.2f, 0.1f);
        for (int d = 0; d < 6; d++)
        {
            var dir = Axes[d / 2] * (d % 2 == 0 ? 1 : -1);
            Assert.True(f.Cast(o, d, 5, out var dist, out var front, out var n));
            // From inside, the exit distance is 1 minus the origin's coordinate along dir, e.g. 1
            // - 0.3 = 0.7 for +X and 1 + 0.1 = 1.1 for -Z; the face is hit from its back.
            Assert.Equal(1 - Vector3.Dot(o, dir), dist, 4);
            Assert.False(front);
            Assert.Equal(dir, n);
        }
        var outside = new Vector3(0.3f, 0.2f, -3);
        // From z = -3, +Z meets the z = -1 face front-on after 2 units, so a range of 1.5 falls
        // short.
        Assert.True(f.Cast(outside, 4, 5, out var far, out var faces, out var normal));
        Assert.Equal((2f, true, -Vector3.UnitZ), (far, faces, normal));
        Assert.False(f.Cast(outside, 4, 1.5f, out _, out _));
        // On a face: that face is not hit, the one behind it is.
        var onFace = new Vector3(0.3f, 0.2f, 1);
        Assert.False(f.Cast(onFace, 4, 5, out _, out _));
        Assert.True(f.Cast(onFace, 5, 5, out far, out _));
        Assert.Equal(2f, far);
    }

    [Fact]
    public void TrianglesTooLargeToBucketAreStillFound()
    {
        var f = new TriangleField();
        f.Add(new(-10, -10, 0), new(10, -10, 0), new(-10, 10, 0));
        // Both origins lie one unit off z = 0 above points with x + y ≤ 0, inside the triangle.
        Assert.True(f.Cast(new(3, -5, -1), 4, 5, out var a, out _));
        Assert.True(f.Cast(new(-7, 2, 1), 5, 5, out var b, out _));
        Assert.Equal((1f, 1f), (a, b));
    }

    [Fact]
    public void ClassifyTellsOutsideInsideAndUnknown()
    {
        var f = Cube();
        Assert.Equal(-1, f.Classify(new(0.3f, 0.2f, 0.1f), 5));
        Assert.Equal(1, f.Classify(new(0.3f, 0.2f, -1.5f), 5));
        // No face lies within range 1 of z = -5, so the result is 0.
        Assert.Equal(0, f.Classify(new(0.3f, 0.2f, -5), 1));
    }
}
