// Stand-in for Unity.Collections: NativeArray<T> backed by a managed array, with Allocator and
// NativeArrayOptions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// NativeArray wraps a managed array here. The allocator is ignored, and UninitializedMemory
    /// still gives zeroed elements, unlike Unity.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] items;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) => items = new T[length];
        public NativeArray(T[] array, Allocator allocator) => items = (T[])array.Clone();
        public bool IsCreated => items != null;
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
        public void CopyFrom(T[] array) => Array.Copy(array, items, items.Length);
        public T[] ToArray() => (T[])items.Clone();
        public void Dispose()
        {
            if (items == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            items = null;
        }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
