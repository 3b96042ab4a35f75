// Stand-in for Unity (UnityEngine core): the data files the game loads (content/ folder), shared by Resources and Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class ContentStore
    {
        public static string Root
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
                if (!string.IsNullOrEmpty(env)) return env;
                return Walk(AppContext.BaseDirectory) ?? Walk(Directory.GetCurrentDirectory());
            }
        }
        static string Walk(string start)
        {
            for (var d = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); d != null; d = d.Parent)
            {
                var c = Path.Combine(d.FullName, "content");
                if (Directory.Exists(c)) return c;
            }
            return null;
        }

        static string Norm(string p) => p.Replace('\\', '/').Trim('/');
        static string StripExt(string p) { var e = Path.GetExtension(p); return e.Length > 0 ? p.Substring(0, p.Length - e.Length) : p; }

        public static string FindFile(string address)
        {
            var root = Root;
            if (root == null || string.IsNullOrEmpty(address) || !Directory.Exists(root)) return null;
            var a = Norm(address);
            var direct = Path.Combine(root, a);
            if (File.Exists(direct)) return direct;
            var dir = Path.GetDirectoryName(direct);
            if (Directory.Exists(dir))
            {
                var stem = Path.GetFileName(a);
                var hit = Directory.EnumerateFiles(dir, stem + ".*").Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f) == stem)
                    .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (hit != null) return hit;
            }
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => (full: f, rel: Norm(Path.GetRelativePath(root, f))))
                .Where(f => !f.rel.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.rel, StringComparer.Ordinal).ToList();
            return files.FirstOrDefault(f => f.rel == a).full
                ?? files.FirstOrDefault(f => StripExt(f.rel) == a).full
                ?? files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.rel) == a).full;
        }

        public static string FindDirectory(string label)
        {
            var root = Root;
            if (root == null || string.IsNullOrEmpty(label)) return null;
            var d = Path.Combine(root, Norm(label));
            return Directory.Exists(d) ? d : null;
        }

        internal static bool IsPlaceholder(Type t) =>
            (t.Namespace == "UnityEngine" || t.Namespace == "UnityEngine.Video") && t.Name is "Sprite" or "Texture" or "Texture2D" or "AudioClip" or "VideoClip" or "Material";

        public static Object LoadAsset(string address, Type type)
        {
            type ??= typeof(Object);
            var file = FindFile(address);
            if (file != null) return LoadFile(file, address, type);
            // For the listed media types, a missing file still yields an empty object named after
            // the address. A found media file is not decoded either (see LoadFile). A real Unity
            // asset of these types carries its image, sound or video data.
            if (IsPlaceholder(type)) return Placeholder(address, type);
            return null;
        }

        internal static Object LoadFile(string file, string address, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var so = ScriptableObject.CreateUninitialized(type);
                so.name = name;
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (Exception e) { Debug.LogException(e); }
                so.Initialize();
                return so;
            }
            if (type == typeof(TextAsset) || type == typeof(Object) || type == typeof(object))
                return new TextAsset(File.ReadAllBytes(file)) { name = name };
            if (IsPlaceholder(type)) return Placeholder(name, type);
            return null;
        }

        internal static Object Placeholder(string address, Type type)
        {
            Object o;
            try { o = (Object)Activator.CreateInstance(type, true); }
            catch (Exception) { return null; }
            o.name = Path.GetFileNameWithoutExtension(Norm(address));
            return o;
        }

        public static IEnumerable<string> FilesIn(string directory)
            => directory == null || !Directory.Exists(directory) ? Enumerable.Empty<string>()
               : Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal);
    }
}
