// Replacement for ObservableCollections: change notifications (NotifyCollectionChangedEventArgs<T>) and the event structs the R3 observables publish.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ObservableCollections
{
    public delegate void NotifyCollectionChangedEventHandler<T>(in NotifyCollectionChangedEventArgs<T> e);

    public interface IObservableCollection<T> : IReadOnlyCollection<T>
    {
        event NotifyCollectionChangedEventHandler<T> CollectionChanged;
    }

    /// <summary>
    /// This stub carries one item per change and has no Move factory. The ObservableCollections
    /// struct also has IsSingleItem and NewItems/OldItems spans for range changes, plus a Move
    /// factory.
    /// </summary>
    public readonly struct NotifyCollectionChangedEventArgs<T>
    {
        public readonly NotifyCollectionChangedAction Action;
        public readonly T NewItem;
        public readonly T OldItem;
        public readonly int NewStartingIndex;
        public readonly int OldStartingIndex;

        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, T newItem, T oldItem, int newStartingIndex, int oldStartingIndex)
        {
            Action = action; NewItem = newItem; OldItem = oldItem; NewStartingIndex = newStartingIndex; OldStartingIndex = oldStartingIndex;
        }

        public static NotifyCollectionChangedEventArgs<T> Add(T item, int index) => new(NotifyCollectionChangedAction.Add, item, default, index, -1);
        public static NotifyCollectionChangedEventArgs<T> Remove(T item, int index) => new(NotifyCollectionChangedAction.Remove, default, item, -1, index);
        public static NotifyCollectionChangedEventArgs<T> Replace(T newItem, T oldItem, int index) => new(NotifyCollectionChangedAction.Replace, newItem, oldItem, index, index);
        public static NotifyCollectionChangedEventArgs<T> Reset() => new(NotifyCollectionChangedAction.Reset, default, default, -1, -1);
    }

    public readonly record struct CollectionAddEvent<T>(int Index, T Value);
    public readonly record struct CollectionRemoveEvent<T>(int Index, T Value);
    public readonly record struct CollectionReplaceEvent<T>(int Index, T OldValue, T NewValue);
    public readonly record struct CollectionMoveEvent<T>(int OldIndex, int NewIndex, T Value);
    public readonly record struct CollectionResetEvent<T>;

    public readonly record struct DictionaryAddEvent<TKey, TValue>(TKey Key, TValue Value);
    public readonly record struct DictionaryRemoveEvent<TKey, TValue>(TKey Key, TValue Value);
    public readonly record struct DictionaryReplaceEvent<TKey, TValue>(TKey Key, TValue OldValue, TValue NewValue);
}
