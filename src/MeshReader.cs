/*
 * Recovers a mesh's geometry into a MeshCopy by one of two paths. ReadCpu takes positions and
 * triangles straight from the Mesh API. BeginGpu records where each vertex attribute sits in the
 * mesh's vertex streams, requests copies of those GPU buffers and of the index buffer through
 * GpuRead, and returns a PendingRead; the caller waits until Done is true, then calls Finish,
 * which decodes the raw bytes vertex by vertex. Both paths end by setting Bounds from the W of
 * each vertex and by capturing the original triangles.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Bonecraft.Geo;
using Object = UnityEngine.Object;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Bonecraft;

/// <summary>
/// Gets a mesh asset's vertex data back. Every mesh argument travels with the matrix that takes its
/// own vertices to world space.
/// </summary>
internal static class MeshReader
{
    /// <summary>
    /// The position of each attribute here is the slot in Layout: Finish and Decode read slots 1 to
    /// 3 as normals, tangents and colors, and 4 onwards as UV channels 0 to 3.
    /// </summary>
    private static readonly VertexAttribute[] Attributes =
        [VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
         VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3];

    internal sealed class PendingRead
    {
        public Matrix4x4 ToWorld;
        public int VertexCount;
        public bool Wide;
        public readonly (bool On, int Stream, int Offset, VertexAttributeFormat Format, int Dimension)[] Layout =
            new (bool, int, int, VertexAttributeFormat, int)[Attributes.Length];

        /// <summary>
        /// Keyed by stream number; attributes that share a stream share one request.
        /// </summary>
        public readonly Dictionary<int, (GpuRead.Job Job, int Stride)> Streams = [];
        public GpuRead.Job Index;
        public readonly List<(int FirstIndex, int Count, int BaseVertex, bool Triangles)> Subs = [];

        /// <summary>
        /// True only when every vertex stream request and the index request have completed.
        /// </summary>
        public bool Done
        {
            get
            {
                foreach (var (job, _) in Streams.Values)
                    if (!job.Done)
                        return false;
                return Index.Done;
            }
        }

        public MeshCopy Finish()
        {
            var buffers = new Dictionary<int, (byte[] Data, int Stride)>();
            foreach (var (stream, (job, stride)) in Streams)
                buffers[stream] = (job.Data ?? throw new InvalidOperationException("vertex buffer: " + job.Error), stride);
            var indices = Index.Data ?? throw new InvalidOperationException("index buffer: " + Index.Error);

            var m = new MeshCopy
            {
                HasNormals = Layout[1].On,
                HasTangents = Layout[2].On,
                HasColors = Layout[3].On,
            };
            for (var ch = 0; ch < 4; ch++) m.HasUv[ch] = Layout[4 + ch].On;

            // Maps a source vertex number to its place in the copy, shared by all submeshes, so
            // each vertex is decoded once and only vertices some kept triangle uses are copied, in
            // order of first use.
            var map = new Dictionary<int, int>();
            var size = Wide ? 4 : 2;
            foreach (var sub in Subs)
            {
                var dest = new List<int>(sub.Count);
                m.Subs.Add(dest);
                // A submesh that isn't a triangle list still gets an empty list, so submesh
                // numbers stay aligned with the source.
                if (!sub.Triangles) continue;

                for (var i = 0; i < sub.Count; i++)
                {
                    var p = (sub.FirstIndex + i) * size;
                    // Reading stops at the end of the fetched index buffer rather than throwing.
                    if (p + size > indices.Length) break;
                    var v = (int)(Wide ? BitConverter.ToUInt32(indices, p) : BitConverter.ToUInt16(indices, p)) +
                            sub.BaseVertex;
                    // A stray index drops its whole triangle, so the triangles after it keep their corners.
                    if (v < 0 || v >= VertexCount) { dest.RemoveRange(dest.Count - i % 3, i % 3); i += 2 - i % 3; continue; }
                    if (!map.TryGetValue(v, out var dst))
                    {
                        dst = m.V.Count;
                        map[v] = dst;
                        m.V.Add(Decode(v, Layout, buffers, in ToWorld));
                    }
                    dest.Add(dst);
                }
                // Trims a trailing partial triangle, such as one cut short by the end of the index
                // buffer.
                dest.RemoveRange(dest.Count - dest.Count % 3, dest.Count % 3);
            }

            var expected = 0;
            var got = 0;
            foreach (var s in Subs) expected += s.Triangles ? s.Count / 3 : 0;
            foreach (var s in m.Subs) got += s.Count / 3;
            // More than a tenth of the triangles lost fails the read: with 1000 expected, 900 pass
            // and 899 throw; integer division makes 15 expected need 13.
            if (got < expected * 9 / 10) throw new InvalidOperationException($"partial read: {got} of {expected} triangles");

            m.Bounds = Box.Around(Positions(m));
            m.CaptureOriginal();
            return m;
        }
    }

    /// <summary>
    /// Only submeshes firstSub to firstSub + subCount - 1 are read, clipped to those the mesh has.
    /// </summary>
    public static PendingRead BeginGpu(Mesh mesh, in Matrix4x4 toWorld, int firstSub, int subCount)
    {
        if (!GpuRead.Supported)
            throw new InvalidOperationException("mesh readback needs Direct3D 11");
        var p = new PendingRead { ToWorld = toWorld, VertexCount = mesh.vertexCount, Wide = mesh.indexFormat == IndexFormat.UInt32 };

        for (var i = 0; i < Attributes.Length; i++)
        {
            var a = Attributes[i];
            if (!mesh.HasVertexAttribute(a)) continue;
            var stream = mesh.GetVertexAttributeStream(a);
            p.Layout[i] = (true, stream, mesh.GetVertexAttributeOffset(a),
                mesh.GetVertexAttributeFormat(a), mesh.GetVertexAttributeDimension(a));
            if (!p.Streams.ContainsKey(stream))
                p.Streams[stream] = (GpuRead.Request(mesh.GetNativeVertexBufferPtr(stream)),
                                     mesh.GetVertexBufferStride(stream));
        }
        // Positions are required; every other attribute is optional.
        if (!p.Layout[0].On) throw new InvalidOperationException("mesh has no positions");
        p.Index = GpuRead.Request(mesh.GetNativeIndexBufferPtr());
        for (var s = firstSub; s < firstSub + subCount && s < mesh.subMeshCount; s++)
        {
            var d = mesh.GetSubMesh(s);
            p.Subs.Add((d.indexStart, d.indexCount, d.baseVertex, d.topology == MeshTopology.Triangles));
        }
        return p;
    }

    /// <summary>
    /// Takes positions and all submeshes' triangles only, so the copy has no normals, tangents,
    /// colors or UVs and Build uploads none.
    /// </summary>
    public static MeshCopy ReadCpu(Mesh mesh, in Matrix4x4 toWorld)
    {
        var m = new MeshCopy();
        var vs = mesh.vertices;
        for (var i = 0; i < vs.Length; i++)
        {
            var l = U.N3(vs[i]);
            m.V.Add(new Vtx { L = l, W = U.Point(in toWorld, l) });
        }
        for (var s = 0; s < mesh.subMeshCount; s++)
        {
            var tris = mesh.GetTriangles(s);
            var dst = new List<int>(tris.Length);
            for (var i = 0; i < tris.Length; i++) dst.Add(tris[i]);
            m.Subs.Add(dst);
        }
        m.Bounds = Box.Around(Positions(m));
        m.CaptureOriginal();
        return m;
    }

    private static IEnumerable<Vector3> Positions(MeshCopy c)
    {
        foreach (var v in c.V) yield return v.W;
    }

    /// <summary>
    /// Bytes per component: 32-bit formats take 4, 16-bit ones 2, and every other format is read as
    /// 1 byte.
    /// </summary>
    private static int ComponentBytes(VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 or VertexAttributeFormat.Float32 => 4,
        VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16
            or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
        _ => 1,
    };

    private static Vtx Decode(int index, (bool On, int Stream, int Offset, VertexAttributeFormat Format, int Dimension)[] layout,
        Dictionary<int, (byte[] Data, int Stride)> streams, in Matrix4x4 toWorld)
    {
        // Colors default to opaque white for meshes that have no color stream.
        var v = new Vtx { C = Vector4.One };
        for (var i = 0; i < layout.Length; i++)
        {
            var lay = layout[i];
            if (!lay.On) continue;
            var (data, stride) = streams[lay.Stream];
            // Byte offset of the attribute: with stride 32 and offset 12, vertex 10 starts at 332.
            var at = index * stride + lay.Offset;
            // An attribute that would run past the fetched data is skipped, leaving its default.
            if (at + ComponentBytes(lay.Format) * lay.Dimension > data.Length) continue;
            var f = Read(data, at, lay.Format, lay.Dimension);
            switch (i)
            {
                case 0:
                    v.L = new Vector3(f.X, f.Y, f.Z);
                    v.W = U.Point(in toWorld, v.L);
                    break;
                case 1:
                    v.N = new Vector3(f.X, f.Y, f.Z);
                    break;
                case 2:
                    v.T = f;
                    break;
                case 3:
                    // Colors with fewer than four components get alpha 1.
                    v.C = lay.Dimension < 4 ? new Vector4(f.X, f.Y, f.Z, 1) : f;
                    break;
                case 4: v.U0 = new Vector2(f.X, f.Y); break;
                case 5: v.U1 = new Vector2(f.X, f.Y); break;
                case 6: v.U2 = new Vector2(f.X, f.Y); break;
                default: v.U3 = new Vector2(f.X, f.Y); break;
            }
        }
        return v;
    }

    private static Vector4 Read(byte[] d, int at, VertexAttributeFormat f, int dim)
    {
        Span<float> x = stackalloc float[4];
        // Up to four components are read; integer formats come back as plain numbers, without
        // scaling.
        for (var i = 0; i < dim && i < 4; i++)
        {
            var o = at + i * ComponentBytes(f);
            x[i] = f switch
            {
                VertexAttributeFormat.Float32 => BitConverter.ToSingle(d, o),
                VertexAttributeFormat.Float16 => (float)BitConverter.Int16BitsToHalf(BitConverter.ToInt16(d, o)),
                VertexAttributeFormat.UNorm8 => d[o] / 255f,
                VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)d[o] / 127f),
                VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(d, o) / 65535f,
                VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(d, o) / 32767f),
                VertexAttributeFormat.UInt8 => d[o],
                VertexAttributeFormat.SInt8 => (sbyte)d[o],
                VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(d, o),
                VertexAttributeFormat.SInt16 => BitConverter.ToInt16(d, o),
                VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(d, o),
                _ => BitConverter.ToInt32(d, o),
            };
        }
        return new Vector4(x[0], x[1], x[2], x[3]);
    }
}
