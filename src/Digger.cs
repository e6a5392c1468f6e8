using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Numerics;
using UnityEngine;
using UnityEngine.Rendering;
using BoneLib;
using Bonecraft.Geo;
using Collider = UnityEngine.Collider;
using GameObject = UnityEngine.GameObject;
using Physics = UnityEngine.Physics;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Bonecraft;

/// <summary>
/// Does the blocks: a hit is relayed to the server, and the Mined answer is the only way a
/// block goes. Digging carves the level out of the cell and builds a wall on every side of
/// it that still faces level geometry.
/// </summary>
internal sealed class Digger
{
    private const float Reach = 3f;

    private readonly MelonLoader.MelonLogger.Instance log;
    private readonly Link link;
    private readonly Carver carver;
    private readonly Walls walls;
    private readonly BlockLook look;
    private readonly Sounds sounds;
    private readonly Cracks cracks;
    private readonly Particles particles;
    private readonly Blocks blocks;

    private readonly HashSet<Cell> dug = new();
    // The block shown by the walls built in front of a cell, so that hitting such a wall
    // names that block.
    private readonly Dictionary<Cell, string> revealed = new();
    /// <summary>
    /// Keyed by position alone, because the mined answer names a cell by its three coordinates
    /// only.
    /// </summary>
    private readonly Dictionary<(int, int, int), Struck> pending = new();
    private readonly Dictionary<Cell, int> recarves = new();
    private readonly List<Unfinished> unfinished = new();
    private float nextRestoreCheck;

    private sealed class Struck
    {
        public Cell Cell; public string Block = ""; public int Layer; public Vector3 Point, Normal;
    }

    private sealed class Unfinished
    {
        public Cell Cell;
        public int Layer;
        public string Block = "";
        public Carver.CellCut Cut = null!;
        public Box Region;
    }

    public Digger(Link link, MelonLoader.MelonLogger.Instance log)
    {
        this.log = log;
        this.link = link;
        carver = new Carver(log);
        look = new BlockLook(link, log);
        walls = new Walls(look);
        sounds = new Sounds(link, log);
        cracks = new Cracks(look);
        particles = new Particles(look);
        blocks = new Blocks(link);
    }

    private static float Size => BonecraftMod.Settings.BlockSize.Value;

    public static (int X, int Y, int Z) CellOf(Vector3 p)
    {
        // Floor rather than a cast, so negative positions round down. With size 0.5 and X = -0.1,
        // -0.2 floors to cell -1, not 0.
        float s = Size;
        return ((int)Math.Floor(p.X / s), (int)Math.Floor(p.Y / s), (int)Math.Floor(p.Z / s));
    }

    public static Box BoxOf(Cell c)
    {
        float s = Size;
        // With size 0.5, cell (1, -2, 0) spans (0.5, -1, 0) to (1, -0.5, 0.5).
        var min = new Vector3(c.X, c.Y, c.Z) * s;
        return new Box(min, min + new Vector3(s));
    }

    public void Reset()
    {
        dug.Clear();
        revealed.Clear();
        pending.Clear();
        recarves.Clear();
        unfinished.Clear();
        carver.Reset();
        walls.Reset();
        look.Reset();
        cracks.Reset();
        particles.Reset();
    }

    public void Update()
    {
        carver.Update();
        // Runs backwards because entries are removed during the loop.
        for (int i = unfinished.Count - 1; i >= 0; i--) {
            var u = unfinished[i];
            // A cut gets its sides once the carver is done with it, or after two seconds at
            // the latest.
            bool settled = u.Cut.Done && carver.Ready(u.Region);
            if (!settled && Time.unscaledTime - u.Cut.Started <= 2f) {
                continue;
            }
            // The entry is removed before Sides runs, so a side that throws is not retried every
            // frame.
            unfinished.RemoveAt(i);
            try { Sides(u); } catch (Exception e) { log.Error($"sides of {u.Cell}: {e}"); }
        }
        cracks.Update();
        particles.Update(Time.deltaTime);
        if (Time.unscaledTime >= nextRestoreCheck) {
            // The dug cells are checked for returned geometry once a second, not every frame.
            nextRestoreCheck = Time.unscaledTime + 1f;
            RecarveRestored();
        }
    }

    public void LateUpdate() => particles.Render();

