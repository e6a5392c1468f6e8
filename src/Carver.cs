using System.Numerics;
using BoneLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector4 = UnityEngine.Vector4;
using Quaternion = UnityEngine.Quaternion;

namespace Bonecraft;

/// <summary>
/// The two things the mod does to the world: subtracts cells from the level's
/// meshes (while their rendering batches are still intact), and from the
/// colliders the physics answers to.
/// </summary>
internal sealed class Carver
{
    /// <summary>The name of the objects that hold the pieces of a cut box collider.</summary>
    public const string CarvePrefix = "Bonecraft carve";
    /// <summary>The name of the meshes a cut mesh collider is given, before the collider's own name.</summary>
    private const string CutColliderPrefix = "Bonecraft cut collider ";

    private readonly MelonLogger.Instance log;

    private List<(MeshRenderer r, Geo.Box box)>? renderers;          // nulled when the scene changes
    private readonly Dictionary<nint, CutRenderer> cuts = new();
    private readonly Dictionary<nint, BoxSet> boxSets = new();
    private readonly Dictionary<nint, MeshCopy> meshColliders = new();     // original triangles, read on the CPU
    private readonly Dictionary<nint, CutCollider> gpuColliders = new();   // unreadable meshes - read out on the GPU
    private readonly Dictionary<nint, HashSet<Vector3>> colliderHoles = new(); // snapped cells already dug into, per collider
    private readonly HashSet<nint> warned = new();   // things we've already complained about
    private readonly HashSet<nint> known = new();    // colliders a carve has reached
    private float indexedAt = -100f;

    public Carver(MelonLogger.Instance log) => this.log = log;

    /// <summary>Forgets everything about the previous scene.</summary>
    public void Reset()
    {
        cuts.Clear();
        boxSets.Clear();
        meshColliders.Clear();
        gpuColliders.Clear();
        colliderHoles.Clear();
        warned.Clear();
        known.Clear();
        // Nulling the list forces Candidates to re-index in the new scene, whatever indexedAt
        // holds.
        renderers = null;
    }

    /// <summary>Whether a carve has reached this collider at least once.</summary>
    public bool Known(Collider c) => known.Contains(c.Pointer);

    // --- rendering -------------------------------------------------------------

    /// <summary>A hole whose carving has all come back once <see cref="Done"/>.
    /// A hole that carved nothing at all still counts as done.</summary>
    public sealed class CellCut
    {
        public int Pending;
        public float Started;
        /// <summary>
        /// A job with no holes at all is done from the start.
        /// </summary>
        public bool Done => Pending <= 0;
        /// <summary>What this hole took out of the renderers' copies. Only touched on the
        /// render path; the colliders' subtractions keep no record.</summary>
        public readonly Geo.Surfaces Removed = new();
    }

    private sealed class CutRenderer
    {
        public MeshRenderer Source = null!;
        public MeshFilter Target = null!;            // null until the first cut for a batched renderer
        public MeshCopy? Copy;
        public Mesh? Written;                        // the last one assigned, to retire
        public MeshReader.PendingRead? Pending;      // the GPU read-back, while it's still in flight
        public bool Batched;                         // whether Copy holds a batch-local range
        /// <summary>A mesh whose cuts can't complete: it stays whole
        /// instead of half-cut, and the problem is reported once.</summary>
        public bool Failed;
        /// <summary>Not named or drawn like something other than a solid surface.</summary>
        public bool Surface;
        /// <summary>Every cell waiting to be subtracted, with the promise it belongs to.</summary>
        public readonly List<(Geo.Box cell, CellCut? job)> Holes = new();
        /// <summary>Cells already carved, by snapped corner - the same cell reached two different
        /// ways is one cut, not two.</summary>
        public readonly HashSet<Vector3> Applied = new();
    }

    private static readonly string[] NotSurfaces =
        { "occluder", "collider", "col_", "shadow", "sky", "inverted_sphere", "volume",
          "fog", "light", "beam", "glow" };

