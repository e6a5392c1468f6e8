/*
 * Tests MeshReader.PendingRead.Finish on hand-built GPU read results, and BeginGpu on a real mesh.
 * Read builds a quad of four Float32 positions in stream 0 at 12 bytes a vertex, with 16- or
 * 32-bit indices. Submeshes are given as (start, count, base vertex, triangles) tuples. Finish
 * decodes each attribute by its format and stream, maps positions to world and splits the indices
 * per submesh.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Bonecraft.Tests;

public class MeshReaderTests
{
    /// <summary>
    /// Copies the values' raw bytes in machine byte order.
    /// </summary>
    static byte[] Bytes<T>(params T[] a) where T : unmanaged => MemoryMarshal.AsBytes(a.AsSpan()).ToArray();
    static GpuRead.Job Job(byte[] data) => new() { Data = data, Done = true };

    // Four Float32 positions in stream 0, indices 16 or 32 bits wide.
    static MeshReader.PendingRead Read(int[] indices, bool wide, params (int, int, int, bool)[] subs)
    {
        var p = new MeshReader.PendingRead
        {
            ToWorld = Matrix4x4.Identity,
            VertexCount = 4,
            Wide = wide,
            Index = Job(wide ? Bytes(indices) : Bytes(indices.Select(i => (ushort)i).ToArray())),
        };
        // Slot 0 is the position: present, stream, byte offset, format, dimension.
        p.Layout[0] = (true, 0, 0, VertexAttributeFormat.Float32, 3);
        p.Streams[0] = (Job(Bytes(0f, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0)), 12);
        p.Subs.AddRange(subs);
        return p;
    }

    [Fact]
    public void FinishDecodesEachFormatAcrossStreams()
    {
        var p = Read([0, 1, 2], false, (0, 3, 0, true));
        // Scale comes before the translation, so vertex 1 at (1, 0, 0) lands at (12, 0, 0).
        p.ToWorld = Matrix4x4.CreateScale(2) * Matrix4x4.CreateTranslation(10, 0, 0);
        var half = (Half)0.5f;
        // Stream 1, 14 bytes a vertex: Float16 normal, UNorm8 colour without alpha, SNorm16 uv.
        var s1 = new byte[14 * 4];
        // Offset 14 is vertex 1's first byte in this stream.
        Bytes(half, (Half)(-1f), half).CopyTo(s1, 14);
        // 255, 0 and 51 out of 255 read as 1, 0 and 0.2, and the absent alpha comes out as 1.
        Bytes((byte)255, (byte)0, (byte)51).CopyTo(s1, 14 + 6);
        // -32768 and 32767 map to the ends of the range, -1 and 1.
        Bytes((short)-32768, (short)32767).CopyTo(s1, 14 + 10);
        p.Streams[1] = (Job(s1), 14);
        // Slots 1, 3 and 4 follow Unity's attribute order: normal, colour, first uv.
        p.Layout[1] = (true, 1, 0, VertexAttributeFormat.Float16, 3);
        p.Layout[3] = (true, 1, 6, VertexAttributeFormat.UNorm8, 3);
        p.Layout[4] = (true, 1, 10, VertexAttributeFormat.SNorm16, 2);
        var m = p.Finish();
        Assert.True(m.HasNormals && m.HasColors && m.HasUv[0] && !m.HasTangents && !m.HasUv[1]);
        var v = m.V[1];
        Assert.Equal(new Vector3(1, 0, 0), v.L);
        Assert.Equal(new Vector3(12, 0, 0), v.W);
        Assert.Equal(new Vector3(0.5f, -1, 0.5f), v.N);
        Assert.Equal(new Vector4(1, 0, 0.2f, 1), v.C);
        Assert.Equal(new Vector2(-1, 1), v.U0);
    }

    [Fact]
    public void IndicesKeepSubmeshesShareVerticesAndDropStrays()
    {
        foreach (var wide in new[] { false, true })
        {
            // A lines submesh between two triangle ones; the last has base vertex 1, so its 3 names vertex 4.
            var m = Read([0, 1, 2, 2, 1, 3, 0, 1, 0, 1, 2, 1, 2, 3], wide,
                (0, 6, 0, true), (6, 2, 0, false), (8, 6, 1, true)).Finish();
            Assert.Equal(4, m.V.Count);
            Assert.Equal(new Vector3(1, 1, 0), m.V[3].W);
            // The lines submesh comes back empty. In the last submesh, 0 1 2 1 2 3 plus base 1
            // gives 1 2 3 2 3 4, and the triangle naming vertex 4 is dropped.
            Assert.Equal([[0, 1, 2, 2, 1, 3], [], [1, 2, 3]], m.Subs);
        }
    }

    [Fact]
    public void LostDataThrows()
    {
        int[] nine = [0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2];
        // 27 of the 30 requested indices still give nine triangles, while 24 give eight of ten and
        // throw.
        Assert.Equal(9, Read(nine, false, (0, 30, 0, true)).Finish().Subs[0].Count / 3);
        var e = Assert.Throws<InvalidOperationException>(() => Read(nine[..24], false, (0, 30, 0, true)).Finish());
        Assert.Contains("partial read: 8 of 10", e.Message);
        var p = Read([0, 1, 2], false, (0, 3, 0, true));
        p.Index = Job(null);
        Assert.Contains("index buffer", Assert.Throws<InvalidOperationException>(p.Finish).Message);
        p.Streams[0] = (Job(null), 12);
        // With both index and vertex data gone, the message names the vertex buffer.
        Assert.Contains("vertex buffer", Assert.Throws<InvalidOperationException>(p.Finish).Message);
    }

    [Fact]
    public void UnreadableMeshComesBackFromTheGpu()
    {
        var mesh = new Mesh
        {
            vertices = new[] { new UnityEngine.Vector3(0, 0, 0), new UnityEngine.Vector3(1, 0, 0), new UnityEngine.Vector3(0, 1, 0) },
            triangles = new[] { 0, 2, 1 },
        };
        // Marking the mesh no longer readable leaves only the GPU copy.
        mesh.UploadMeshData(true);
        var toWorld = Matrix4x4.CreateTranslation(5, 0, 0);
        Time.unscaledTime += 10; // no earlier job answers for a reused buffer address
        var p = MeshReader.BeginGpu(mesh, toWorld, 0, 1);
        GpuRead.Pump();
        GL.RunPluginEvents();
        var m = p.Finish();
        // Triangle 0 2 1 comes back in index order, shifted 5 along x.
        Assert.Equal([(new Vector3(5, 0, 0), new Vector3(5, 1, 0), new Vector3(6, 0, 0))], m.Original);
        Assert.Equal(0, D3D11.Live);

        // Any other graphics API is refused up front.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        try { Assert.Throws<InvalidOperationException>(() => MeshReader.BeginGpu(mesh, toWorld, 0, 1)); }
        finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11; }
    }
}
