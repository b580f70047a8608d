using System;
using System.Collections.Generic;
using System.Linq;

namespace DortaRa.StdEx
{
    /// <summary>
    /// Keeps the last <c>capacity</c> items enqueued; the oldest falls out first.
    /// </summary>
    public class FixedQueue<T>
    {
        readonly Queue<T> items;
        readonly int capacity;

        public FixedQueue(int capacity)
        {
            this.capacity = capacity;
            items = new Queue<T>(capacity);
        }

        public void Enqueue(T item)
        {
            if (items.Count == capacity)
                items.Dequeue();
            items.Enqueue(item);
        }

        public void Clear() => items.Clear();

        /// <summary>
        /// True when the newest items, oldest first, are the given ones.
        /// </summary>
        public bool EndsWith(T[] tail) => tail.Length <= items.Count && items.Skip(items.Count - tail.Length).SequenceEqual(tail);
    }
}