    public CellCut Carve(in Geo.Box cell)
    {
        var job = new CellCut { Started = Time.unscaledTime };
        int meshCut = 0, colliderCut = 0;

        // Every renderer that reaches the hole's box, and only that.
        foreach (var (r, box) in Candidates(cell))
        {
            try { if (CarveRenderer(r, cell, job)) meshCut++; }
            catch (Exception e) { Warn(r.Pointer, $"couldn't cut mesh of {r.gameObject.name}: {e.Message}"); }
        }

        // Every static collider the cell's box touches.
        var overlap = cell.Center;
        // The extra 0.01 catches colliders whose faces lie exactly on the cell's faces.
        var extent = cell.Size * 0.5f + new Vector3(0.01f);
        foreach (var col in Physics.OverlapBox(overlap.V3(), extent.V3(), Quaternion.identity,
                                               ~0, QueryTriggerInteraction.Ignore))
        {
            // Anything with a Rigidbody is left alone, matching Index's rule for renderers.
            if (col == null || col.attachedRigidbody != null) continue;   // a prop that can be moved
            if (col.gameObject.name.StartsWith(Walls.WallPrefix)) continue;
            // Recorded before cutting, so a collider counts as reached even when its cut fails or
            // removes nothing.
            known.Add(col.Pointer);
            try { if (CarveCollider(col, cell)) colliderCut++; }
            catch (Exception e) { Warn(col.Pointer, $"couldn't cut collider {col.gameObject.name}: {e.Message}"); }
        }

        log.Msg($"carved cell {cell.Min}: {meshCut} mesh(es), {colliderCut} collider(s)");
        return job;
    }

    /// <summary>Starts reading back the mesh of every renderer in a region that isn't
    /// being read yet, so the GPU is already reading by the time a carve needs it.</summary>
    public void Prefetch(in Geo.Box region)
    {
        foreach (var (r, _) in Candidates(region))
            if (!cuts.ContainsKey(r.Pointer))
                try { if (Begin(r) is { } c) cuts[r.Pointer] = c; }
                catch (Exception e) { Warn(r.Pointer, $"couldn't read mesh of " +
                    $"{r.gameObject.name}: {e.Message}"); }
    }

    /// <summary>True once no renderer in the region is still waiting on its GPU read-back.</summary>
    public bool Ready(in Geo.Box region)
    {
        foreach (var (r, _) in Candidates(region))
            if (cuts.TryGetValue(r.Pointer, out var c) && c.Pending != null) return false;
        return true;
    }

    /// <summary>All the read-back surface geometry in a region.</summary>
    public Geo.TriangleField Field(in Geo.Box region)
    {
        var field = new Geo.TriangleField();
        foreach (var (r, _) in Candidates(region))
        {
            if (!cuts.TryGetValue(r.Pointer, out var cut) || cut.Copy == null) continue;
            // Only surfaces contribute, the same test SurfaceAt uses.
            if (!cut.Surface) continue;
            foreach (var tri in cut.Copy.Original)
            {
                var tb = new Geo.Box(Vector3.Min(tri.A, Vector3.Min(tri.B, tri.C)),
                                     Vector3.Max(tri.A, Vector3.Max(tri.B, tri.C)));
                if (tb.Overlaps(region)) field.Add(tri.A, tri.B, tri.C);
            }
        }
        return field;
    }

    /// <summary>Collects finished GPU read-backs, applies the holes waiting on them, and
    /// drops renderers that are gone from the scene.</summary>
    public void Update()
    {
        GpuRead.Pump();
        UpdateColliders();
        List<nint>? gone = null;
        foreach (var (key, cut) in cuts)
        {
            // Unity's null check: true once the renderer has been destroyed.
            if (cut.Source == null)
            {
                (gone ??= new()).Add(key);
                // Its holes are released so their jobs can still finish.
                Release(cut);
            }
            else if (cut.Pending != null && cut.Pending.Done)
            {
                // Cleared before Finish, so a read-back that throws is never finished a second
                // time on the next Update.
                var pending = cut.Pending;
                cut.Pending = null;
                try
                {
                    cut.Copy = pending.Finish();
                    CheckBounds(cut);
                    ApplyHoles(cut);
                }
                catch (Exception e)
                {
                    cut.Failed = true;
                    cut.Copy = null;
                    float size = BonecraftMod.Settings.BlockSize.Value;
                    var b = cut.Source.bounds.Box();
                    float largest = Largest(b);
                    bool decal = cut.Source.gameObject.name.Contains("decal", StringComparison.OrdinalIgnoreCase);
                    // Hidden only if holes were waiting, and only if small. With a block size of
                    // 1, anything up to 1.5 across qualifies, or up to 3 across when the name
                    // contains "decal". A 2-wide wall stays whole and visible.
                    bool hide = cut.Holes.Count > 0 && (largest <= 1.5f * size || decal && largest <= 3f * size);
                    if (hide) cut.Source.enabled = false;
                    Warn(cut.Source.Pointer, $"couldn't cut mesh of {cut.Source.gameObject.name}: {e.Message}" +
                        (hide ? " (small: hidden instead)" : ""));
                    Release(cut);
                }
            }
        }
        // Removed after the loop; the dictionary can't change while it is being enumerated.
        if (gone != null)
            foreach (var key in gone) cuts.Remove(key);
    }

