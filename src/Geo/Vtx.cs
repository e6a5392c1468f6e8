using N = System.Numerics.Vector3;

namespace Bonecraft.Geo;

// Everything one mesh vertex carries: its world and local position, normal, tangent, color and four uv channels.
internal struct Vtx
{
    public N W;
    public N L;
    public N N;
    public System.Numerics.Vector4 T;
    public System.Numerics.Vector4 C;
    public System.Numerics.Vector2 U0, U1, U2, U3;

    // The new vertex a crossing produces is a blend of the two it crosses, as a mesh clipped by a plane gets one.
    public static Vtx Lerp(in Vtx a, in Vtx b, float t) => new()
    {
        W = N.Lerp(a.W, b.W, t), L = N.Lerp(a.L, b.L, t), N = N.Lerp(a.N, b.N, t),
        T = System.Numerics.Vector4.Lerp(a.T, b.T, t), C = System.Numerics.Vector4.Lerp(a.C, b.C, t),
        U0 = System.Numerics.Vector2.Lerp(a.U0, b.U0, t), U1 = System.Numerics.Vector2.Lerp(a.U1, b.U1, t),
        U2 = System.Numerics.Vector2.Lerp(a.U2, b.U2, t), U3 = System.Numerics.Vector2.Lerp(a.U3, b.U3, t),
    };
}
