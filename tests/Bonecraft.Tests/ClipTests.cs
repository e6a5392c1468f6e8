/*
 * Tests the box geometry in Clip. The tests subtract an axis-aligned box from a box or from a
 * triangle, cover a boolean grid with rectangles, and clip a polygon to a box. Results are checked
 * by conservation: volumes and areas must add up, pieces must not overlap, winding and
 * interpolated attributes must survive. B builds a box from its min and max corners, and Area
 * takes half the length of a cross product.
 */
using System.Numerics;
using Bonecraft.Geo;
using Xunit;

namespace Bonecraft.Tests;

public class ClipTests
{
    static Box B(float x0, float y0, float z0, float x1, float y1, float z1) => new(new(x0, y0, z0), new(x1, y1, z1));
    static Vtx V(float x, float y, float z) => new() { W = new(x, y, z), U0 = new(x, y) };
    static float Area(Vector3 a, Vector3 b, Vector3 c) => Vector3.Cross(b - a, c - a).Length() / 2;

    [Fact]
    public void BoxMinusHoleLeavesDisjointPiecesOutsideTheHole()
    {
        var box = B(0, 0, 0, 4, 4, 4);
        var hole = B(1, 1, 1, 2, 5, 3); // pokes out of the top
        Assert.False(Clip.Cuts(box, B(4, 0, 0, 5, 1, 1))); // touching takes nothing
        var left = Clip.SubtractBox(box, hole).ToList();
        Assert.InRange(left.Count, 1, 6);
        foreach (var p in left)
        {
            Assert.True(p.Volume > 0);
            Assert.Equal(p.Min, Vector3.Max(p.Min, box.Min));
            Assert.Equal(p.Max, Vector3.Min(p.Max, box.Max));
            Assert.False(Clip.Cuts(p, hole));
            // Every piece cuts itself because its volume is positive, so a count of one means it
            // overlaps no other piece.
            Assert.Equal(1, left.Count(q => Clip.Cuts(p, q)));
        }
        Assert.Equal(64f - 1 * 3 * 2, left.Sum(p => p.Volume), 4);
    }

    [Fact]
    public void RectanglesCoverTheTrueCellsOnce()
    {
        var mask = new bool[5, 4];
        foreach (var (i, j) in new[] { (0, 0), (1, 0), (2, 0), (1, 1), (2, 1), (4, 1), (0, 3), (1, 3), (3, 2), (4, 2), (4, 3) })
            mask[i, j] = true;
        var hits = new int[5, 4];
        // Each rectangle is half-open, i0 to i1 and j0 to j1, and the loops count how often each
        // cell is covered.
        foreach (var (i0, j0, i1, j1) in Clip.Rectangles(mask))
            for (int i = i0; i < i1; i++)
                for (int j = j0; j < j1; j++) hits[i, j]++;
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 4; j++) Assert.Equal(mask[i, j] ? 1 : 0, hits[i, j]);
        // A full grid must come back as one rectangle, not several.
        Assert.Single(Clip.Rectangles(new bool[3, 3] { { true, true, true }, { true, true, true }, { true, true, true } }));
    }

    [Fact]
    public void TriangleLosesTheBoxAndReportsWhatWasRemoved()
    {
        var hole = B(0.5f, 0.5f, 0, 1.5f, 1.5f, 1);
        var scratch = new List<Vtx>();
        var removed = new Surfaces();
        // The triangle has area 8 at z 0.5. The hole's 1 by 1 square (x and y from 0.5 to 1.5)
        // lies wholly inside it, since 1.5 + 1.5 ≤ 4, so 7 should be kept and 1 removed.
        Assert.True(Clip.Subtract(V(0, 0, .5f), V(4, 0, .5f), V(0, 4, .5f), hole, scratch, removed));
        Assert.Equal(0, scratch.Count % 3);
        float kept = 0;
        for (int k = 0; k < scratch.Count; k += 3)
        {
            var (a, b, c) = (scratch[k].W, scratch[k + 1].W, scratch[k + 2].W);
            Assert.True(Vector3.Cross(b - a, c - a).Z > 0); // winding kept
            kept += Area(a, b, c);
        }
        foreach (var v in scratch) Assert.Equal(0, Vector2.Distance(v.U0, new(v.W.X, v.W.Y)), 4); // attributes lerped
        Assert.Equal(7f, kept, 4);
        Assert.Equal(1f, removed.Area[4], 4); // +Z bucket
        // The removed surface's plane value is 0.5, the triangle's z.
        Assert.Equal(0.5f, removed.Plane(4, 0, 0), 4);
        Assert.Equal(1f, removed.Area.Sum(), 4);

        scratch.Clear();
        // The triangle only covers points with x + y ≥ 3.2, while the hole reaches at most 3, so
        // the overlapping bounds alone must not count as a cut.
        Assert.False(Clip.Subtract(V(0, 3.2f, .5f), V(3.2f, 0, .5f), V(3.2f, 3.2f, .5f), hole, scratch, null)); // bounds overlap, misses
        Assert.False(Clip.Subtract(V(0, 0, 1), V(0, 4, 1), V(4, 0, 1), hole, scratch, null)); // on its top face, facing in
        // The same triangle wound the other way adds another unit of removed area, taking the +Z
        // bucket from 1 to 2.
        Assert.True(Clip.Subtract(V(0, 0, 1), V(4, 0, 1), V(0, 4, 1), hole, scratch, removed)); // facing out: solid within
        Assert.Equal(2f, removed.Area[4], 4);
        scratch.Clear();
        Assert.True(Clip.Subtract(V(.6f, .6f, .5f), V(1, .6f, .5f), V(.6f, 1, .5f), hole, scratch, null)); // swallowed
        Assert.Empty(scratch);
    }

    [Fact]
    public void SquareThroughABoxBecomesItsFace()
    {
        var box = B(0, 0, 0, 1, 1, 1);
        var square = new List<Vector3> { new(-5, .5f, -5), new(5, .5f, -5), new(5, .5f, 5), new(-5, .5f, 5) };
        var poly = Clip.ClipToBox(square, box);
        Assert.True(poly.Count >= 3);
        float area = 0;
        // Fan triangulation from the first vertex; the expected area 1 is the box's full unit
        // cross-section at y 0.5.
        for (int k = 1; k + 1 < poly.Count; k++) area += Area(poly[0], poly[k], poly[k + 1]);
        Assert.Equal(1f, area, 4);
        foreach (var p in poly) Assert.Equal(p, Vector3.Clamp(p, box.Min, box.Max));

        // A square lying on a face of the box, tilted by float noise either way, keeps the whole face.
        var cell = B(0, 1, 3, 1, 2, 4);
        var hit = new Vector3(.48f, 1.57f, 3);
        foreach (var tilt in new[] { 1e-6f, -1e-6f })
        {
            var n = Vector3.Normalize(new(tilt, 0, -1));
            // u and v are perpendicular to n and each 4 long, so the square is 8 by 8 around hit
            // and covers the whole 1 by 1 face.
            var u = Vector3.Normalize(Vector3.Cross(n, Vector3.UnitY)) * 4;
            var v = Vector3.Cross(n, u);
            var face = Clip.ClipToBox(new List<Vector3> { hit + u + v, hit + u - v, hit - u - v, hit - u + v }, cell);
            // Whichever way the tilt goes, the clipped face must still span x 0 to 1.
            Assert.Equal(0f, face.Min(p => p.X), 4);
            Assert.Equal(1f, face.Max(p => p.X), 4);
        }
    }
}
