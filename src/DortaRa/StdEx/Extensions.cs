using System;
using System.Buffers;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    public static class Extensions
    {
        /// <summary>
        /// Rents at least n items; Length is n.
        /// </summary>
        public static PooledArray<T> UsingRent<T>(this ArrayPool<T> pool, int n) => new PooledArray<T>(pool, n);

        /// <summary>
        /// Adds x and returns it.
        /// </summary>
        public static T Added<T>(this List<T> list, T x)
        {
            list.Add(x);
            return x;
        }

        /// <summary>
        /// The index of the first item that matches key, or -1.
        /// </summary>
        public static int FindIndexBy<T, K>(this IReadOnlyList<T> list, K key, Func<K, T, bool> matches)
        {
            for (int i = 0; i < list.Count; i++)
                if (matches(key, list[i]))
                    return i;
            return -1;
        }

        public static T As<T>(this object o) => (T)o;

        public static int IndexOf<T>(this T[] array, T item) => Array.IndexOf(array, item);
    }
}