    /// Level geometry can come back into a dug cell. Find it in the dug cells near the player
    /// and carve it out again, at most three times per cell.
    private void RecarveRestored()
    {
        if (dug.Count == 0 || Player.Head == null) {
            return;
        }
        Vector3 me = U.N3(Player.Head.position);
        foreach (var cell in dug) {
            var b = BoxOf(cell);
            if ((b.Center - me).Length() > 40f) {
                continue;
            }
            // The box is shrunk by 0.05 on each side, so geometry only touching the cell's faces
            // is not counted.
            var size = b.Size * 0.5f - new Vector3(0.05f);
            foreach (var hit in Physics.OverlapBox(U.V3(b.Center), U.V3(size), Quaternion.identity, -1, QueryTriggerInteraction.Ignore)) {
                if (!Walls.Level(hit) || hit.gameObject.name == Carver.CarvePrefix || carver.Known(hit)) {
                    continue;
                }
                // Every find is counted, including those past the third. The break below means a
                // cell counts at most once per check.
                int n = recarves.TryGetValue(cell, out var old) ? old + 1 : 1;
                recarves[cell] = n;
                if (n <= 3) {
                    log.Msg($"level geometry came back in dug cell {cell} ({hit.gameObject.name}): carving it again");
                    carver.Carve(b);
                }
                break;
            }
        }
    }

    private (Cell Cell, string Block) Target(Vector3 p, Vector3 n, Collider c)
    {
        // Stepping back 2% of a block along the normal puts a point lying exactly on a cell
        // boundary into the block that was hit.
        Cell cell = new Cell(CellOf(p - n * (Size * 0.02f)));
        if (dug.Contains(cell)) {
            // The point lies in a dug cell: look further in, at the cell behind it.
            cell = new Cell(CellOf(p - n * (Size * 0.6f)));
        }
        // A wall built in front of a dug cell shows the block recorded for the cell behind it.
        if (walls.OwnerOf(c, out var owner) && revealed.TryGetValue(cell, out var block)) {
            return (cell, block);
        }
        // The materials of the surface that was hit are registered, and name the block.
        var surface = carver.SurfaceAt(p);
        if (surface != null) {
            foreach (var material in surface.sharedMaterials) {
                look.SetTemplate(material);
            }
        }
        return (cell, Materials.BlockFor(c, surface));
    }

    /// Sends a hit on a block to the server.
    public void Hit(Vector3 p, Vector3 n, Collider c, string tool, float ticks, string hand)
    {
        // Hits with zero or negative ticks send nothing.
        if (!BonecraftMod.Settings.Enabled.Value || ticks <= 0) {
            return;
        }
        var (cell, block) = Target(p, n, c);
        if (dug.Contains(cell)) {
            return;
        }
        // A newer hit on the same cell replaces the older one. Cracks and particles use the latest
        // point and normal.
        pending[cell.Key] = new Struck { Cell = cell, Block = block, Layer = c.gameObject.layer, Point = p, Normal = n };
        link.Send(Json.Obj("t", "punch", "cell", new[] { cell.X, cell.Y, cell.Z }, "hint", block,
            "tool", tool, "ticks", ticks, "hand", hand));
    }

    /// A bare-hand punch: the faster it lands, the more hits it counts for.
    public void Punched(in Punch punch)
    {
        // With speed 3 this gives 8 ticks. It is never below 1, even at speed 0.1, and never above
        // 24, even at speed 10.
        float ticks = Math.Clamp(8f * punch.Speed / 3f, 1f, 24f);
        Hit(U.N3(punch.Point), U.N3(punch.Normal), punch.Collider, "hand", ticks, punch.Hand);
    }

    public void Shot(Vector3 p, Vector3 n, Collider c, float ticks) => Hit(p, n, c, "best", ticks, "G");

