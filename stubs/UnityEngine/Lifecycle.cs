// Stand-in for Unity (UnityEngine core): MonoBehaviour messages (Awake/OnEnable/Start/...) called by reflection.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> Cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static int s_Dead;

        internal static MethodInfo FindMethod(Type type, string name, int args)
        {
            return Cache.GetOrAdd((type, name, args), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == key.Item2 && m.GetParameters().Length == key.Item3 && !m.IsGenericMethodDefinition && !m.IsAbstract) return m;
                return null;
            });
        }
        internal static bool Has(MonoBehaviour b, string name) => FindMethod(b.GetType(), name, 0) != null;

        internal static void Call(MonoBehaviour b, string name)
        {
            var m = FindMethod(b.GetType(), name, 0);
            if (m == null) return;
            object r;
            try { r = m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); return; }
            catch (Exception e) { Debug.LogException(e, b); return; }
            // A returned IEnumerator is started as a coroutine for every message, Awake included,
            // whereas Unity reports an error for a coroutine Awake.
            if (r is IEnumerator routine && !b._destroyed && b._gameObject.activeInHierarchy) b.StartCoroutine(routine);
        }
        internal static void SendScriptable(ScriptableObject so, string name)
        {
            var m = FindMethod(so.GetType(), name, 0);
            if (m == null) return;
            try { m.Invoke(so, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, so); }
        }
        internal static void Send(MonoBehaviour b, string name, object arg)
        {
            var m = FindMethod(b.GetType(), name, arg == null ? 0 : 1) ?? (arg != null ? FindMethod(b.GetType(), name, 0) : null);
            if (m == null) return;
            try { m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            catch (Exception e) { Debug.LogException(e, b); }
        }

        static void AwakeAndEnable(MonoBehaviour b)
        {
            if (b._destroyed) return;
            if (!b._awakeCalled)
            {
                b._awakeCalled = true;
                Behaviours.Add(b);
                // Awake is called here without checking activeInHierarchy, whereas Unity runs
                // Awake only once the GameObject is first active; only OnEnable below is gated on
                // it.
                Call(b, "Awake");
            }
            if (!b._destroyed && b.enabled && !b._enabledCalled && b._gameObject.activeInHierarchy)
            {
                b._enabledCalled = true;
                Call(b, "OnEnable");
            }
        }
        static void Disable(MonoBehaviour b)
        {
            if (!b._enabledCalled) return;
            b._enabledCalled = false;
            Call(b, "OnDisable");
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour b) AwakeAndEnable(b);
        }
        internal static void ComponentRemoved(Behaviour c)
        {
            if (!(c is MonoBehaviour b)) return;
            Disable(b);
            b.StopAllCoroutines();
            if (b._awakeCalled) Call(b, "OnDestroy");
            b.CancelDestroyToken();
            if (++s_Dead > 512 && s_Dead > Behaviours.Count / 4) { Behaviours.RemoveAll(x => x._destroyed); s_Dead = 0; }
        }
        internal static void EnabledChanged(Behaviour c, bool enabled)
        {
            if (!(c is MonoBehaviour b)) return;
            if (enabled) AwakeAndEnable(b); else Disable(b);
        }

        internal static void HierarchyActivationChanged(GameObject go, bool active)
        {
            if (active)
            {
                if (!go.activeInHierarchy) return;
                foreach (var c in go.ComponentList.ToArray())
                {
                    if (go._destroyed || !go.activeInHierarchy) return;
                    if (c is MonoBehaviour b && !b._destroyed) AwakeAndEnable(b);
                }
                var children = go._transform.ChildList.ToArray();
                foreach (var ch in children)
                {
                    if (go._destroyed || !go.activeInHierarchy) return;
                    if (!ch._destroyed && ch._gameObject.activeSelf) HierarchyActivationChanged(ch._gameObject, true);
                }
            }
            else
            {
                foreach (var c in go.ComponentList.ToArray()) if (c is MonoBehaviour b && !b._destroyed) { Disable(b); b.StopAllCoroutines(); }
                var children = go._transform.ChildList.ToArray();
                foreach (var ch in children) if (!ch._destroyed && ch._gameObject.activeSelf) HierarchyActivationChanged(ch._gameObject, false);
            }
        }

        internal static void Message(GameObject go, string name, bool includeChildren)
        {
            foreach (var c in go.ComponentList.ToArray()) if (c is MonoBehaviour b && b.isActiveAndEnabled) Send(b, name, null);
            if (includeChildren) foreach (var ch in go._transform.ChildList.ToArray()) Message(ch._gameObject, name, true);
        }
        internal static void ChildrenChanged(Transform parent)
        {
            if (parent._gameObject != null && !parent._destroyed) Message(parent._gameObject, "OnTransformChildrenChanged", false);
        }
        internal static void DimensionsChanged(RectTransform rt)
        {
            if (!rt._gameObject.activeInHierarchy) return;
            Message(rt._gameObject, "OnRectTransformDimensionsChange", false);
            foreach (var ch in rt.ChildList.ToArray()) if (ch is RectTransform crt && !crt._destroyed) DimensionsChanged(crt);
        }
        internal static void Broadcast(string name, object arg)
        {
            foreach (var b in Behaviours.ToArray()) if (!b._destroyed) Send(b, name, arg);
        }
    }
}
