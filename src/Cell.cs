/*
 * Integer grid cell plus a G value; Step moves one cell along Walls.Dirs[face], keeping G.
 */
namespace Bonecraft;

internal readonly record struct Cell(int G, int X, int Y, int Z)
{
    public Cell((int X, int Y, int Z) c) : this(0, c.X, c.Y, c.Z) { }

    /// <summary>
    /// Key leaves out G.
    /// </summary>
    public (int X, int Y, int Z) Key => (X, Y, Z);

    public Cell Step(int face) => new(G, X + Walls.Dirs[face].X, Y + Walls.Dirs[face].Y, Z + Walls.Dirs[face].Z);

    public override string ToString() => $"({X}, {Y}, {Z})";
}