    /// <summary>Gives up on a renderer's waiting holes, so their promises don't hang.</summary>
    private static void Release(CutRenderer cut)
    {
        // Each released hole counts as done for its job, which is why a hole that carved nothing
        // still completes.
        foreach (var (_, job) in cut.Holes)
            if (job != null) job.Pending--;
        cut.Holes.Clear();
    }

    private static void CheckBounds(CutRenderer cut)
    {
        var have = cut.Source.bounds.Box();
        var want = cut.Copy!.Bounds;
        // The allowance grows with the renderer's size. A bounds diagonal of 10 allows 0.1 + 0.5 =
        // 0.6 of drift at either corner.
        float eps = 0.1f + 0.05f * have.Size.Length();
        if ((want.Min - have.Min).Length() > eps || (want.Max - have.Max).Length() > eps)
            throw new InvalidOperationException(
                $"read-back geometry {want.Min}..{want.Max} isn't where it draws ({have.Min}..{have.Max}); left as it is");
    }

    /// <summary>The smallest surface renderer that reaches a point.</summary>
    public MeshRenderer? SurfaceAt(Vector3 p)
    {
        // A 10 cm box around the point.
        var near = new Geo.Box(p - new Vector3(0.05f), p + new Vector3(0.05f));
        MeshRenderer? best = null;
        // The smallest bounds volume wins.
        float smallest = float.MaxValue;   // the smallest surface that reaches it: a pillar
        foreach (var (r, box) in Candidates(near))   // standing on a plain floor wins
        {
            var v = box.Volume;
            if (v < smallest && IsSurface(r)) { best = r; smallest = v; }
        }
        return best;
    }

    /// <summary>Every indexed renderer whose bounds reach the region.</summary>
    private IEnumerable<(MeshRenderer r, Geo.Box box)> Candidates(Geo.Box region)
    {
        // indexedAt starts at -100, and Reset nulls the list, so the first query after either
        // always indexes. After that, the index is rebuilt every 15 seconds.
        if (renderers == null || Time.unscaledTime - indexedAt > 15f) Index();
        foreach (var (r, box) in renderers!)
            if (box.Overlaps(region, 0.01f) && r != null &&
                (r.enabled || cuts.ContainsKey(r.Pointer)))   // a cut one is switched off but still ours
                yield return (r, box);
    }

    private void Index()
    {
        indexedAt = Time.unscaledTime;
        renderers = new();
        var rig = Player.RigManager != null ? Player.RigManager.transform : null;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            if (r != null && (r.enabled || cuts.ContainsKey(r.Pointer))
                && !r.gameObject.name.StartsWith("Bonecraft")            // not what we made
                && r.GetComponentInParent<Rigidbody>() == null)         // nor anything that moves
                if (rig == null || !r.transform.IsChildOf(rig))   // the rig is the player, not scenery
                    renderers.Add((r, r.bounds.Box()));
    }

    private static bool IsSurface(MeshRenderer r)
    {
        var n = r.gameObject.name.ToLowerInvariant();
        foreach (var ig in NotSurfaces) if (n.Contains(ig)) return false;
        foreach (var mat in r.sharedMaterials)
            if (mat == null || mat.renderQueue >= 2450) return false;  // transparency - doors, glass
        return true;
    }

    /// <summary>Cuts one renderer's mesh with one cell's hole. With its copy already
    /// read back this is immediate; otherwise the hole waits and is applied in
    /// <see cref="Update"/> once the read-back is done.</summary>
    private bool CarveRenderer(MeshRenderer r, in Geo.Box cell, CellCut job)
    {
        if (!cuts.TryGetValue(r.Pointer, out var cut))
        {
            cut = Begin(r);
            if (cut == null) return false;
            cuts[r.Pointer] = cut;
        }
        // The Failed check comes first, so a failed renderer records no cell. Otherwise the cell's
        // snapped corner is the key: a second carve of the same cell adds no hole and no pending
        // count.
        if (cut.Failed || !cut.Applied.Add(cell.Min)) return false;

        // Raised before ApplyHoles, which lowers it again at once when the copy is already here.
        // While the read-back is in flight, the count stays up until Update applies or releases
        // the hole.
        job.Pending++;
        cut.Holes.Add((cell, job));
        if (cut.Copy != null) ApplyHoles(cut);
        // Otherwise the read-back and the assignment happen together in Update.
        return true;
    }

