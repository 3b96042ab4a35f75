// Stand-in for Unity (UnityEngine core): JsonUtility over public and [SerializeField] fields, through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var result = new List<MemberInfo>();
                var names = new HashSet<string>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly && !t.IsValueType || f.IsLiteral) continue;
                        bool isStub = t.Assembly == typeof(Object).Assembly && t.IsValueType;
                        if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false) || isStub && !f.Name.Contains('<'))) continue;
                        // Fields holding UnityEngine.Object references or delegates are dropped
                        // here; Unity also skips delegates but writes object references as
                        // instance IDs.
                        if (typeof(Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (!Cloner.Serializable(f.FieldType, 0)) continue;
                        if (names.Add(f.Name)) result.Add(f);
                    }
                return result;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true; p.Writable = true;
                if (p.PropertyType == typeof(string) && p.ValueProvider != null) p.ValueProvider = new EmptyForNull(p.ValueProvider);
                return p;
            }
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var props = base.CreateProperties(type, memberSerialization);
                foreach (var p in props.ToArray())
                {
                    if (!(p.DeclaringType?.GetField(p.UnderlyingName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is FieldInfo f)) continue;
                    foreach (Serialization.FormerlySerializedAsAttribute old in f.GetCustomAttributes(typeof(Serialization.FormerlySerializedAsAttribute), false))
                    {
                        if (string.IsNullOrEmpty(old.oldName) || props.Any(x => x.PropertyName == old.oldName)) continue;
                        var alias = base.CreateProperty(f, memberSerialization);
                        alias.PropertyName = old.oldName; alias.Readable = false; alias.Writable = true;
                        props.Add(alias);
                    }
                }
                return props;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                if (!objectType.IsValueType && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                else if (!objectType.IsValueType) c.DefaultCreatorNonPublic = true;
                return c;
            }
            protected override JsonContract CreateContract(Type objectType)
            {
                // Unity serializes only List<T> and arrays as collections; classes with fields are objects even if enumerable.
                if (!objectType.IsPrimitive && objectType != typeof(string) && !objectType.IsArray && !objectType.IsEnum
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                    && !objectType.Namespace?.StartsWith("System") == true
                    && (objectType.IsDefined(typeof(SerializableAttribute), false) || objectType.IsValueType || typeof(Object).IsAssignableFrom(objectType)))
                    return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        sealed class EmptyForNull : IValueProvider
        {
            readonly IValueProvider _inner;
            public EmptyForNull(IValueProvider inner) { _inner = inner; }
            public object GetValue(object target) => _inner.GetValue(target) ?? "";
            public void SetValue(object target, object value) => _inner.SetValue(target, value);
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
            MaxDepth = 64,
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            try { return JsonConvert.DeserializeObject(json, type, Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            try { JsonConvert.PopulateObject(json, objectToOverwrite, Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
