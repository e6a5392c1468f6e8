// Stand-in for Unity's rendering API as the IL2CPP game exposes it: meshes (with their GPU buffers on the stand-in
// Direct3D 11 device), mesh filters and renderers, static batching, LOD groups, materials, shaders, textures, the
// plugin-event queue of the render thread, and SystemInfo. Nothing is drawn.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's mesh, renderer, material, texture and static-batching classes with managed
    /// arrays and dictionaries. A mesh builds its Direct3D 11 vertex and index buffers through
    /// D3D11 only when a native pointer is asked for, and drops them whenever its data changes.
    /// StaticBatchingUtility.Combine merges the readable meshes under a root into one combined Mesh
    /// and marks each renderer as batched. GL.IssuePluginEvent only queues its callbacks until
    /// RunPluginEvents runs them.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class Mesh : Object
    {
        private sealed class Sub
        {
            public int[] Tris = [];
            public int Base;
            public Bounds Bounds;
        }

        private Vector3[] verts = [], norms = [];
        private Vector4[] tans = [];
        private Color[] cols = [];
        private readonly Vector2[][] uvs = [[], [], [], []];
        private List<Sub> subs = [new()];
        private IndexFormat format;
        private IntPtr vb, ib;

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new());
                Changed();
            }
        }
        public IndexFormat indexFormat { get => format; set { format = value; Changed(); } }

        // An unreadable mesh gives the CPU empty arrays, as Unity does.
        private Il2CppStructArray<T> Get<T>(T[] a) where T : unmanaged => isReadable ? a : Array.Empty<T>();
        private T[] Set<T>(Il2CppStructArray<T> a) where T : unmanaged
        {
            Changed();
            return a?.ToArray() ?? [];
        }

        public Il2CppStructArray<Vector3> vertices { get => Get(verts); set => verts = Set(value); }
        public Il2CppStructArray<Vector3> normals { get => Get(norms); set => norms = Set(value); }
        public Il2CppStructArray<Vector4> tangents { get => Get(tans); set => tans = Set(value); }
        public Il2CppStructArray<Color> colors { get => Get(cols); set => cols = Set(value); }
        public Il2CppStructArray<Vector2> uv { get => Get(uvs[0]); set => uvs[0] = Set(value); }
        public Il2CppStructArray<Vector2> uv2 { get => Get(uvs[1]); set => uvs[1] = Set(value); }
        public Il2CppStructArray<Vector2> uv3 { get => Get(uvs[2]); set => uvs[2] = Set(value); }
        public Il2CppStructArray<Vector2> uv4 { get => Get(uvs[3]); set => uvs[3] = Set(value); }

        /// <summary>Every submesh's triangles, one after another; setting makes a single submesh.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => Get(subs.SelectMany(s => s.Tris.Select(i => i + s.Base)).ToArray());
            set
            {
                subs = [new()];
                SetTriangles(value, 0);
            }
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var s = subs[submesh];
            s.Tris = Set(triangles);
            s.Base = baseVertex;
            s.Bounds = Around(s.Tris.Select(i => i + baseVertex));
            if (calculateBounds) bounds = Around(Enumerable.Range(0, verts.Length));
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => Get(subs[submesh].Tris.Select(i => i + subs[submesh].Base).ToArray());

        public SubMeshDescriptor GetSubMesh(int index) => new()
        {
            indexStart = subs.Take(index).Sum(s => s.Tris.Length),
            indexCount = subs[index].Tris.Length,
            baseVertex = subs[index].Base,
            topology = MeshTopology.Triangles,
            _bounds_k__BackingField = subs[index].Bounds,
        };

        public void RecalculateBounds()
        {
            bounds = Around(Enumerable.Range(0, verts.Length));
            foreach (var s in subs) s.Bounds = Around(s.Tris.Select(i => i + s.Base));
        }

        private Bounds Around(IEnumerable<int> indices)
        {
            Vector3? lo = null, hi = null;
            foreach (var i in indices)
            {
                var v = verts[i];
                lo = lo == null ? v : Vector3.Min(lo.Value, v);
                hi = hi == null ? v : Vector3.Max(hi.Value, v);
            }
            return lo == null ? default : new Bounds((lo.Value + hi.Value) * 0.5f, hi.Value - lo.Value);
        }

        public void Clear()
        {
            verts = norms = [];
            tans = [];
            cols = [];
            for (var i = 0; i < 4; i++) uvs[i] = [];
            subs = [new()];
            bounds = default;
            Changed();
        }

        public void MarkDynamic() { } // only a hint to the driver

        /// <summary>Unity's own: with markNoLongerReadable the CPU copy goes, only the GPU buffers stay.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Unity frees the CPU copy at this point, but this stub keeps every array and only
            // hides it from the public getters. LocalTriangles and the GPU buffer builders still
            // read the arrays afterwards.
            if (markNoLongerReadable) isReadable = false;
        }

        /// <summary>Every triangle in mesh space, readable or not: what the physics engine gets.</summary>
        internal List<(Vector3 A, Vector3 B, Vector3 C)> LocalTriangles()
        {
            var list = new List<(Vector3, Vector3, Vector3)>();
            foreach (var s in subs)
                for (var i = 0; i + 2 < s.Tris.Length; i += 3)
                    list.Add((verts[s.Tris[i] + s.Base], verts[s.Tris[i + 1] + s.Base], verts[s.Tris[i + 2] + s.Base]));
            return list;
        }

        // --- the GPU side: one vertex stream, the attributes the mesh has in VertexAttribute order ---

        private Array Data(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => verts,
            VertexAttribute.Normal => norms,
            VertexAttribute.Tangent => tans,
            VertexAttribute.Color => cols,
            _ => uvs[a - VertexAttribute.TexCoord0],
        };

        private int Size(VertexAttribute a) => HasVertexAttribute(a) ? GetVertexAttributeDimension(a) * (a == VertexAttribute.Color ? 1 : 4) : 0;

        public bool HasVertexAttribute(VertexAttribute a) => a <= VertexAttribute.TexCoord3 && Data(a).Length > 0;
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute a) =>
            HasVertexAttribute(a) ? Enumerable.Range(0, (int)a).Sum(i => Size((VertexAttribute)i)) : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) =>
            a == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => a switch
        {
            VertexAttribute.Position or VertexAttribute.Normal => 3,
            VertexAttribute.Tangent or VertexAttribute.Color => 4,
            _ => 2,
        };
        public int GetVertexBufferStride(int stream) => stream == 0 ? Enumerable.Range(0, 8).Sum(i => Size((VertexAttribute)i)) : 0;

        public IntPtr GetNativeVertexBufferPtr(int index)
        {
            if (index != 0 || verts.Length == 0) return IntPtr.Zero;
            if (vb == IntPtr.Zero)
            {
                var stride = GetVertexBufferStride(0);
                var b = new byte[verts.Length * stride];
                for (var v = 0; v < verts.Length; v++)
                {
                    var at = v * stride;
                    for (var a = VertexAttribute.Position; a <= VertexAttribute.TexCoord3; a++)
                    {
                        if (!HasVertexAttribute(a)) continue;
                        var dst = b.AsSpan(at);
                        if (a == VertexAttribute.Color)
                        {
                            var c = v < cols.Length ? cols[v] : default;
                            dst[0] = Unorm(c.r); dst[1] = Unorm(c.g); dst[2] = Unorm(c.b); dst[3] = Unorm(c.a);
                        }
                        else
                        {
                            var data = Data(a);
                            if (v < data.Length) Bytes(data, v).CopyTo(dst);
                        }
                        at += Size(a);
                    }
                }
                vb = D3D11.NewBuffer(b, 1); // D3D11_BIND_VERTEX_BUFFER
            }
            return vb;
        }

        private static byte Unorm(float f) => (byte)MathF.Round(Math.Clamp(f, 0, 1) * 255);

        private static ReadOnlySpan<byte> Bytes(Array a, int i) => a switch
        {
            Vector3[] v => MemoryMarshal.AsBytes(v.AsSpan(i, 1)),
            Vector4[] v => MemoryMarshal.AsBytes(v.AsSpan(i, 1)),
            _ => MemoryMarshal.AsBytes(((Vector2[])a).AsSpan(i, 1)),
        };

        public IntPtr GetNativeIndexBufferPtr()
        {
            var all = subs.SelectMany(s => s.Tris).ToArray();
            if (all.Length == 0) return IntPtr.Zero;
            if (ib == IntPtr.Zero)
                ib = D3D11.NewBuffer(format == IndexFormat.UInt32
                    ? MemoryMarshal.AsBytes(all.AsSpan()).ToArray()
                    : MemoryMarshal.AsBytes(all.Select(i => (ushort)i).ToArray().AsSpan()).ToArray(), 2); // D3D11_BIND_INDEX_BUFFER
            return ib;
        }

        // New data: the old GPU buffers go, new ones are made on the next Get...Ptr.
        private void Changed()
        {
            D3D11.Drop(vb);
            D3D11.Drop(ib);
            vb = ib = IntPtr.Zero;
        }

        /// <summary>The combined mesh of a static batch: the parts' vertices in root space, one submesh per
        /// part material, each with its own base vertex.</summary>
        internal static Mesh Combine(List<(Mesh Mesh, Matrix4x4 ToRoot, int Materials)> parts)
        {
            var m = new Mesh { subs = [] };
            int n = parts.Sum(p => p.Mesh.vertexCount);
            if (n > 65535) m.format = IndexFormat.UInt32;
            bool Any(Func<Mesh, Array> f) => parts.Any(p => f(p.Mesh).Length > 0);
            var (vs, ns, ts, cs) = (new List<Vector3>(), Any(x => x.norms) ? new List<Vector3>() : null,
                                    Any(x => x.tans) ? new List<Vector4>() : null, Any(x => x.cols) ? new List<Color>() : null);
            var us = Enumerable.Range(0, 4).Select(c => Any(x => x.uvs[c]) ? new List<Vector2>() : null).ToArray();
            foreach (var (src, toRoot, materials) in parts)
            {
                var first = vs.Count;
                for (var i = 0; i < src.vertexCount; i++)
                {
                    vs.Add(toRoot.MultiplyPoint3x4(src.verts[i]));
                    ns?.Add(i < src.norms.Length ? toRoot.MultiplyVector(src.norms[i]).normalized : default);
                    if (ts != null)
                    {
                        var t = i < src.tans.Length ? src.tans[i] : default;
                        var d = toRoot.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        ts.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    cs?.Add(i < src.cols.Length ? src.cols[i] : default);
                    for (var c = 0; c < 4; c++) us[c]?.Add(i < src.uvs[c].Length ? src.uvs[c][i] : default);
                }
                for (var k = 0; k < materials; k++)
                    m.subs.Add(new Sub { Tris = src.subs[Math.Min(k, src.subs.Count - 1)].Tris, Base = first });
            }
            m.verts = vs.ToArray();
            m.norms = ns?.ToArray() ?? [];
            m.tans = ts?.ToArray() ?? [];
            m.cols = cs?.ToArray() ?? [];
            for (var c = 0; c < 4; c++) m.uvs[c] = us[c]?.ToArray() ?? [];
            m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock : Il2CppObjectBase
    {
        internal Dictionary<string, Color> Colors = new();

        public void SetColor(string name, Color value) => Colors[name] = value;
        public Color GetColor(string name) => Colors.GetValueOrDefault(name);
    }

    public class Renderer : Component
    {
        private Material[] materials = [];
        private Material instance;
        private Bounds batchedBounds;
        private Dictionary<string, Color> block = new();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = [value];
                else materials[0] = value;
            }
        }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value?.ToArray() ?? [];
        }

        /// <summary>The renderer's own copy of its shared material, made on first get.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial == null) return null;
                if (instance == null || instance != sharedMaterial)
                    sharedMaterial = instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return instance;
            }
            set => sharedMaterial = instance = value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>The mesh's bounds in world space; in a static batch, the part's as it was batched.</summary>
        public Bounds bounds
        {
            get
            {
                if (isPartOfStaticBatch) return batchedBounds;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : World(mesh.bounds, localToWorldMatrix);
            }
        }

        internal static Bounds World(Bounds b, Matrix4x4 m)
        {
            var r = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
            for (var i = 1; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? b.max.x : b.min.x,
                    (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z)));
            return r;
        }

        public bool isPartOfStaticBatch { get; private set; }
        public Transform staticBatchRootTransform { get; set; }
        public int subMeshStartIndex { get; private set; }

        internal void Batch(Transform root, int first)
        {
            batchedBounds = bounds;
            isPartOfStaticBatch = true;
            staticBatchRootTransform = root;
            subMeshStartIndex = first;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new(1, 1, 0, 0);

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Colors = new(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.Colors);
    }

    public class MeshRenderer : Renderer { }

    public class LOD : Il2CppObjectBase
    {
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers;

        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        internal LOD Copy() => new(screenRelativeTransitionHeight, renderers?.ToArray());
    }

    public class LODGroup : Component
    {
        private LOD[] lods = [];

        public Il2CppReferenceArray<LOD> GetLODs() => lods.Select(l => l.Copy()).ToArray();
        public void SetLODs(Il2CppReferenceArray<LOD> lods) => this.lods = lods.Select(l => l.Copy()).ToArray();
    }

    public static class StaticBatchingUtility
    {
        /// <summary>Unity's own: every mesh renderer under the root drawn from one shared, unreadable mesh in the
        /// root's space, one submesh per renderer material.</summary>
        public static void Combine(GameObject staticBatchRoot)
        {
            var root = staticBatchRoot.transform;
            var parts = new List<(Mesh, Matrix4x4, int)>();
            var batched = new List<(MeshRenderer, MeshFilter, int)>();
            var next = 0;
            foreach (var r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable || r.isPartOfStaticBatch) continue;
                var count = Math.Max(1, r.sharedMaterials.Length);
                parts.Add((filter.sharedMesh, root.worldToLocalMatrix * r.localToWorldMatrix, count));
                batched.Add((r, filter, next));
                next += count;
            }
            if (parts.Count == 0) return;
            // Unity splits a static batch into several combined meshes once one would pass about
            // 64,000 vertices. This stub always makes a single mesh and moves to 32-bit indices
            // above 65535 vertices.
            var mesh = Mesh.Combine(parts);
            mesh.name = "Combined Mesh (root: " + staticBatchRoot.name + ")";
            mesh.UploadMeshData(true);
            foreach (var (r, filter, first) in batched)
            {
                r.Batch(root, first);
                filter.sharedMesh = mesh;
            }
        }
    }

    public class Shader : Object
    {
        /// <summary>Stand-in only: the shaders the game has loaded, by name, with their property names.</summary>
        public static readonly Dictionary<string, string[]> Available = new()
        {
            ["SLZ/LitMAS/LitMAS Standard"] = ["_BaseMap", "_BaseColor", "_Color", "_MetallicGlossMap", "_BumpMap", "_Emission",
                "_EmissionMap", "_EmissionColor", "_Surface", "_BlendSrc", "_BlendDst", "_ZWrite"],
            ["SLZ/Mod2x"] = ["_MainTex", "_Color", "_Multiplier", "_alpha", "_AlphaCutoff", "_OffsetFactor", "_OffsetUnits"],
            ["Universal Render Pipeline/Lit"] = ["_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Smoothness", "_Metallic",
                "_MetallicGlossMap", "_SpecularHighlights", "_EnvironmentReflections", "_BumpMap", "_OcclusionMap",
                "_EmissionMap", "_EmissionColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite"],
            ["Universal Render Pipeline/Simple Lit"] = ["_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Smoothness",
                "_SpecColor", "_SpecGlossMap", "_SpecularHighlights", "_BumpMap", "_EmissionMap", "_EmissionColor",
                "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite"],
            ["Universal Render Pipeline/Unlit"] = ["_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Surface", "_SrcBlend",
                "_DstBlend", "_ZWrite"],
        };
        private static readonly Dictionary<string, Shader> loaded = new();

        internal string[] Properties;

        private Shader() { }

        public static Shader Find(string name)
        {
            if (!Available.TryGetValue(name, out var properties)) return null;
            if (!loaded.TryGetValue(name, out var s) || s.Properties != properties)
                loaded[name] = s = new Shader { name = name, Properties = properties };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        private int queue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new(source.values);
            keywords = new(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// With no queue set, Unity reports the shader's own render queue, while this stub always
        /// gives 2000 whatever the shader is.
        /// </summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }

        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);

        private T Value<T>(string name) => values.TryGetValue(name, out var v) ? (T)v : default;

        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Value<float>(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Value<Color>(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Value<Texture>(name);
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        private string Main => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Texture mainTexture { get => GetTexture(Main); set => SetTexture(Main, value); }
        private string Tint => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(Tint); set => SetColor(Tint, value); }
    }

    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>An RGBA32 texture: its pixels are kept, bottom row first.</summary>
    public class Texture2D : Texture
    {
        private readonly byte[] pixels;

        /// <summary>
        /// The format and mip-chain arguments are ignored, so every texture holds 4 bytes a pixel
        /// with no mipmaps. Unity sizes the data by the format and adds mip levels when mipChain is
        /// true, which also changes how much LoadRawTextureData expects.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public void LoadRawTextureData(Il2CppStructArray<byte> data) =>
            LoadRawTextureData(IntPtr.Add(data.Pointer, 4 * IntPtr.Size), data.Length);

        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size < pixels.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Marshal.Copy(data, pixels, 0, pixels.Length);
        }

        public void Apply() { } // uploads to the GPU: nothing draws here

        public void SetPixel(int x, int y, Color color)
        {
            var at = (y * width + x) * 4;
            pixels[at] = Unorm(color.r);
            pixels[at + 1] = Unorm(color.g);
            pixels[at + 2] = Unorm(color.b);
            pixels[at + 3] = Unorm(color.a);
        }

        private static byte Unorm(float f) => (byte)MathF.Round(Math.Clamp(f, 0, 1) * 255);

        public Color GetPixel(int x, int y)
        {
            var at = (y * width + x) * 4;
            return new Color(pixels[at] / 255f, pixels[at + 1] / 255f, pixels[at + 2] / 255f, pixels[at + 3] / 255f);
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            var a = new Il2CppStructArray<Color32>(width * height);
            for (var i = 0; i < a.Length; i++)
                a[i] = new Color32(pixels[4 * i], pixels[4 * i + 1], pixels[4 * i + 2], pixels[4 * i + 3]);
            return a;
        }
    }

    public static class GL
    {
        private static readonly Queue<(IntPtr Callback, int EventId)> events = new();

        /// <summary>Queued for the render thread, which runs it at the end of the frame.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventId)
        {
            lock (events) events.Enqueue((callback, eventId));
        }

        /// <summary>Stand-in only: the render thread's turn, running the queued plugin events.</summary>
        public static unsafe void RunPluginEvents()
        {
            while (true)
            {
                (IntPtr Callback, int EventId) e;
                lock (events)
                    if (!events.TryDequeue(out e)) return;
                ((delegate* unmanaged<int, void>)e.Callback)(e.EventId);
            }
        }
    }

    public static class SystemInfo
    {
        /// <summary>Settable (stand-in only), so a test can be on another graphics API.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21 }

    public struct SubMeshDescriptor
    {
        public Bounds _bounds_k__BackingField;
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}
