// Stand-in for the maker's brirelio.Next library: only the members that src/ calls.
using System.Collections.Concurrent;

namespace brirelio.Next
{
    /// <summary>
    /// A thread-safe FIFO queue whose Dequeue blocks until an item is there.
    /// </summary>
    public class BlockQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public int Count => _items.Count;

        public void Enqueue(T item) => _items.Add(item);

        public T Dequeue() => _items.Take();

        public T[] ToArray() => _items.ToArray();
    }
}
