// Stands in for Il2CppInterop (the bridge between managed mods and an IL2CPP game) and the
// Il2CppSystem collections: the object base with its native Pointer and TryCast, the IL2CPP
// arrays, and List/Dictionary, all as plain managed objects.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        // The object's native address in the game; here a unique number per object.
        public IntPtr Pointer { get; private set; } = (IntPtr)System.Threading.Interlocked.Add(ref _next, 16);
        // A MemberwiseClone copy (UnityEngine.Object.Instantiate) takes its own address.
        internal void NewPointer() => Pointer = (IntPtr)System.Threading.Interlocked.Add(ref _next, 16);

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(int capacity) : base(capacity) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(long size) { Items = new T[size]; }
        public Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}
