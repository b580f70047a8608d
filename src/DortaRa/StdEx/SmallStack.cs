using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DortaRa.StdEx
{
    /// <summary>
    /// A short run of parts, such as the numbers of a version, compared part by part.
    /// </summary>
    public class SmallStack<T> : IEnumerable<T> where T : IComparable<T>
    {
        readonly T[] parts;

        public SmallStack(IEnumerable<T> parts)
        {
            this.parts = parts.ToArray();
        }

        /// <summary>
        /// Greater than other, comparing the first parts first; a missing part counts as the
        /// default value, so 1.2 equals 1.2.0.
        /// </summary>
        public bool Gt(SmallStack<T> other)
        {
            for (int i = 0; i < Math.Max(parts.Length, other.parts.Length); i++)
            {
                var c = (i < parts.Length ? parts[i] : default).CompareTo(i < other.parts.Length ? other.parts[i] : default);
                if (c != 0)
                    return c > 0;
            }
            return false;
        }

        public override string ToString() => string.Join(".", parts);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)parts).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
