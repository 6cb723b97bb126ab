// Stand-in for Il2CppInterop, the layer that lets managed mods see the game's native objects:
// every wrapped object has a native pointer and can be cast to what it really is.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        /// <summary>Stands for the native object's address: stable and unique per object.</summary>
        public nint Pointer { get; internal set; } = (nint)System.Threading.Interlocked.Add(ref _next, 16);

        internal void NewPointer() { Pointer = (nint)System.Threading.Interlocked.Add(ref _next, 16); }

        /// <summary>The object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of values.</summary>
    public class Il2CppStructArray<T> where T : struct
    {
        internal readonly T[] Items;
        public Il2CppStructArray(long size) { Items = new T[size]; }
        public Il2CppStructArray(T[] items) { Items = (T[])items.Clone(); }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }

    /// <summary>A native array of objects.</summary>
    public class Il2CppReferenceArray<T> where T : class
    {
        internal readonly T[] Items;
        public Il2CppReferenceArray(long size) { Items = new T[size]; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }
}
