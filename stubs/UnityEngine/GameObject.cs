// Stand-in for Unity (UnityEngine core): GameObject with components, activation and hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        internal Transform _transform;
        bool _activeSelf = true;
        internal Scene _scene;
        internal bool _destroying;
        int _layer;
        string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            NameCore = name ?? "";
            bool rect = components != null && components.Contains(typeof(RectTransform));
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Attach(this);
            ComponentList.Add(_transform);
            _scene = SceneManager.GetActiveScene();
            AllObjects.Add(this);
            _scene.Roots?.Add(_transform);
            if (components != null)
                foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        GameObject(string name, bool rect, bool bare)
        {
            NameCore = name ?? "";
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Attach(this);
            ComponentList.Add(_transform);
            _scene = SceneManager.GetActiveScene();
            AllObjects.Add(this);
        }
        internal static GameObject CreateBare(string name, bool rect) => new GameObject(name, rect, true);
        internal void SetActiveSelfRaw(bool value) { _activeSelf = value; }

        public GameObject gameObject => this;
        public Transform transform { get { ThrowIfDestroyed(); return _transform; } }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any integer is stored here. Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        /// <summary>
        /// Any non-empty string is accepted, and null or empty becomes Untagged. Unity rejects a
        /// tag that is not defined in its tag manager.
        /// </summary>
        public string tag { get => _tag; set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false. Unity reports
        /// an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;
        public Scene scene => _scene;

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.HierarchyActivationChanged(this, after);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == typeof(Transform)) return _transform;
            if (componentType == typeof(RectTransform))
            {
                if (_transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                _transform.ReplaceWith(rt);
                return rt;
            }
            if (componentType.IsAbstract) { Debug.LogError($"Cannot add component of abstract type {componentType.Name}"); return null; }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && ComponentList.Any(c => !c._destroyed && componentType.IsInstanceOfType(c)))
            {
                Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null && !rt.IsAbstract) AddComponent(rt);
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.Attach(this);
            ComponentList.Add(comp);
            if (activeInHierarchy) Lifecycle.ComponentAdded(comp);
            return comp;
        }
        internal void AttachCloned(Component comp) { comp.Attach(this); ComponentList.Add(comp); }

        internal IEnumerable<Component> Live => ComponentList.Where(c => !c._destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in ComponentList) if (!c._destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live.OfType<T>()); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            for (int i = 0; i < _transform.ChildList.Count; i++)
                foreach (var g in _transform.ChildList[i].gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();

        internal override void DestroyNow()
        {
            if (_destroyed || _destroying) return;
            _destroying = true;
            if (activeInHierarchy) Lifecycle.HierarchyActivationChanged(this, false);
            foreach (var c in ComponentList.ToArray().Reverse()) if (!(c is Transform)) c.DestroyNow();
            for (int i = _transform.ChildList.Count - 1; i >= 0; i--) if (i < _transform.ChildList.Count) _transform.ChildList[i].gameObject.DestroyNow();
            _transform.DetachForDestroy();
            _transform._destroyed = true;
            _destroyed = true;
            if (++s_DeadCount > 512 && s_DeadCount > AllObjects.Count / 4) { AllObjects.RemoveAll(g => g._destroyed); s_DeadCount = 0; }
        }
        static int s_DeadCount;
    }
}
