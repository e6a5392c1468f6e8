using System;
using System.Runtime.InteropServices;

namespace Bonecraft;

internal static partial class GpuRead
{
    /// <summary>
    /// The bytes of a D3D11 buffer: copied into a staging buffer the CPU may read, then mapped.
    /// Runs on the render thread. Every interface got or made here is released, also on failure.
    /// </summary>
    private static unsafe byte[] Copy(nint buffer)
    {
        nint device = 0, context = 0, staging = 0;
        try
        {
            ((delegate* unmanaged<nint, nint*, void>)Slot(buffer, GetDevice))(buffer, &device);
            if (device == 0) throw new InvalidOperationException("the buffer has no device");
            BufferDesc desc;
            ((delegate* unmanaged<nint, BufferDesc*, void>)Slot(buffer, BufferGetDesc))(buffer, &desc);
            // Same size, nothing bound, readable by the CPU.
            var want = new BufferDesc { ByteWidth = desc.ByteWidth, Usage = UsageStaging, CpuAccessFlags = CpuAccessRead };
            int hr = ((delegate* unmanaged<nint, BufferDesc*, void*, nint*, int>)Slot(device, CreateBuffer))(device, &want, null, &staging);
            if (hr < 0 || staging == 0) throw new InvalidOperationException($"CreateBuffer failed (0x{hr:X8})");
            ((delegate* unmanaged<nint, nint*, void>)Slot(device, GetImmediateContext))(device, &context);
            ((delegate* unmanaged<nint, nint, nint, void>)Slot(context, CopyResource))(context, staging, buffer);
            Mapped mapped;
            hr = ((delegate* unmanaged<nint, nint, uint, uint, uint, Mapped*, int>)Slot(context, Map))(context, staging, 0, MapRead, 0, &mapped);
            if (hr < 0) throw new InvalidOperationException($"Map failed (0x{hr:X8})");
            var data = new byte[desc.ByteWidth];
            try { Marshal.Copy(mapped.Data, data, 0, data.Length); }
            finally { ((delegate* unmanaged<nint, nint, uint, void>)Slot(context, Unmap))(context, staging, 0); }
            return data;
        }
        finally
        {
            Free(staging);
            Free(context);
            Free(device);
        }
    }

    private static unsafe void Free(nint com)
    {
        if (com != 0) ((delegate* unmanaged<nint, uint>)Slot(com, Release))(com);
    }
}
