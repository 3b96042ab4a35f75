// Stand-in for Unity (UnityEngine core): Transform hierarchy; world values derived from the parent chain.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// World position, rotation, scale and matrix are recomputed on every read by walking the local
    /// values up the parent chain. Parenting, sibling moves and destruction keep ChildList and the
    /// scene's root list in step, and each parent or child change is reported through Lifecycle.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> ChildList = new List<Transform>();
        internal Transform _parent;
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => ChildList.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= ChildList.Count) throw new UnityException("Transform child out of bounds");
            return ChildList[index];
        }
        public IEnumerator GetEnumerator() { for (int i = 0; i < ChildList.Count; i++) yield return ChildList[i]; }

        internal virtual Vector3 LocalPositionCore { get => _localPosition; set => _localPosition = value; }
        public Vector3 localPosition { get => LocalPositionCore; set => LocalPositionCore = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? LocalPositionCore : _parent.TransformPoint(LocalPositionCore);
            set => LocalPositionCore = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;

        static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-12f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        /// <summary>
        /// Unity's forward setter uses Quaternion.LookRotation with world up, which keeps the
        /// object upright. This shortest-arc turn from +Z can leave the object rolled, and a
        /// direction straight behind gives a half turn about Y.
        /// </summary>
        static Quaternion LookRotation(Vector3 dir)
        {
            // rotation taking Vector3.forward onto dir (shortest arc)
            var f = Vector3.forward; var d = dir.normalized;
            float dot = Vector3.Dot(f, d);
            if (dot > 0.999999f) return Quaternion.identity;
            if (dot < -0.999999f) return new Quaternion(0, 1, 0, 0);
            var axis = Vector3.Cross(f, d);
            return Normalize(new Quaternion(axis.x, axis.y, axis.z, 1f + dot));
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t._parent) p = t.LocalPositionCore + t._localRotation * Vector3.Scale(t._localScale, p);
            return p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(_localRotation) * (p - LocalPositionCore), _localScale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            for (var t = this; t != null; t = t._parent) v = t._localRotation * Vector3.Scale(t._localScale, v);
            return v;
        }
        static Vector3 InvScale(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(LocalPositionCore, _localRotation, _localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var e = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * e;
            else rotation = e * rotation;
        }
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = cur._parent;
                else foreach (var c in cur.ChildList) if (c.gameObject.NameCore == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        // ---- sibling order ----
        List<Transform> SiblingList => _parent != null ? _parent.ChildList : _gameObject?._scene.Roots;
        public int GetSiblingIndex() { var l = SiblingList; return l == null ? 0 : Math.Max(0, l.IndexOf(this)); }
        public void SetSiblingIndex(int index)
        {
            var l = SiblingList; if (l == null) return;
            l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
            if (_parent != null) Lifecycle.ChildrenChanged(_parent);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // ---- parenting ----
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            ThrowIfDestroyed();
            if (ReferenceEquals(p, _parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a GameObject a child of itself."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool wasActive = _gameObject.activeInHierarchy;
            Lifecycle.Message(_gameObject, "OnBeforeTransformParentChanged", true);
            var old = _parent;
            if (old != null) old.ChildList.Remove(this); else _gameObject._scene.Roots?.Remove(this);
            _parent = p;
            if (p != null) { p.ChildList.Add(this); SetSceneRecursive(p._gameObject._scene); }
            else _gameObject._scene.Roots?.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = InvScale(ws, ps);
                position = wp;
            }
            Lifecycle.Message(_gameObject, "OnTransformParentChanged", true);
            if (old != null) Lifecycle.ChildrenChanged(old);
            if (p != null) Lifecycle.ChildrenChanged(p);
            bool nowActive = _gameObject.activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.HierarchyActivationChanged(_gameObject, nowActive);
        }
        internal void SetSceneRecursive(Scene s)
        {
            _gameObject._scene = s;
            foreach (var c in ChildList) c.SetSceneRecursive(s);
        }
        internal void DetachForDestroy()
        {
            if (_parent != null) { _parent.ChildList.Remove(this); if (!_parent._destroyed && !_parent._gameObject._destroying) Lifecycle.ChildrenChanged(_parent); }
            else _gameObject?._scene.Roots?.Remove(this);
            _parent = null;
        }
        /// <summary>
        /// Moves this transform's local values, sibling slot and children onto t, makes t the
        /// object's transform and component entry, then marks this one destroyed. t must be fresh
        /// and unparented, because its parent link is overwritten, not unlinked, and the children
        /// are appended to its existing list.
        /// </summary>
        internal void ReplaceWith(Transform t)
        {
            var go = _gameObject;
            t._localRotation = _localRotation; t._localScale = _localScale;
            t._parent = _parent;
            t.LocalPositionCore = _localPosition;
            var siblings = SiblingList;
            if (siblings != null) { int i = siblings.IndexOf(this); if (i >= 0) siblings[i] = t; }
            t.ChildList.AddRange(ChildList);
            foreach (var c in ChildList) c._parent = t;
            ChildList.Clear();
            t.Attach(go);
            go.ComponentList[go.ComponentList.IndexOf(this)] = t;
            go._transform = t;
            _destroyed = true;
        }
    }

    internal sealed class UnityException : Exception
    {
        internal UnityException() { }
        internal UnityException(string message) : base(message) { }
    }
}
