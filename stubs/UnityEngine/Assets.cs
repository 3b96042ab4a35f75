// Stand-in for Unity (UnityEngine core): ScriptableObject, TextAsset, Resources (over content/Resources).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = CreateUninitialized(type);
            so.Initialize();
            return so;
        }
        internal static ScriptableObject CreateUninitialized(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        internal void Initialize()
        {
            Lifecycle.SendScriptable(this, "Awake");
            Lifecycle.SendScriptable(this, "OnEnable");
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            Lifecycle.SendScriptable(this, "OnDisable");
            Lifecycle.SendScriptable(this, "OnDestroy");
            _destroyed = true;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        string _text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text ?? ""; _bytes = Encoding.UTF8.GetBytes(_text); }
        internal TextAsset(byte[] bytes) { _bytes = bytes ?? Array.Empty<byte>(); }
        public string text => _text ??= DecodeText(_bytes);
        public byte[] bytes => _bytes;
        public override string ToString() => text;
        static string DecodeText(byte[] b)
        {
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }
    }

    public static class Resources
    {
        static string Dir => ContentStore.Root == null ? null : Path.Combine(ContentStore.Root, "Resources");
        static string FindIn(string path)
        {
            var dir = Dir;
            if (dir == null || !Directory.Exists(dir) || string.IsNullOrEmpty(path)) return null;
            var p = path.Replace('\\', '/').Trim('/');
            var folder = Path.GetDirectoryName(Path.Combine(dir, p));
            var stem = Path.GetFileName(p);
            if (!Directory.Exists(folder)) return null;
            // A name that includes the file extension also matches here, while Unity's
            // Resources.Load wants the path without any extension and finds nothing with one.
            return Directory.EnumerateFiles(folder).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == stem || Path.GetFileName(f) == stem);
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            var f = FindIn(path);
            // A missing file can still give a placeholder for types that ContentStore marks, while
            // Unity's Resources.Load returns null for any path it cannot find.
            if (f == null) return ContentStore.IsPlaceholder(systemTypeInstance ?? typeof(Object)) ? ContentStore.Placeholder(path, systemTypeInstance) : null;
            return ContentStore.LoadFile(f, path, systemTypeInstance ?? typeof(Object));
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true).ToArray();
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            EngineLoop.Defer(() => { GC.Collect(); op.Complete(); });
            return op;
        }
    }
}
