// Stand-in for Unity (UnityEngine core): Shader, Material, MaterialPropertyBlock, Texture, Texture2D, Sprite, Mesh as plain data (nothing renders).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        internal Shader(string name) { this.name = name ?? ""; }
        /// <summary>
        /// IDs are handed out as 1, 2, 3 and so on, in the order names are first asked for. They
        /// will not match Unity's engine-assigned IDs, so only equality between calls with the same
        /// name can be relied on.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();

        Material() : this((Shader)null) { }
        public Material(Shader shader)
        {
            this.shader = shader;
            _props[ColorId] = Color.white;
            _props[MainTexId] = null;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            mainTextureOffset = source.mainTextureOffset;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        public bool HasProperty(int nameID) => _props.ContainsKey(nameID);
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        internal bool isEmpty => _values.Count == 0;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }
    }

    public class Texture : Object
    {
        internal int _width, _height;
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white;
        Color[] _pixels;

        Texture2D() { }
        public Texture2D(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            _width = width; _height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                }
                return _white;
            }
        }
    }

    public class RenderTexture : Texture { }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        // Local-space bounds: the rect in units, shifted so the pivot sits at the origin.
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Mesh() { }
    }
}
