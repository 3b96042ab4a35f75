// Replacement for ObservableCollections.R3: the R3 observables of collection changes (ObserveAdd/Remove/Replace/Move/Reset, ObserveDictionary*).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using R3;

namespace ObservableCollections
{
    /// <summary>
    /// These read only the single-item fields; the library's versions emit one event per item when
    /// a change carries a range.
    /// </summary>
    public static class ObservableCollectionR3Extensions
    {
        public static Observable<CollectionAddEvent<T>> ObserveAdd<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<T, CollectionAddEvent<T>>(source, cancellationToken, (in NotifyCollectionChangedEventArgs<T> e, out CollectionAddEvent<T> v) =>
            { v = new(e.NewStartingIndex, e.NewItem); return e.Action == NotifyCollectionChangedAction.Add; });

        public static Observable<CollectionRemoveEvent<T>> ObserveRemove<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<T, CollectionRemoveEvent<T>>(source, cancellationToken, (in NotifyCollectionChangedEventArgs<T> e, out CollectionRemoveEvent<T> v) =>
            { v = new(e.OldStartingIndex, e.OldItem); return e.Action == NotifyCollectionChangedAction.Remove; });

        public static Observable<CollectionReplaceEvent<T>> ObserveReplace<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<T, CollectionReplaceEvent<T>>(source, cancellationToken, (in NotifyCollectionChangedEventArgs<T> e, out CollectionReplaceEvent<T> v) =>
            { v = new(e.NewStartingIndex, e.OldItem, e.NewItem); return e.Action == NotifyCollectionChangedAction.Replace; });

        public static Observable<CollectionMoveEvent<T>> ObserveMove<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<T, CollectionMoveEvent<T>>(source, cancellationToken, (in NotifyCollectionChangedEventArgs<T> e, out CollectionMoveEvent<T> v) =>
            { v = new(e.OldStartingIndex, e.NewStartingIndex, e.NewItem); return e.Action == NotifyCollectionChangedAction.Move; });

        public static Observable<CollectionResetEvent<T>> ObserveReset<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<T, CollectionResetEvent<T>>(source, cancellationToken, (in NotifyCollectionChangedEventArgs<T> e, out CollectionResetEvent<T> v) =>
            { v = default; return e.Action == NotifyCollectionChangedAction.Reset; });

        public static Observable<DictionaryAddEvent<TKey, TValue>> ObserveDictionaryAdd<TKey, TValue>(this IObservableCollection<KeyValuePair<TKey, TValue>> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<KeyValuePair<TKey, TValue>, DictionaryAddEvent<TKey, TValue>>(source, cancellationToken,
                (in NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>> e, out DictionaryAddEvent<TKey, TValue> v) =>
                { v = new(e.NewItem.Key, e.NewItem.Value); return e.Action == NotifyCollectionChangedAction.Add; });

        public static Observable<DictionaryRemoveEvent<TKey, TValue>> ObserveDictionaryRemove<TKey, TValue>(this IObservableCollection<KeyValuePair<TKey, TValue>> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<KeyValuePair<TKey, TValue>, DictionaryRemoveEvent<TKey, TValue>>(source, cancellationToken,
                (in NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>> e, out DictionaryRemoveEvent<TKey, TValue> v) =>
                { v = new(e.OldItem.Key, e.OldItem.Value); return e.Action == NotifyCollectionChangedAction.Remove; });

        public static Observable<DictionaryReplaceEvent<TKey, TValue>> ObserveDictionaryReplace<TKey, TValue>(this IObservableCollection<KeyValuePair<TKey, TValue>> source, CancellationToken cancellationToken = default)
            => new ChangeObservable<KeyValuePair<TKey, TValue>, DictionaryReplaceEvent<TKey, TValue>>(source, cancellationToken,
                (in NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>> e, out DictionaryReplaceEvent<TKey, TValue> v) =>
                { v = new(e.NewItem.Key, e.OldItem.Value, e.NewItem.Value); return e.Action == NotifyCollectionChangedAction.Replace; });

        delegate bool Selector<T, TEvent>(in NotifyCollectionChangedEventArgs<T> e, out TEvent value);

        sealed class ChangeObservable<T, TEvent> : Observable<TEvent>
        {
            readonly IObservableCollection<T> source;
            readonly CancellationToken cancellationToken;
            readonly Selector<T, TEvent> selector;

            public ChangeObservable(IObservableCollection<T> source, CancellationToken cancellationToken, Selector<T, TEvent> selector)
            {
                this.source = source ?? throw new ArgumentNullException(nameof(source));
                this.cancellationToken = cancellationToken;
                this.selector = selector;
            }

            protected override IDisposable SubscribeCore(Observer<TEvent> observer)
            {
                if (cancellationToken.IsCancellationRequested) { observer.OnCompleted(); return Disposable.Empty; }
                NotifyCollectionChangedEventHandler<T> handler = (in NotifyCollectionChangedEventArgs<T> e) =>
                {
                    if (selector(e, out var value)) observer.OnNext(value);
                };
                source.CollectionChanged += handler;
                CancellationTokenRegistration registration = default;
                var subscription = Disposable.Create(() => { source.CollectionChanged -= handler; registration.Dispose(); });
                if (cancellationToken.CanBeCanceled)
                    registration = cancellationToken.Register(() => { subscription.Dispose(); observer.OnCompleted(); });
                return subscription;
            }
        }
    }
}
