// Stand-in for Unity (UnityEngine core): Object with Unity's null semantics, Instantiate, Destroy, Find*.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        int _instanceId = Interlocked.Increment(ref _nextId);
        internal void ReassignId() { _instanceId = Interlocked.Increment(ref _nextId); _destroyed = false; _destroyPending = false; }
        internal bool _destroyed;
        internal bool _destroyPending;
        string _name = "";
        static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();

        public Object()
        {
            if (this is Component || this is GameObject) return;
            lock (s_Assets) { if (s_Assets.Count > 256 && s_Assets.Count % 256 == 0) s_Assets.RemoveAll(w => !w.TryGetTarget(out _)); s_Assets.Add(new WeakReference<Object>(this)); }
        }
        internal static List<Object> LiveAssets()
        {
            var list = new List<Object>();
            lock (s_Assets) foreach (var w in s_Assets) if (w.TryGetTarget(out var o) && !o._destroyed) list.Add(o);
            return list;
        }

        public string name
        {
            get { ThrowIfDestroyed(); return NameCore; }
            set { ThrowIfDestroyed(); NameCore = value ?? ""; }
        }
        internal virtual string NameCore { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        internal void ThrowIfDestroyed()
        {
            if (_destroyed) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && _destroyed);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => _destroyed ? "null" : $"{NameCore} ({GetType().FullName})";
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // The allowDestroyingAssets flag is ignored in this stub and any live object is
            // destroyed at once, unlike Unity, which refuses to destroy an asset unless the flag
            // is true.
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { _destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            SceneManagement.SceneManager.MoveToDontDestroy(root);
        }

        // ---- Find ----
        internal static IEnumerable<T> FindAll<T>(bool includeInactive, Type type = null)
        {
            type ??= typeof(T);
            foreach (var go in GameObject.AllObjects.ToArray())
            {
                if (go._destroyed) continue;
                if (typeof(GameObject) == type || type == typeof(Object)) { if (includeInactive || go.activeInHierarchy) { yield return (T)(object)go; } if (type == typeof(GameObject)) continue; }
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.ComponentList.ToArray())
                {
                    if (c._destroyed || !type.IsInstanceOfType(c)) continue;
                    yield return (T)(object)c;
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                foreach (var a in LiveAssets())
                    if (type.IsInstanceOfType(a) && (includeInactive || a is ScriptableObject)) yield return (T)(object)a;
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Sort(FindAll<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        static T[] Sort<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.GetInstanceID()).ToArray() : items.ToArray();
    }

    /// <summary>
    /// This exception is internal and derives straight from Exception here, so code outside the
    /// stub can only catch it as Exception, unlike Unity, where MissingReferenceException is a
    /// public type.
    /// </summary>
    internal sealed class MissingReferenceException : Exception
    {
        internal MissingReferenceException(string message) : base(message) { }
    }
}
