using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    /// <summary>
    /// An array rented from a pool, of which the first Length items are in use. Dispose gives it
    /// back; the array must not be used after that.
    /// </summary>
    public class PooledArray<T> : IDisposable, IEnumerable<T>
    {
        readonly ArrayPool<T> pool;

        public T[] Array { get; private set; }

        public int Length { get; set; }

        public PooledArray(ArrayPool<T> pool, int length)
        {
            this.pool = pool;
            Array = pool.Rent(length);
            Length = length;
        }

        public ref T this[int index] => ref Array[index];

        public static implicit operator ReadOnlySpan<T>(PooledArray<T> a) => a.Array.AsSpan(0, a.Length);

        public void Dispose()
        {
            if (Array == null)
                return;
            pool.Return(Array);
            Array = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++)
                yield return Array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
