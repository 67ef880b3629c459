// Stand-in for the IL2CPP interop libraries (UnhollowerBaseLib, UnhollowerRuntimeLib, Il2CppSystem):
// every wrapped object has a native pointer of its own, and a MonoBehaviour of the mod must be
// registered before AddComponent can create it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        private static long s_nextPointer = 0x10000;

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref s_nextPointer, 0x10));
        }

        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace UnhollowerBaseLib.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class HideFromIl2CppAttribute : Attribute { }
}

namespace UnhollowerRuntimeLib
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => s_registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => s_registered.Contains(type);
    }
}

namespace Il2CppSystem.IO
{
    /// <summary>A stream of bytes as the netcode hands it over: a position over a byte buffer.</summary>
    public class Stream : UnhollowerBaseLib.Il2CppObjectBase, IDisposable
    {
        public Stream() : base(IntPtr.Zero) { }

        public System.IO.MemoryStream Data { get; } = new System.IO.MemoryStream();

        public virtual void Dispose() { }
    }
}
