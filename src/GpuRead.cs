using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bonecraft;

/// <summary>
/// Gets the contents of a D3D11 buffer back from the GPU.
///
/// The copy runs on the render thread, reached through a plugin event, so
/// the game's thread only queues a request and later picks up the bytes
/// once the job is marked done.
/// </summary>
internal static partial class GpuRead
{
    /// <summary>
    /// Done is volatile and set last. Read Data or Error only after seeing it true.
    /// </summary>
    public sealed class Job
    {
        public nint Buffer;
        public byte[]? Data;
        public string? Error;
        public volatile bool Done;
    }

    // ID3D11Device / ID3D11DeviceContext vtable slots
    private const int Release = 2;
    private const int GetDevice = 3;
    private const int BufferGetDesc = 10;
    private const int CreateBuffer = 3;
    private const int GetImmediateContext = 40;
    private const int Map = 14;
    private const int Unmap = 15;
    private const int CopyResource = 47;

    /// <summary>
    /// D3D11_USAGE_STAGING, D3D11_CPU_ACCESS_READ and D3D11_MAP_READ.
    /// </summary>
    private const uint UsageStaging = 3;
    private const uint CpuAccessRead = 0x20000;
    private const uint MapRead = 1;

    // D3D11_BUFFER_DESC, 24 bytes, sequential.
    [StructLayout(LayoutKind.Sequential)]
    private struct BufferDesc
    {
        public uint ByteWidth, Usage, BindFlags, CpuAccessFlags;
        public uint MiscFlags, StructureByteStride;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Mapped
    {
        public nint Data;
        public uint RowPitch, DepthPitch;
    }

    public static bool Supported => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11;

    /// <summary>Starts reading the contents of a D3D11 buffer. A request for the same
    /// buffer within five seconds gets the earlier job back, unless that one failed.</summary>
    public static Job Request(nint d3dBuffer)
    {
        var job = new Job { Buffer = d3dBuffer };
        if (d3dBuffer == 0) { job.Error = "no GPU buffer"; job.Done = true; return job; }
        // A job that is still pending is also handed back, so callers share one copy.
        if (recent.TryGetValue(d3dBuffer, out var prior) && Time.unscaledTime - prior.t < 5f
            && prior.job.Error == null)
            return prior.job;
        // Entries past their five seconds answer no request, so they go with their bytes.
        foreach (var (b, r) in recent)
            if (Time.unscaledTime - r.t >= 5f) recent.Remove(b);
        recent[d3dBuffer] = (job, Time.unscaledTime);
        queue.Enqueue(job);
        // Clearing issued lets the next Pump issue an event for this job.
        issued = false;
        return job;
    }

    private static readonly ConcurrentQueue<Job> queue = new();
    private static readonly System.Collections.Generic.Dictionary<nint, (Job job, float t)> recent = new();
    /// <summary>
    /// Unmanaged entry point handed to GL.IssuePluginEvent. It is kept in a static so it is built
    /// once.
    /// </summary>
    private static readonly unsafe nint callback = (nint)(delegate* unmanaged<int, void>)&OnRenderThread;
    private static bool issued;

    /// <summary>Call once a frame. Issues the render-thread hand-off only when there is
    /// something to be read.</summary>
    public static void Pump()
    {
        if (!issued && !queue.IsEmpty)
        {
            issued = true;
            GL.IssuePluginEvent(callback, 0);
        }
    }

    /// <summary>Runs on the render thread.</summary>
    [UnmanagedCallersOnly]
    private static void OnRenderThread(int eventId)
    {
        // Cleared before draining, so a request queued during the drain gets a fresh event.
        issued = false;
        while (queue.TryDequeue(out var job))
        {
            try { job.Data = Copy(job.Buffer); }
            catch (Exception e) { job.Error = e.Message; }
            // Set after Data or Error, so the game thread sees them once Done is true.
            job.Done = true;
        }
    }

    // the COM vtable entry at the given slot
    private static unsafe void* Slot(nint com, int index) =>
        *(void**)(*(nint*)com + index * sizeof(void*));
}
