// Stand-in for Unity.Collections (NativeArray<T>, Allocator) and its LowLevel.Unsafe helpers: a managed array behind the same API.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            m_Array = new T[length];
        }

        internal NativeArray(T[] storage) { m_Array = storage; }

        public int Length => Checked().Length;

        public T this[int index]
        {
            get => Checked()[index];
            set => Checked()[index] = value;
        }

        private T[] Checked()
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated.");
            return m_Array;
        }

        /// <summary>
        /// Only this copy's field is cleared, so other copies of the struct keep working after
        /// Dispose. In Unity with safety checks on, every copy throws once one of them is disposed.
        /// </summary>
        public void Dispose() { Checked(); m_Array = null; }

        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.Checked(), dst, length);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
    }
}