    public void OnMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        // Messages of any other type are ignored.
        switch (m.GetProperty("t").GetString()) {
            case "tex":
                look.OnTexture(m.GetProperty("block").GetString(), m.GetProperty("w").GetInt32(),
                    m.GetProperty("h").GetInt32(), m.GetProperty("rgba").ValueKind == JsonValueKind.String
                        ? m.GetProperty("rgba").GetString() : null);
                break;
            case "sound":
                sounds.OnSound(m);
                break;
            case "blockinfo":
                blocks.OnInfo(m);
                // The block's sounds are loaded now rather than at its first hit.
                PreloadSounds(m.GetProperty("block").GetString()!);
                break;
            case "mined":
                if (!m.TryGetProperty("cell", out var c)) {
                    break;
                }
                Mined(m, (c[0].GetInt32(), c[1].GetInt32(), c[2].GetInt32()));
                break;
        }
    }

    private void PreloadSounds(string block)
    {
        var info = blocks.InfoFor(block);
        sounds.Preload(info.Hit);
        sounds.Preload(info.Break);
    }

    private void Mined(JsonElement m, (int, int, int) key)
    {
        var block = m.GetProperty("block").GetString()!;
        if (m.TryGetProperty("sound", out _)) {
            // Sounds are preloaded only the first time this block's hit sound becomes known.
            bool first = blocks.InfoFor(block).Hit == null;
            blocks.OnInfo(m);
            if (first) {
                PreloadSounds(block);
            }
        }
        bool broken = m.GetProperty("broken").GetBoolean();
        // Only a broken answer removes the pending hit. A progress answer keeps it for the next
        // reply. An answer for a cell with no pending hit, for instance after Reset, is ignored.
        Struck? s = broken ? pending.Remove(key, out var d) ? d : null
                           : pending.TryGetValue(key, out var e) ? e : null;
        if (s == null) {
            return;
        }
        var info = blocks.InfoFor(block);
        var box = BoxOf(s.Cell);
        string particleHint = block + "|particle";
        if (!broken) {
            // Hit sounds play at a quarter of the break volume. With volume 1, that is 0.25 here
            // and 1.0 at the break.
            sounds.Play(info.Hit, U.V3(s.Point), (info.Volume + 1f) / 8f, info.Pitch * 0.5f);
            particles.Crack(particleHint, s.Point, s.Normal, 6);
            // Blocks that cannot be broken show no cracks.
            if (!m.TryGetProperty("unbreakable", out _)) {
                cracks.Show(s.Cell, box, s.Point, s.Normal, m.GetProperty("progress").GetSingle());
            }
            return;
        }
        cracks.Hide(s.Cell);
        sounds.Play(info.Break, U.V3(box.Center), (info.Volume + 1f) / 2f, info.Pitch * 0.8f);
        particles.Destroy(particleHint, box);
        Dig(s.Cell, s.Layer, block);
    }

    private void Dig(Cell cell, int layer, string block)
    {
        // A second break of the same cell does nothing.
        if (!dug.Add(cell)) {
            return;
        }
        var box = BoxOf(cell);
        for (int f = 0; f < 6; f++) {
            // A dug neighbour's side toward this cell now faces a dug cell, so that side is
            // removed.
            walls.Remove(cell.Step(f), Walls.Opposite(f));
        }
        // The level around the cell is read for its walls.
        var region = new Box(box.Min - new Vector3(3f), box.Max + new Vector3(3f));
        // The region is prefetched before the cut so that its level geometry is read for the
        // sides.
        carver.Prefetch(region);
        var cut = carver.Carve(box);
        var u = new Unfinished { Cell = cell, Layer = layer, Block = block, Cut = cut, Region = region };
        // The sides are built at once if the carver is already done, otherwise in Update.
        if (cut.Done && carver.Ready(region)) {
            Sides(u);
        } else {
            unfinished.Add(u);
        }
    }

    private void Sides(Unfinished u)
    {
        var cell = u.Cell;
        var box = BoxOf(cell);
        var field = carver.Field(u.Region);
        int built = 0;
        int bare = 0;
        int partly = 0;
        var noLevel = new List<string>();
        var partial = new List<string>();
        for (int f = 0; f < 6; f++) {
            // Sides toward dug cells stay open.
            if (dug.Contains(cell.Step(f))) {
                continue;
            }
            var mask = Walls.Sample(box, f, p => field.Classify(p, 3f) <= 0);
            // Every side except face 2 gets its samples over the void filled in.
            if (f != 2) {
                partly += SolidBelowLevel(box, f, mask);
            }
            // A face with no level at all is logged and left open.
            int inside = 0;
            foreach (bool b in mask) {
                inside += b ? 1 : 0;
            }
            if (inside == 0) {
                noLevel.Add(Walls.Names[f]);
                continue;
            }
            // Anything less than the full grid is a partial side.
            if (inside < Walls.Res * Walls.Res) {
                partial.Add(Walls.Names[f]);
            }
            var keep = Uncovered(field, box, f, mask, out int covered);
            bare += covered;
            // The block this wall shows is recorded for the cell behind it, as long as part
            // of the wall is left uncovered.
            var landed = revealed.TryGetValue(cell.Step(f), out var had) ? had : u.Block;
            if (covered < inside) {
                revealed[cell.Step(f)] = landed;
            }
            try {
                // The material hint names the side of the block behind that faces this cell.
                walls.Build(cell, box, f, mask, keep, landed + "|" + Walls.Names[Walls.Opposite(f)], u.Layer);
                built++;
            } catch (Exception e) {
                // A failed side is logged and the remaining sides are still built.
                log.Error($"side {Walls.Names[f]} of {cell}: {e.Message}");
            }
        }
        log.Msg($"dug {cell} ({u.Block}): {built} block side(s){(partial.Count > 0 ? " (" + string.Join(" ", partial) + " partly)" : "")}, " +
            $"open: {(noLevel.Count > 0 ? string.Join(" ", noLevel) : "none")} " +
            $"({field.Count} level triangles around" +
            (partly > 0 ? $", {partly} sample(s) over the void under the level" : "") +
            (bare > 0 ? $", {bare} sample(s) still the level's own surface" : "") + ")");
    }

    /// Drops the samples of a side where a level surface facing into the cell lies right at
    /// the side. Returns the mask of what is left and counts the dropped samples.
    private static bool[,] Uncovered(TriangleField field, Box box, int face, bool[,] mask, out int covered)
    {
        var (n, u, v) = Walls.Axes(face);
        var origin = Walls.Origin(box, face);
        // Only X is read, since BoxOf always makes cubes.
        float size = box.Size.X;
        float inside = 0.005f;
        const int res = Walls.Res;
        var keep = new bool[res, res];
        covered = 0;
        for (int i = 0; i < res; i++) {
            for (int j = 0; j < res; j++) {
                keep[i, j] = mask[i, j];
                if (!mask[i, j]) {
                    continue;
                }
                var p = origin + u * ((i + 0.5f) / res * size) + v * ((j + 0.5f) / res * size);
                // The cast starts 0.005 behind the side. With size 1 it runs 0.015 and so only
                // finds surfaces lying right at the side.
                bool hit = field.Cast(p - n * inside, face, inside + 0.01f * size, out _, out var front, out var normal);
                // A dot product above 0.9 means the surface normal lies within about 26 degrees of
                // facing into the cell.
                if (hit && front && Vector3.Dot(normal, -n) > 0.9f) {
                    keep[i, j] = false;
                    covered++;
                }
            }
        }
        return keep;
    }

    /// True when nothing but moving bodies lies within 500 units below <paramref name="q"/>,
    /// that is, when it stands over a void.
    private static bool BelowLevel(Vector3 q)
    {
        var at = U.V3(q);
        var down = U.V3(-Vector3.UnitY);
        // A miss within 500 units counts as a void.
        if (!Physics.Raycast(at, down, out var nearest, 500f, -1, QueryTriggerInteraction.Ignore)) {
            return true;
        }
        // If the nearest hit is static, the slower RaycastAll is skipped.
        if (nearest.collider != null && nearest.collider.attachedRigidbody == null) {
            return false;
        }
        foreach (var h in Physics.RaycastAll(at, down, 500f, -1, QueryTriggerInteraction.Ignore)) {
            // Colliders with an attached Rigidbody count as moving bodies and do not count as
            // level.
            if (h.collider != null && h.collider.attachedRigidbody == null) {
                return false;
            }
        }
        return true;
    }

    /// Fills in the samples of a side that stand over a void and returns how many were
    /// filled: the whole downward side, or for the other sides the rows from the first one on
    /// until one stands over level.
    private static int SolidBelowLevel(Box box, int face, bool[,] mask)
    {
        float size = box.Size.X;
        int solid = 0;
        if (face == 3) {
            // This probes 5% of a block below the bottom side. The mask is changed in place, and
            // only newly set samples are counted.
            if (BelowLevel(box.Center - Vector3.UnitY * (0.55f * size))) {
                for (int i = 0; i < Walls.Res; i++) {
                    for (int j = 0; j < Walls.Res; j++) {
                        solid += mask[i, j] ? 0 : 1;
                        mask[i, j] = true;
                    }
                }
            }
            return solid;
        }
        var (n, u, v) = Walls.Axes(face);
        var origin = Walls.Origin(box, face);
        for (int s = 0; s < Walls.Res; s++) {
            // Each row is probed at its middle, 5% of a block outside the side.
            var p = origin + u * (0.5f * size) + v * ((s + 0.5f) / Walls.Res * size) + n * (0.05f * size);
            if (!BelowLevel(p)) {
                break;
            }
            for (int i = 0; i < Walls.Res; i++) {
                solid += mask[i, s] ? 0 : 1;
                mask[i, s] = true;
            }
        }
        return solid;
    }
}
