/*
 * Stand-in for Il2CppInterop's runtime and Il2CppSystem: every object has a Pointer, and a wrapper
 * made from a pointer reads the object that the pointer was first given to.
 */
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        private static readonly Dictionary<nint, Il2CppObjectBase> Objects = [];
        private static nint _last;

        public nint Pointer { get; }

        public Il2CppObjectBase() : this(NewPointer()) {}

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            Objects.TryAdd(pointer, this);
        }

        public static nint NewPointer() => ++_last;

        protected T Target<T>() where T : Il2CppObjectBase => (T)Objects[Pointer];
    }

    public static class Il2CppTypeExtensions
    {
        public static Type GetIl2CppType(this Il2CppObjectBase obj) => obj.GetType();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> {}
}
