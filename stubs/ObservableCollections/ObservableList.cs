// Replacement for ObservableCollections: ObservableList<T>, a list that announces every change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObservableCollections
{
    public sealed class ObservableList<T> : IList<T>, IReadOnlyList<T>, IObservableCollection<T>
    {
        readonly List<T> list;

        public ObservableList() { list = new List<T>(); }
        public ObservableList(IEnumerable<T> collection) { list = new List<T>(collection); }

        public object SyncRoot { get; } = new object();
        public event NotifyCollectionChangedEventHandler<T> CollectionChanged;

        void Raise(in NotifyCollectionChangedEventArgs<T> e) => CollectionChanged?.Invoke(e);

        public T this[int index]
        {
            get { lock (SyncRoot) return list[index]; }
            set
            {
                lock (SyncRoot)
                {
                    T old = list[index];
                    list[index] = value;
                    Raise(NotifyCollectionChangedEventArgs<T>.Replace(value, old, index));
                }
            }
        }

        public int Count { get { lock (SyncRoot) return list.Count; } }
        public bool IsReadOnly => false;

        public void Add(T item)
        {
            lock (SyncRoot)
            {
                list.Add(item);
                Raise(NotifyCollectionChangedEventArgs<T>.Add(item, list.Count - 1));
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            // Each item raises its own Add event under its own lock, so other threads can change
            // the list between items; ObservableCollections' AddRange instead adds everything
            // under one lock and raises a single Add event carrying all the items.
            foreach (var item in items) Add(item);
        }

        public void Insert(int index, T item)
        {
            lock (SyncRoot)
            {
                list.Insert(index, item);
                Raise(NotifyCollectionChangedEventArgs<T>.Add(item, index));
            }
        }

        public bool Remove(T item)
        {
            lock (SyncRoot)
            {
                int index = list.IndexOf(item);
                if (index < 0) return false;
                RemoveAt(index);
                return true;
            }
        }

        public void RemoveAt(int index)
        {
            lock (SyncRoot)
            {
                T item = list[index];
                list.RemoveAt(index);
                Raise(NotifyCollectionChangedEventArgs<T>.Remove(item, index));
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                list.Clear();
                Raise(NotifyCollectionChangedEventArgs<T>.Reset());
            }
        }

        public bool Contains(T item) { lock (SyncRoot) return list.Contains(item); }
        public int IndexOf(T item) { lock (SyncRoot) return list.IndexOf(item); }
        public void CopyTo(T[] array, int arrayIndex) { lock (SyncRoot) list.CopyTo(array, arrayIndex); }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (SyncRoot) snapshot = list.ToArray();
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
