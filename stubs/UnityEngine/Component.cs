// Stand-in for Unity (UnityEngine core): Component, Behaviour and MonoBehaviour (lifecycle, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;
        internal virtual void Attach(GameObject go) { _gameObject = go; }

        public GameObject gameObject { get { ThrowIfDestroyed(); return _gameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return _gameObject?._transform; } }
        internal override string NameCore { get => _gameObject != null ? _gameObject.NameCore : base.NameCore; set { if (_gameObject != null) _gameObject.NameCore = value; else base.NameCore = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Behaviour b) Lifecycle.ComponentRemoved(b);
            _gameObject?.ComponentList.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool _awakeCalled, _startCalled, _enabledCalled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!_destroyed && _gameObject != null && _gameObject.activeInHierarchy) Lifecycle.EnabledChanged(this, value);
            }
        }
        internal void SetEnabledRaw(bool value) { _enabled = value; }
        public bool isActiveAndEnabled => !_destroyed && _enabled && _gameObject != null && _gameObject.activeInHierarchy && (_awakeCalled || !(this is MonoBehaviour));
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        CancellationTokenSource _destroyCts;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (_destroyCts == null) { _destroyCts = new CancellationTokenSource(); if (_destroyed) _destroyCts.Cancel(); }
                return _destroyCts.Token;
            }
        }
        internal void CancelDestroyToken() { try { _destroyCts?.Cancel(); } catch (Exception e) { Debug.LogException(e); } }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_destroyed || _gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{(_gameObject != null ? _gameObject.NameCore : "")}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Coroutines.Add(co);
            co.Advance();
            return co;
        }
        /// <summary>
        /// Only a Coroutine handle is accepted here, while Unity's MonoBehaviour also has
        /// StopCoroutine for an IEnumerator or a method name, and StartCoroutine by method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Coroutines.ToArray()) c.Stop(); }

    }
}
