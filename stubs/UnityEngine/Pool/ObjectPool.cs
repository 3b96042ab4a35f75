// Stand-in for Unity (UnityEngine.Pool): IObjectPool<T>, ObjectPool<T>, PooledObject<T>, CollectionPool<TCollection, TItem>.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// Only Release is declared on this interface, unlike Unity's IObjectPool, which also declares
    /// Get, Get(out), Clear and CountInactive.
    /// </summary>
    public interface IObjectPool<T> where T : class
    {
        void Release(T element);
    }

    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn;
        readonly IObjectPool<T> m_Pool;

        internal PooledObject(T value, IObjectPool<T> pool) { m_ToReturn = value; m_Pool = pool; }

        void IDisposable.Dispose() => m_Pool?.Release(m_ToReturn);
    }

    public class ObjectPool<T> : IDisposable, IObjectPool<T> where T : class
    {
        readonly List<T> m_Stack;
        readonly Func<T> m_CreateFunc;
        readonly Action<T> m_ActionOnGet;
        readonly Action<T> m_ActionOnRelease;
        readonly Action<T> m_ActionOnDestroy;
        readonly int m_MaxSize;
        readonly bool m_CollectionCheck;

        /// <summary>
        /// Unity's ObjectPool also exposes CountActive; this stub has only CountAll and
        /// CountInactive.
        /// </summary>
        public int CountAll { get; private set; }
        public int CountInactive => m_Stack.Count;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_Stack = new List<T>(Math.Max(0, defaultCapacity));
            m_CreateFunc = createFunc;
            m_MaxSize = maxSize;
            m_ActionOnGet = actionOnGet;
            m_ActionOnRelease = actionOnRelease;
            m_ActionOnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck;
        }

        public T Get()
        {
            T element;
            if (m_Stack.Count == 0)
            {
                element = m_CreateFunc();
                CountAll++;
            }
            else
            {
                int last = m_Stack.Count - 1;
                element = m_Stack[last];
                m_Stack.RemoveAt(last);
            }
            m_ActionOnGet?.Invoke(element);
            return element;
        }

        public PooledObject<T> Get(out T v) => new PooledObject<T>(v = Get(), this);

        public void Release(T element)
        {
            if (m_CollectionCheck && m_Stack.Count > 0)
            {
                foreach (T item in m_Stack)
                    if (ReferenceEquals(item, element))
                        throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            }
            m_ActionOnRelease?.Invoke(element);
            if (CountInactive < m_MaxSize) m_Stack.Add(element);
            else
            {
                CountAll--;
                m_ActionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            if (m_ActionOnDestroy != null)
                foreach (T item in m_Stack) m_ActionOnDestroy(item);
            m_Stack.Clear();
            CountAll = 0;
        }

        public void Dispose() => Clear();
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        internal static readonly ObjectPool<TCollection> s_Pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());

        public static TCollection Get() { lock (s_Pool) return s_Pool.Get(); }
        public static PooledObject<TCollection> Get(out TCollection value) { lock (s_Pool) return s_Pool.Get(out value); }
        public static void Release(TCollection toRelease) { lock (s_Pool) s_Pool.Release(toRelease); }
    }
}
