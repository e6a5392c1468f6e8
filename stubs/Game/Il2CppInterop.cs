// Stand-in for Il2CppInterop, the bridge that lets managed mods use an IL2CPP game's objects: the base of every
// engine object (its native Pointer, TryCast), IL2CPP arrays laid out as the native runtime lays them out (four
// pointers of header, then the elements), and the class injector. Only the members the mod calls.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long next = 0x10000;

        /// <summary>Every object has its own non-zero native pointer.</summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Add(ref next, 16);

        protected Il2CppObjectBase() { }
        protected Il2CppObjectBase(IntPtr pointer) { if (pointer != IntPtr.Zero) Pointer = pointer; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: its header and elements live in native memory at Pointer.</summary>
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected const int Header = 4;
        public IntPtr Pointer { get; protected set; }
        public int Length { get; protected set; }
        public abstract T this[int index] { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public T[] ToArray() => this.ToList().ToArray();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size)
        {
            Length = (int)size;
            Pointer = Marshal.AllocHGlobal(Header * IntPtr.Size + Math.Max(1, Length) * Marshal.SizeOf<T>());
            Marshal.WriteIntPtr(Pointer, 3 * IntPtr.Size, (IntPtr)Length);
            unsafe { new Span<T>(Data, Length).Clear(); }
        }

        public Il2CppStructArray(T[] array) : this(array.Length)
        {
            unsafe { array.CopyTo(new Span<T>(Data, Length)); }
        }

        ~Il2CppStructArray() => Marshal.FreeHGlobal(Pointer);

        private unsafe void* Data => (byte*)Pointer + Header * IntPtr.Size;

        public override unsafe T this[int index]
        {
            get => (uint)index < (uint)Length ? ((T*)Data)[index] : throw new IndexOutOfRangeException();
            set => ((T*)Data)[(uint)index < (uint)Length ? index : throw new IndexOutOfRangeException()] = value;
        }

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new(array);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;

        public Il2CppReferenceArray(long size) : this(new T[size]) { }

        public Il2CppReferenceArray(T[] array)
        {
            items = array;
            Length = array.Length;
        }

        public override T this[int index] { get => items[index]; set => items[index] = value; }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new(array);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (registered) registered.Add(typeof(T)); }

        public static bool IsTypeRegisteredInIl2Cpp(Type t) { lock (registered) return registered.Contains(t); }
    }
}

namespace Il2CppInterop.Runtime
{
    // The mod imports this namespace; nothing in it is called.
    internal static class Runtime { }
}
