// Stand-in for Unity (UnityEngine core): Instantiate's deep copy of GameObject hierarchies, components and assets.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly StubAssembly = typeof(Object).Assembly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = BuildTree(srcGo, map);
            foreach (var kv in map.ToArray())
                if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map);
            CopyTransform(srcGo._transform, root._transform);
            root.NameCore = srcGo.NameCore + "(Clone)";

            var st = srcGo._transform;
            Vector3 wpos = st.position; Quaternion wrot = st.rotation; Vector3 wscale = st.lossyScale;
            var scene = parent != null ? parent._gameObject._scene : SceneManager.GetActiveScene();
            root._transform.SetSceneRecursive(scene);
            if (parent != null) { root._transform._parent = parent; parent.ChildList.Add(root._transform); }
            else scene.Roots?.Add(root._transform);
            if (position.HasValue) { root._transform.position = position.Value; root._transform.rotation = rotation ?? Quaternion.identity; }
            else if (parent == null ? st._parent != null : worldPositionStays)
            {
                root._transform.rotation = wrot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                root._transform._localScale = new Vector3(ps.x == 0 ? 0 : wscale.x / ps.x, ps.y == 0 ? 0 : wscale.y / ps.y, ps.z == 0 ? 0 : wscale.z / ps.z);
                root._transform.position = wpos;
            }
            if (parent != null) Lifecycle.ChildrenChanged(parent);
            if (root.activeInHierarchy) Lifecycle.HierarchyActivationChanged(root, true);
            return (Object)map[original];
        }

        static GameObject BuildTree(GameObject src, Dictionary<object, object> map)
        {
            var go = GameObject.CreateBare(src.NameCore, src._transform is RectTransform);
            go.SetActiveSelfRaw(src.activeSelf);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src._transform] = go._transform;
            foreach (var c in src.ComponentList)
            {
                if (c._destroyed || c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour sb) ((Behaviour)copy).SetEnabledRaw(sb.enabled);
                go.AttachCloned(copy);
                map[c] = copy;
            }
            foreach (var child in src._transform.ChildList)
            {
                if (child._destroyed) continue;
                var cg = BuildTree(child._gameObject, map);
                cg._transform._parent = go._transform;
                go._transform.ChildList.Add(cg._transform);
                CopyTransform(child, cg._transform);
            }
            return go;
        }

        static void CopyTransform(Transform src, Transform dst)
        {
            if (src is RectTransform srt && dst is RectTransform drt)
            {
                drt.anchorMin = srt.anchorMin; drt.anchorMax = srt.anchorMax; drt.pivot = srt.pivot;
                drt.sizeDelta = srt.sizeDelta; drt.anchoredPosition3D = srt.anchoredPosition3D;
            }
            else dst._localPosition = src._localPosition;
            dst._localRotation = src._localRotation;
            dst._localScale = src._localScale;
        }

        static Object CloneAsset(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy;
            if (original is ScriptableObject so)
            {
                var c = ScriptableObject.CreateUninitialized(so.GetType());
                map[so] = c;
                CopyFields(so, c, map);
                c.NameCore = so.NameCore + "(Clone)";
                c.Initialize();
                return c;
            }
            if (original is TextAsset ta) return new TextAsset((byte[])ta.bytes.Clone()) { name = ta.name + "(Clone)" };
            copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.ReassignId();
            copy.NameCore = original.NameCore + "(Clone)";
            return copy;
        }

        // ---- field copy ----
        static bool IsStub(Type t) => t.Assembly == StubAssembly;

        static FieldInfo[] FieldsOf(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(Object) && x != typeof(Component) && x != typeof(Behaviour) && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && x != typeof(object) && x != typeof(ValueType); x = x.BaseType)
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Copyable(f)) list.Add(f);
            return list.ToArray();
        });

        static bool Copyable(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (IsStub(f.DeclaringType) && !typeof(MonoBehaviour).IsAssignableFrom(f.DeclaringType)) return !IsEventType(f.FieldType);
            if (f.IsInitOnly || f.IsLiteral) return false;
            if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) return false;
            return Serializable(f.FieldType, 0);
        }
        static bool IsEventType(Type t) => t.Namespace == "UnityEngine.Events" && !t.IsValueType;

        internal static bool Serializable(Type t, int depth)
        {
            if (depth > 3) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], depth + 1);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract && !typeof(Object).IsAssignableFrom(t)) return false;
            if (IsStub(t)) return true;
            if (t.IsDefined(typeof(SerializableAttribute), false)) return !(t.IsGenericType && t.Namespace?.StartsWith("System") == true);
            return false;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            if (src is ISerializationCallbackReceiver before) { try { before.OnBeforeSerialize(); } catch (Exception e) { Debug.LogException(e); } }
            foreach (var f in FieldsOf(src.GetType()))
            {
                try { f.SetValue(dst, Copy(f.GetValue(src), f.FieldType, map, 0)); }
                catch (Exception) { }
            }
            if (dst is ISerializationCallbackReceiver after) { try { after.OnAfterDeserialize(); } catch (Exception e) { Debug.LogException(e); } }
        }

        static object Copy(object value, Type declared, Dictionary<object, object> map, int depth)
        {
            if (value == null) return null;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (depth > 10) return value;
            if (value is Delegate) return null;
            // A UnityEvent becomes a new empty instance here, so its listeners set up in the data
            // are dropped as well, whereas Unity's Instantiate copies an event's serialized
            // persistent calls and drops only listeners added at runtime.
            if (t.Namespace == "UnityEngine.Events" && !t.IsValueType) { try { return Activator.CreateInstance(t, true); } catch (Exception) { return null; } }
            if (t.IsArray)
            {
                var a = (Array)value;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), t.GetElementType(), map, depth + 1), i);
                return na;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                var et = t.GetGenericArguments()[0];
                foreach (var item in list) nl.Add(Copy(item, et, map, depth + 1));
                return nl;
            }
            if (value is IDictionary dict && t.IsGenericType)
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) nd[e.Key] = Copy(e.Value, typeof(object), map, depth + 1);
                return nd;
            }
            if (t.IsValueType)
            {
                if (FieldsOf(t).All(f => f.FieldType.IsValueType && (f.FieldType.IsPrimitive || f.FieldType.IsEnum || IsStub(f.FieldType)))) return value;
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (!IsStub(t) && !t.IsDefined(typeof(SerializableAttribute), false)) return value;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return value;
            // Through the map, a plain class instance shared by several fields stays shared in the
            // copy, and a null field stays null, whereas Unity's serializer gives each field its
            // own copy and fills a null field of such a class with a new instance.
            if (map.TryGetValue(value, out var seen)) return seen;
            object copy;
            try { copy = Activator.CreateInstance(t, true); } catch (Exception) { copy = RuntimeHelpers.GetUninitializedObject(t); }
            map[value] = copy;
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