    /// <summary>Subtracts every pending hole from a renderer that has its copy of the mesh.</summary>
    private void ApplyHoles(CutRenderer cut)
    {
        bool any = false;
        foreach (var (hole, job) in cut.Holes)
        {
            any |= cut.Copy!.Subtract(hole, job?.Removed);
            if (job != null) job.Pending--;
        }
        cut.Holes.Clear();
        if (!any) return;

        // Only batched renderers start without a Target. A non-batched one writes straight into
        // its own MeshFilter, so its original mesh is replaced in place rather than copied out.
        bool first = cut.Target == null;
        if (first) Install(cut);
        var prev = cut.Written;
        cut.Written = cut.Copy!.Build("Bonecraft cut " + cut.Source.gameObject.name);
        cut.Target!.sharedMesh = cut.Written;
        // The old mesh is destroyed only after the filter points at the new one. The renderer's
        // original shared mesh is never in Written, so it is never destroyed here.
        if (prev != null) UnityEngine.Object.Destroy(prev);
        log.Msg($"cut {cut.Source.gameObject.name}");
    }

    /// <summary>Starts reading a renderer's mesh for a later cut, without touching the scene.
    /// Null when the mesh isn't there to read.</summary>
    private CutRenderer? Begin(MeshRenderer r)
    {
        var filter = r.GetComponent<MeshFilter>();
        var mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null) return null;

        if (!r.isPartOfStaticBatch)
        {
            // No batch in the way, so no need to find the renderer's submeshes in
            // the mesh's - they're all of it.
            var localToWorld = r.localToWorldMatrix.M();
            return new CutRenderer { Source = r, Target = filter!,
                                     Surface = IsSurface(r),
                                     Pending = MeshReader.BeginGpu(mesh, localToWorld, 0, mesh.subMeshCount) };
        }

