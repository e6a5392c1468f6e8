// Stand-in for the game's Direct3D 11 device, behind Mesh.GetNativeVertexBufferPtr / GetNativeIndexBufferPtr:
// COM objects in native memory (a pointer to a table of function pointers first, then a reference count), one
// device, one immediate context and buffers holding their bytes. Only the vtable slots the mod calls are filled
// (x64 D3D11 ABI). Live (stand-in only) counts the references handed out that were not released yet.
using System.Runtime.InteropServices;

public static unsafe class D3D11
{
    private const int InvalidArg = unchecked((int)0x80070057);
    private const uint UsageStaging = 3, CpuAccessRead = 0x20000, MapRead = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct BufferDesc
    {
        public uint ByteWidth, Usage, BindFlags, CpuAccessFlags, MiscFlags, StructureByteStride;
    }

    // D3D11_MAPPED_SUBRESOURCE
    private struct Mapped
    {
        public byte* Data;
        public uint RowPitch, DepthPitch;
    }

    // The native object behind every interface pointer.
    private struct Com
    {
        public void** Vtbl;
        public int Refs;
        public BufferDesc Desc;
        public byte* Data;
    }

    /// <summary>References got or made through the interfaces (AddRef, GetDevice, GetImmediateContext,
    /// CreateBuffer) and not released yet. The engine's own references (a mesh's buffers) don't count.</summary>
    public static int Live;

    private static readonly Com* device, context;
    private static readonly void** buffer;

    static D3D11()
    {
        var t = Table(41);
        t[3] = (delegate* unmanaged<Com*, BufferDesc*, void*, Com**, int>)&CreateBuffer;
        t[40] = (delegate* unmanaged<Com*, Com**, void>)&GetImmediateContext;
        device = New(t, 0);
        t = Table(48);
        t[14] = (delegate* unmanaged<Com*, Com*, uint, uint, uint, Mapped*, int>)&Map;
        t[15] = (delegate* unmanaged<Com*, Com*, uint, void>)&Unmap;
        t[47] = (delegate* unmanaged<Com*, Com*, Com*, void>)&CopyResource;
        context = New(t, 0);
        buffer = Table(11);
        buffer[3] = (delegate* unmanaged<Com*, Com**, void>)&GetDevice;
        buffer[10] = (delegate* unmanaged<Com*, BufferDesc*, void>)&GetDesc;
    }

    // A vtable: IUnknown's AddRef and Release, the other slots for the caller to fill.
    private static void** Table(int slots)
    {
        var t = (void**)NativeMemory.AllocZeroed((nuint)(slots * sizeof(void*)));
        t[1] = (delegate* unmanaged<Com*, uint>)&AddRef;
        t[2] = (delegate* unmanaged<Com*, uint>)&Release;
        return t;
    }

    private static Com* New(void** vtbl, uint bytes)
    {
        var c = (Com*)NativeMemory.AllocZeroed((nuint)sizeof(Com));
        c->Vtbl = vtbl;
        c->Refs = 1;
        c->Desc.ByteWidth = bytes;
        c->Data = (byte*)NativeMemory.AllocZeroed(Math.Max(1, bytes));
        return c;
    }

    /// <summary>A default-usage buffer holding the bytes, with one reference owned by the engine.</summary>
    internal static IntPtr NewBuffer(byte[] bytes, uint bindFlags)
    {
        var c = New(buffer, (uint)bytes.Length);
        c->Desc.BindFlags = bindFlags;
        bytes.CopyTo(new Span<byte>(c->Data, bytes.Length));
        return (IntPtr)c;
    }

    /// <summary>The engine drops its own reference.</summary>
    internal static void Drop(IntPtr com)
    {
        if (com != IntPtr.Zero) Free((Com*)com);
    }

    private static uint Free(Com* c)
    {
        var left = Interlocked.Decrement(ref c->Refs);
        if (left == 0)
        {
            NativeMemory.Free(c->Data);
            NativeMemory.Free(c);
        }
        return (uint)left;
    }

    private static Com* Ref(Com* c)
    {
        Interlocked.Increment(ref Live);
        Interlocked.Increment(ref c->Refs);
        return c;
    }

    [UnmanagedCallersOnly]
    private static uint AddRef(Com* c) => (uint)Ref(c)->Refs;

    [UnmanagedCallersOnly]
    private static uint Release(Com* c)
    {
        Interlocked.Decrement(ref Live);
        return Free(c);
    }

    [UnmanagedCallersOnly]
    private static void GetDevice(Com* c, Com** d) => *d = Ref(device);

    [UnmanagedCallersOnly]
    private static void GetDesc(Com* c, BufferDesc* desc) => *desc = c->Desc;

    [UnmanagedCallersOnly]
    private static void GetImmediateContext(Com* c, Com** ctx) => *ctx = Ref(context);

    [UnmanagedCallersOnly]
    private static int CreateBuffer(Com* d, BufferDesc* desc, void* initialData, Com** made)
    {
        if (desc->ByteWidth == 0) return InvalidArg;
        var c = New(buffer, desc->ByteWidth);
        c->Desc = *desc;
        // D3D11_SUBRESOURCE_DATA starts with pSysMem
        if (initialData != null) Buffer.MemoryCopy(*(void**)initialData, c->Data, desc->ByteWidth, desc->ByteWidth);
        Interlocked.Increment(ref Live);
        *made = c;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static int Map(Com* ctx, Com* r, uint sub, uint type, uint flags, Mapped* mapped)
    {
        if (r->Desc.Usage != UsageStaging || (r->Desc.CpuAccessFlags & CpuAccessRead) == 0 || type != MapRead || sub != 0)
            return InvalidArg;
        *mapped = new Mapped { Data = r->Data, RowPitch = r->Desc.ByteWidth, DepthPitch = r->Desc.ByteWidth };
        return 0;
    }

    [UnmanagedCallersOnly]
    private static void Unmap(Com* ctx, Com* r, uint sub) { } // the bytes stay where they are

    [UnmanagedCallersOnly]
    private static void CopyResource(Com* ctx, Com* dst, Com* src)
    {
        if (dst->Desc.ByteWidth == src->Desc.ByteWidth)
            Buffer.MemoryCopy(src->Data, dst->Data, dst->Desc.ByteWidth, src->Desc.ByteWidth);
    }
}
