/*
 * Identifies a NavMesh by the raw address of the struct it was created from. This gives cheap
 * identity comparison and hashing for neighbour caches and hashed collections. GetRef reads back
 * through that address, so it is meaningful only while the referenced mesh stays at the same
 * location. A default pointer is null and reports IsValid false.
 */
#region Using

using System;
using System.Runtime.CompilerServices;
using Welremex.Collections.Native;

#endregion

namespace AI
{
    public struct NavMeshPointer : IEquatable<NavMeshPointer>
    {
        public unsafe void* ptr;

        public unsafe bool IsValid => (nuint)ptr != 0;

        public unsafe NavMeshPointer(ref NavMesh val)
        {
            ptr = Unsafe.AsPointer(ref val);
        }

        public unsafe ref NavMesh GetRef()
        {
            return ref Unsafe.AsRef<NavMesh>(ptr);
        }

        public unsafe bool Equals(NavMeshPointer other)
        {
            return ptr == other.ptr;
        }

        public override unsafe bool Equals(object obj)
        {
            return obj is NavMeshPointer other && other.ptr == ptr;
        }

        public override unsafe int GetHashCode()
        {
            // The address hash offset by a fixed constant, consistent with Equals, which compares
            // addresses only.
            return 53357169 + ((IntPtr)ptr).GetHashCode();
        }

        public override unsafe string ToString()
        {
            // Formats the address as hexadecimal.
            return ((long)ptr).ToString("X");
        }

        public static unsafe bool operator ==(NavMeshPointer left, NavMeshPointer right)
        {
            return left.ptr == right.ptr;
        }

        public static unsafe bool operator !=(NavMeshPointer left, NavMeshPointer right)
        {
            return left.ptr != right.ptr;
        }

        public struct UnsafeEqualsNavMeshPointer : IUnsafeEquals<NavMeshPointer>
        {
            public unsafe bool Equals(ref NavMeshPointer a, ref NavMeshPointer b)
            {
                return a.ptr == b.ptr;
            }
        }

        /// <summary>
        /// Hashing and equality for native hashed containers keyed by mesh pointer; both use the
        /// address alone.
        /// </summary>
        public struct NavMeshPointerHasher : IUnsafeHashing<NavMeshPointer>, IUnsafeEquals<NavMeshPointer>
        {
            public unsafe bool Equals(ref NavMeshPointer a, ref NavMeshPointer b)
            {
                return a.ptr == b.ptr;
            }

            public int GetHashCode(ref NavMeshPointer key)
            {
                return key.GetHashCode();
            }
        }
    }
}
