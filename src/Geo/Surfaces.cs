using N = System.Numerics.Vector3;

namespace Bonecraft.Geo;

// Area-weighted planes of the surfaces that face along each of the six axis directions: how much area faces
// each way, and where its plane lies on that axis.
internal sealed class Surfaces
{
    public readonly float[] Area = new float[6];
    public readonly float[] Coord = new float[6];

    // Outward direction for bucket d is axis d/2, and sign + where d is even.
    public void Add(N normal, N centroid, float area)
    {
        float n = normal.Length();
        if (area <= 0f || n < 1e-8f) return;
        normal /= n;
        for (int axis = 0; axis < 3; axis++)
        {
            float c = axis == 0 ? normal.X : axis == 1 ? normal.Y : normal.Z;
            // Only normals within about 45° of an axis count. If two components both pass 0.7, the
            // first axis wins, because of the return below.
            if (MathF.Abs(c) <= 0.7f) continue;
            int b = axis * 2 + (c > 0 ? 0 : 1);
            float k = axis == 0 ? centroid.X : axis == 1 ? centroid.Y : centroid.Z;
            Area[b] += area;
            // Coord holds the area-weighted sum, and Plane divides it back: 2 m² at y=1 and 1 m²
            // at y=4 give a plane at y=2.
            Coord[b] += area * k;
            return;
        }
    }

    public bool Faces(int f, float threshold) => Area[f] > threshold;
    public float Plane(int f, float threshold, float fallback)
        => Area[f] > threshold ? Coord[f] / Area[f] : fallback;
}
