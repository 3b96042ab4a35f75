// Replacement for ObservableCollections: ObservableDictionary<TKey, TValue>, a dictionary that announces adds, removes and replacements.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObservableCollections
{
    public sealed class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IObservableCollection<KeyValuePair<TKey, TValue>>
    {
        readonly Dictionary<TKey, TValue> dictionary;

        public ObservableDictionary() { dictionary = new Dictionary<TKey, TValue>(); }

        public object SyncRoot { get; } = new object();
        public event NotifyCollectionChangedEventHandler<KeyValuePair<TKey, TValue>> CollectionChanged;

        void Raise(in NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>> e) => CollectionChanged?.Invoke(e);

        public TValue this[TKey key]
        {
            get { lock (SyncRoot) return dictionary[key]; }
            set
            {
                lock (SyncRoot)
                {
                    if (dictionary.TryGetValue(key, out var old))
                    {
                        dictionary[key] = value;
                        Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Replace(new(key, value), new(key, old), -1));
                    }
                    else
                    {
                        dictionary[key] = value;
                        Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Add(new(key, value), -1));
                    }
                }
            }
        }

        public int Count { get { lock (SyncRoot) return dictionary.Count; } }
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys { get { lock (SyncRoot) return new List<TKey>(dictionary.Keys); } }
        public ICollection<TValue> Values { get { lock (SyncRoot) return new List<TValue>(dictionary.Values); } }
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;

        public void Add(TKey key, TValue value)
        {
            lock (SyncRoot)
            {
                dictionary.Add(key, value);
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Add(new(key, value), -1));
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            lock (SyncRoot)
            {
                if (!dictionary.Remove(key, out var old)) return false;
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Remove(new(key, old), -1));
                return true;
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (SyncRoot)
            {
                if (!dictionary.TryGetValue(item.Key, out var v) || !EqualityComparer<TValue>.Default.Equals(v, item.Value)) return false;
                return Remove(item.Key);
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                dictionary.Clear();
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Reset());
            }
        }

        public bool ContainsKey(TKey key) { lock (SyncRoot) return dictionary.ContainsKey(key); }
        public bool TryGetValue(TKey key, out TValue value) { lock (SyncRoot) return dictionary.TryGetValue(key, out value); }
        public bool Contains(KeyValuePair<TKey, TValue> item) { lock (SyncRoot) return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item); }
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { lock (SyncRoot) ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).CopyTo(array, arrayIndex); }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            KeyValuePair<TKey, TValue>[] snapshot;
            lock (SyncRoot) snapshot = new List<KeyValuePair<TKey, TValue>>(dictionary).ToArray();
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
