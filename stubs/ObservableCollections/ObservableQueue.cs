// Replacement for ObservableCollections: ObservableQueue<T>, a first-in-first-out queue that announces enqueues and dequeues.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObservableCollections
{
    public sealed class ObservableQueue<T> : IReadOnlyCollection<T>, IObservableCollection<T>
    {
        readonly Queue<T> queue = new Queue<T>();

        public object SyncRoot { get; } = new object();
        public event NotifyCollectionChangedEventHandler<T> CollectionChanged;

        public int Count { get { lock (SyncRoot) return queue.Count; } }

        public void Enqueue(T item)
        {
            lock (SyncRoot)
            {
                queue.Enqueue(item);
                CollectionChanged?.Invoke(NotifyCollectionChangedEventArgs<T>.Add(item, queue.Count - 1));
            }
        }

        public T Dequeue()
        {
            lock (SyncRoot)
            {
                T item = queue.Dequeue();
                CollectionChanged?.Invoke(NotifyCollectionChangedEventArgs<T>.Remove(item, 0));
                return item;
            }
        }

        public bool TryDequeue(out T item)
        {
            lock (SyncRoot)
            {
                if (queue.Count == 0) { item = default; return false; }
                item = Dequeue();
                return true;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (SyncRoot) snapshot = queue.ToArray();
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