        // Static batching stores every renderer of a chunk in ONE mesh, and the
        // renderer keeps only which parts of it are its own: read only that part.
        var root = r.staticBatchRootTransform;
        // With no root, the batch mesh is taken to be in world space.
        var rootToWorld = root != null ? root.localToWorldMatrix.M() : Matrix4x4.Identity;
        int materials = r.sharedMaterials.Length;
        var (first, count) = BatchRange(mesh, r, materials, rootToWorld);
        // Only the bounds search can return -1; a recorded start is always used.
        if (first < 0)
        {
            Warn(r.Pointer, $"couldn't find {r.gameObject.name} in its static batch");
            return null;
        }
        return new CutRenderer { Source = r, Batched = true, Surface = IsSurface(r),
                                 Pending = MeshReader.BeginGpu(mesh, rootToWorld, first, count) };
    }

    /// <summary>The first time a renderer is cut: its triangles move to a mesh of its own
    /// on a new object, so nothing its batch shares the mesh with changes shape.</summary>
    private static void Install(CutRenderer cut)
    {
        var r = cut.Source;
        var root = r.staticBatchRootTransform;
        // Parented to the batch root with identity local transform, its world matrix
        // is the one the batch's mesh is laid out in.
        var go = new GameObject("Bonecraft cut " + r.gameObject.name) { layer = r.gameObject.layer };
        // Without a root the new object stays at the world origin, matching the identity
        // rootToWorld used for the read.
        if (root != null) go.transform.SetParent(root, false);
        var filter = go.AddComponent<MeshFilter>();
        var newRenderer = go.AddComponent<MeshRenderer>();
        newRenderer.sharedMaterials = r.sharedMaterials;
        newRenderer.shadowCastingMode = r.shadowCastingMode;
        newRenderer.receiveShadows = r.receiveShadows;
        newRenderer.lightProbeUsage = r.lightProbeUsage;
        newRenderer.reflectionProbeUsage = r.reflectionProbeUsage;
        newRenderer.probeAnchor = r.probeAnchor;
        newRenderer.renderingLayerMask = r.renderingLayerMask;
        newRenderer.rendererPriority = r.rendererPriority;
        newRenderer.lightmapIndex = r.lightmapIndex;
        // For a scale/offset of (0.5, 0.5, 0.25, 0), the window is u 0.25…0.75, v 0…0.5. UVs
        // inside it get the identity instead of a second mapping.
        newRenderer.lightmapScaleOffset = BakedLightmapUvs(cut.Copy!, r.lightmapScaleOffset)
            ? new Vector4(1, 1, 0, 0)   // the copy's lightmap coordinates already sit in the
                                        // renderer's window; see BakedLightmapUvs
            : r.lightmapScaleOffset;
        var block = new MaterialPropertyBlock();         // the renderer's own colours carry over
        r.GetPropertyBlock(block);
        newRenderer.SetPropertyBlock(block);
        cut.Target = filter;
        ReplaceInLods(r, newRenderer);
        // All of its triangles now come from the cut's own mesh.
        r.enabled = false;
    }

    /// <summary>Each LOD level knows which renderer it shows; the replacement takes the
    /// original's place there.</summary>
    private static void ReplaceInLods(Renderer from, Renderer to)
    {
        try
        {
            var group = from.GetComponentInParent<LODGroup>();
            if (group == null) return;
            var lods = group.GetLODs();
            bool changed = false;
            for (int i = 0; i < lods.Length; i++)
            {
                var rs = lods[i].renderers;
                for (int j = 0; rs != null && j < rs.Length; j++)
                    if (rs[j] != null && rs[j].Pointer == from.Pointer) { rs[j] = to; changed = true; }
            }
            if (changed) group.SetLODs(lods);
        }
        catch { /* LOD handling is cosmetic next to the cut itself */ }
    }

    /// <summary>True when the copy's lightmap coordinates already lie inside the renderer's
    /// lightmap window (a scale/offset other than the identity), so the new renderer must
    /// not apply the window a second time.</summary>
    private static bool BakedLightmapUvs(MeshCopy copy, Vector4 st)
    {
        var range = copy.LightmapUvRange();
        // An identity scale/offset, or a copy without lightmap coordinates, keeps the renderer's
        // own values.
        if (range == null || (MathF.Abs(st.x - 1) < 1e-4f && MathF.Abs(st.y - 1) < 1e-4f
                              && MathF.Abs(st.z) < 1e-4f && MathF.Abs(st.w) < 1e-4f))
            return false;
        var (lo, hi) = range.Value;
        // 2e-3 of slack on each edge of the window.
        return lo.X >= st.z - 2e-3f && lo.Y >= st.w - 2e-3f
            && hi.X <= st.z + st.x + 2e-3f && hi.Y <= st.w + st.y + 2e-3f;
    }

    /// <summary>Where a renderer's own submeshes are, within its batch's mesh.
    /// The renderer records where they start; the count is as many as it takes to
    /// match the renderer's bounds. Without a recorded start, the range is found
    /// by comparing bounds.</summary>
    private static (int first, int count) BatchRange(Mesh mesh, MeshRenderer r, int materials, in Matrix4x4 rootToWorld)
    {
        int n = mesh.subMeshCount;
        int first = -1;
        // The property may throw; first then stays -1 and the range is searched for by bounds.
        try { first = r.subMeshStartIndex; } catch { /* not a batch renderer */ }
        if (first >= 0 && first < n)
        {
            var want = r.bounds.Box();
            float eps = 0.02f + 0.01f * want.Size.Length();
            var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
            // Submeshes are added one at a time from the recorded start. With 3 materials whose
            // bounds already match after two submeshes, the range is (first, 2).
            for (int m = 0; m < materials && first + m < n; m++)
            {
                var b = SubBox(mesh, first + m, rootToWorld);
                lo = Vector3.Min(lo, b.Min);
                hi = Vector3.Max(hi, b.Max);
                if ((lo - want.Min).Length() < eps && (hi - want.Max).Length() < eps)
                    return (first, m + 1);   // everything up to here is this renderer's own
            }
            // Didn't match inside the recorded range: still use it, with as many
            // submeshes as actually exist.
            return (first, Math.Max(1, Math.Min(materials, n - first)));
        }
        return (FindBatchRange(mesh, r, materials, rootToWorld), materials);
    }

    private static Geo.Box SubBox(Mesh mesh, int s, in Matrix4x4 rootToWorld)
    {
        // Submesh bounds are in the batch mesh's space, which rootToWorld maps into world space.
        var corners = mesh.GetSubMesh(s)._bounds_k__BackingField.Box().Corners();
        for (int i = 0; i < 8; i++) corners[i] = rootToWorld.Point(corners[i]);
        return Geo.Box.Around(corners);
    }

    /// <summary>The first contiguous run of submeshes whose combined bounds match the
    /// renderer's. Returns -1 if no such run exists.</summary>
    private static int FindBatchRange(Mesh mesh, Renderer r, int count, in Matrix4x4 rootToWorld)
    {
        var want = r.bounds.Box();
        float eps = 0.02f + 0.01f * want.Size.Length();
        int n = mesh.subMeshCount;
        var boxes = new Geo.Box[n];
        for (int i = 0; i < n; i++) boxes[i] = SubBox(mesh, i, rootToWorld);
        // With count larger than the submesh count the loop never runs, and the result is -1.
        for (int first = 0; first + count <= n; first++)
        {
            var lo = boxes[first].Min; var hi = boxes[first].Max;
            for (int i = 1; i < count; i++) { lo = Vector3.Min(lo, boxes[first + i].Min); hi = Vector3.Max(hi, boxes[first + i].Max); }
            if ((lo - want.Min).Length() < eps && (hi - want.Max).Length() < eps) return first;
        }
        return -1;
    }

    // --- colliders ------------------------------------------------------------

    /// <summary>One mesh collider's GPU read-back, in flight or finished. <see cref="Holes"/>
    /// are the cells waiting for it, so they become one new mesh however many there are.</summary>
    private sealed class CutCollider
    {
        public MeshCollider Target = null!;
        public MeshCopy? Copy;
        public MeshReader.PendingRead? Pending;
        public bool Failed;
        public readonly List<Geo.Box> Holes = new();
    }

    /// <summary>A box collider split into the boxes that are left of it. The original is
    /// switched off; the pieces are children of <see cref="Holder"/>.</summary>
    private sealed class BoxSet
    {
        public BoxCollider Original = null!;          // switched off once the pieces carry the job
        public GameObject Holder = null!;             // parent of the pieces
        public List<Geo.Box> Boxes = null!;           // what the original is left as, in its local space
        public Matrix4x4 WorldToLocal;
        public PhysicMaterial? Material;
    }

    private bool CarveCollider(Collider col, in Geo.Box cell)
    {
        // One of our own pieces: cut the set it belongs to.
        if (col.gameObject.name == CarvePrefix)
        {
            var parent = col.transform.parent;
            // The pieces' parent is the holder, which is registered in boxSets under its
            // GameObject pointer.
            if (parent != null && boxSets.TryGetValue(parent.gameObject.Pointer, out var existing) && Subtract(existing, cell))
                return true;
            return false;
        }

        var bc = col.TryCast<BoxCollider>();
        if (bc != null)
        {
            if (!boxSets.TryGetValue(bc.Pointer, out var set))
            {
                // The original centre/size pair becomes the first box.
                var center = bc.center.N3();
                var half = bc.size.N3() * 0.5f;
                var box = new Geo.Box(center - half, center + half);
                var worldToLocal = bc.transform.worldToLocalMatrix.M();
                var cut = LocalHole(worldToLocal, cell);
                // A cell that misses the box leaves no holder behind, and no BoxSet is recorded.
                if (!Geo.Clip.Cuts(box, cut)) return false;

                var holder = new GameObject(CarvePrefix) { layer = bc.gameObject.layer };
                holder.transform.SetParent(bc.transform, false);
                set = new BoxSet
                {
                    Original = bc, Holder = holder,
                    Boxes = new() { box }, WorldToLocal = worldToLocal,
                    Material = bc.sharedMaterial,
                };
                boxSets[bc.Pointer] = set;
                // The same set is reachable from the original collider and from the holder.
                boxSets[holder.Pointer] = set;   // a cut that lands on its own pieces, next time around
            }
            return Subtract(set, cell);
        }

        var mc = col.TryCast<MeshCollider>();
        if (mc != null)
        {
            var mesh = mc.sharedMesh;
            if (mesh == null) return false;

            // Collider meshes that aren't readable are read back on the GPU instead.
            if (!mesh.isReadable) return CarveGpuCollider(mc, mesh, cell);

            if (!meshColliders.TryGetValue(mc.Pointer, out var copy))
            {
                var localToWorld = mc.transform.localToWorldMatrix.M();
                copy = MeshReader.ReadCpu(mesh, localToWorld);
                meshColliders[mc.Pointer] = copy;
            }
            // The cell is recorded before the subtraction, so a cell that removed nothing is not
            // tried again on this collider.
            if (!Holes(mc).Add(cell.Min) || !copy.Subtract(cell, null)) return false;

            var built = copy.Build(CutColliderPrefix + mc.gameObject.name);
            // A cut mesh is generally concave; the collider must treat it as a triangle mesh.
            mc.convex = false;    // a cut mesh is no longer convex
            mc.sharedMesh = built;
            // The mesh of an earlier cut is freed; the level's own mesh never is.
            if (mesh.name.StartsWith(CutColliderPrefix)) UnityEngine.Object.Destroy(mesh);
            return true;
        }

        if (col.TryCast<TerrainCollider>() != null)
            Warn(col.Pointer, $"terrain {col.gameObject.name} can't be dug yet; it stays solid");

        return false;
    }

    private HashSet<Vector3> Holes(Collider c)
    {
        if (!colliderHoles.TryGetValue(c.Pointer, out var set))
            colliderHoles[c.Pointer] = set = new();
        return set;
    }

    /// <summary>Asks the GPU for a mesh collider's source mesh and subtracts from it as
    /// <see cref="Update"/> collects it. Colliders whose read-back can't be started are
    /// handed to <see cref="NoCollisionCut"/>.</summary>
    private bool CarveGpuCollider(MeshCollider mc, Mesh mesh, in Geo.Box cell)
    {
        if (!gpuColliders.TryGetValue(mc.Pointer, out var cut))
        {
            cut = new CutCollider { Target = mc };
            try
            {
                var localToWorld = mc.transform.localToWorldMatrix.M();
                cut.Pending = MeshReader.BeginGpu(mesh, localToWorld, 0, mesh.subMeshCount);
            }
            catch (Exception e)
            {
                cut.Failed = true;
                NoCollisionCut(mc, e.Message);
            }
            gpuColliders[mc.Pointer] = cut;
        }
        // A failed collider records no cell. Otherwise cells are recorded even while the read-back
        // is in flight, so a repeated carve doesn't queue the same hole twice.
        if (cut.Failed || !Holes(mc).Add(cell.Min)) return false;

        cut.Holes.Add(cell);
        if (cut.Copy != null) ApplyColliderHoles(cut);
        return true;
    }

    /// <summary>Turns finished GPU read-backs into new collider meshes, and gives up on the ones
    /// whose read-back didn't come out as the collider it answers to.</summary>
    private void UpdateColliders()
    {
        foreach (var cut in gpuColliders.Values)
        {
            // A collider destroyed while its read-back ran is skipped and stays in the table,
            // still pending.
            if (cut.Pending == null || !cut.Pending.Done || cut.Target == null) continue;
            var pending = cut.Pending;
            cut.Pending = null;
            try
            {
                var copy = pending.Finish();
                var mismatch = CheckCollider(cut.Target, copy);
                if (mismatch != null) throw new InvalidOperationException(mismatch);

                cut.Copy = copy;
                ApplyColliderHoles(cut);
                log.Msg($"cut collision of {cut.Target.gameObject.name} (read from the GPU, checked against the collider)");
            }
            catch (Exception e)
            {
                cut.Failed = true;
                // Waiting holes are dropped so they aren't applied to a copy that never arrives.
                cut.Holes.Clear();
                NoCollisionCut(cut.Target, e.Message);
            }
        }
    }

    /// <summary>Subtracts every pending hole from a collider that already has its read-back.</summary>
    private static void ApplyColliderHoles(CutCollider cut)
    {
        bool any = false;
        foreach (var hole in cut.Holes) any |= cut.Copy!.Subtract(hole, null);
        cut.Holes.Clear();
        if (!any) return;

        cut.Target.convex = false;
        cut.Target.sharedMesh = cut.Copy!.Build(CutColliderPrefix + cut.Target.gameObject.name);
    }

    /// <summary>A collider that can't be cut: a small one is switched off, a larger one
    /// stays solid. Either way it is reported once.</summary>
    private void NoCollisionCut(MeshCollider mc, string why)
    {
        float size = BonecraftMod.Settings.BlockSize.Value;
        var b = mc.bounds.Box();
        // With a block size of 1, a collider up to 1.5 across on its longest side is switched off.
        bool small = Largest(b) <= 1.5f * size;

        if (small)
        {
            mc.enabled = false;
        }

        Warn(mc.Pointer, $"collision of {mc.gameObject.name} can't be cut ({why}); " +
            (small ? "small: switched off" : "it stays solid"));
    }

    private static float Largest(in Geo.Box b) => MathF.Max(b.Size.X, MathF.Max(b.Size.Y, b.Size.Z));

    private static string? CheckCollider(MeshCollider mc, MeshCopy copy)
    {
        var have = mc.bounds.Box();
        var want = copy.Bounds;
        // Looser than the renderer check's scale term. A diagonal of 10 allows 0.05 + 0.2 = 0.25.
        float eps = 0.05f + 0.02f * have.Size.Length();
        if ((want.Min - have.Min).Length() > eps || (want.Max - have.Max).Length() > eps)
            return $"read-back geometry {want.Min}..{want.Max} isn't the collider's ({have.Min}..{have.Max})";

        // Geometry that is scrambled or shifted can still land inside the bounds
        // check above. So sample triangles spread across the copy: their centres
        // must be somewhere the collider actually is - by closest point for a
        // convex collider, by a short ray from either side otherwise.
        var tris = copy.Original;
        int probes = Math.Min(64, tris.Count);
        int hits = 0, sampled = 0;
        // Only the collider's own layer is hit, so the rays aren't stopped by anything on other
        // layers.
        int mask = 1 << mc.gameObject.layer;
        bool convex = mc.convex;
        for (int k = 0; k < probes; k++)
        {
            // Indices are spread evenly over the list. With 1000 triangles and 64 probes, they run
            // 0, 15, 31 … 984. The long cast keeps k * Count from overflowing int on huge meshes.
            var (a, b, c) = tris[(int)((long)k * tris.Count / probes)];
            var n = Vector3.Cross(b - a, c - a);
            float len = n.Length();
            if (len < 1e-6f) continue;          // degenerate, nothing to test against
            n /= len;
            var centre = (a + b + c) / 3f;
            sampled++;
            if (convex)
            {
                var near = mc.ClosestPoint(centre.V3()).N3();
                // A centre within 2 cm of the collider's closest point counts as on it.
                if ((near - centre).Length() < 0.02f) hits++;
            }
            else if (Hits(mc, centre + n * 0.05f, -n, mask) || Hits(mc, centre - n * 0.05f, n, mask)) hits++;
        }
        // Every sampled triangle had zero area, or the copy had no triangles at all.
        if (sampled == 0) return "nothing but degenerate triangles read back";
        // Three in four is the bar: a few probes on thin or edge pieces may miss
        // without the read-back being wrong.
        if (hits * 4 < sampled * 3) return $"read-back triangles aren't where the collider is " +
                                           $"({hits} of {sampled} probes found it)";
        return null;
    }

    /// <summary>True when a short ray from a point along a direction hits the target collider.</summary>
    private static bool Hits(Collider target, Vector3 from, Vector3 dir, int mask)
    {
        // RaycastAll rather than Raycast: another collider on the same layer may sit in front of
        // the target along the ray.
        var hits = Physics.RaycastAll(from.V3(), dir.V3(), 0.1f, mask, QueryTriggerInteraction.Ignore);
        foreach (var h in hits)
            if (h.collider != null && h.collider.Pointer == target.Pointer) return true;
        return false;
    }

    /// <summary>
    /// The local hole is the axis-aligned box around the cell's eight transformed corners. Under a
    /// rotated collider it encloses the cell and may reach beyond it.
    /// </summary>
    private static Geo.Box LocalHole(in Matrix4x4 worldToLocal, in Geo.Box cell)
    {
        var corners = cell.Corners();
        for (int i = 0; i < 8; i++) corners[i] = worldToLocal.Point(corners[i]);
        return Geo.Box.Around(corners);
    }

    /// <summary>Subtracts a cell from a box set and rebuilds its pieces; the original
    /// collider is switched off.</summary>
    private static bool Subtract(BoxSet set, in Geo.Box cell)
    {
        var hole = LocalHole(set.WorldToLocal, cell);
        var next = new List<Geo.Box>();
        bool any = false;
        foreach (var b in set.Boxes)
        {
            if (Geo.Clip.Cuts(b, hole))
            {
                any = true;
                next.AddRange(Geo.Clip.SubtractBox(b, hole));
            }
            else next.Add(b);
        }
        if (!any) return false;

        set.Boxes = next;
        // Rebuilding from scratch, not editing: the children of the holder are
        // the current set of boxes, nothing else.
        for (int i = set.Holder.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(set.Holder.transform.GetChild(i).gameObject);
        foreach (var b in next)
        {
            var go = new GameObject(CarvePrefix) { layer = set.Holder.layer };
            go.transform.SetParent(set.Holder.transform, false);
            var box = go.AddComponent<BoxCollider>();
            box.center = b.Center.V3();
            box.size = b.Size.V3();
            box.sharedMaterial = set.Material;
        }
        // The original stays on until the first cut that produces pieces.
        if (set.Original != null && set.Original.enabled)
            set.Original.enabled = false;
        return true;
    }

    // --- warnings -------------------------------------------------------------

    /// <summary>Once per renderer or collider, so anything that keeps failing
    /// doesn't say so every time.</summary>
    private void Warn(nint key, string message)
    {
        // Keyed by native pointer: each renderer or collider warns at most once per scene, since
        // Reset clears the set.
        if (warned.Add(key)) log.Warning(message);
    }
}
