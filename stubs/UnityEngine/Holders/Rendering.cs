// Stand-in for Unity (UnityEngine core): renderers, sorting, Light and ParticleSystem as plain state holders (nothing renders).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material _shared, _instance;
        MaterialPropertyBlock _block;
        string _sortingLayerName = "Default";

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Any non-empty name is accepted and, if new, appended as a sorting layer by
        /// SortingLayer.Known, whereas Unity's sorting layers come only from the project's Tags and
        /// Layers settings; null or empty gives Default.
        /// </summary>
        public string sortingLayerName { get => _sortingLayerName; set => _sortingLayerName = SortingLayer.Known(value) ?? "Default"; }

        public Material sharedMaterial
        {
            get => _instance != null ? _instance : _shared;
            set { _shared = value; _instance = null; }
        }

        // Like Unity: the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (_instance == null && _shared != null) { _instance = new Material(_shared); _instance.name = _shared.name + " (Instance)"; }
                return _instance;
            }
            set { _shared = value; _instance = null; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(_block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        Vector2 _size;
        public Sprite sprite
        {
            get => _sprite;
            set { _sprite = value; if (value != null) _size = value.rect.size / value.pixelsPerUnit; }
        }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get => _size; set => _size = value; }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public int positionCount
        {
            get => _positions.Length;
            set
            {
                if (value < 0) value = 0;
                if (value != _positions.Length) Array.Resize(ref _positions, value);
            }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError($"LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public struct SortingLayer
    {
        static readonly List<string> Names = new List<string> { "Default" };

        // Layers are not configured here: a name gets its id and place the first time it is used.
        internal static string Known(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Names.Contains(name)) Names.Add(name);
            return name;
        }
        /// <summary>
        /// A layer's id here is its place in the list, so GetLayerValueFromID returns the id
        /// unchanged; in Unity, a layer's unique id and its order value are separate numbers.
        /// </summary>
        internal static int NameToID(string name) { int i = Names.IndexOf(name); return i < 0 ? 0 : i; }
        internal static string IDToName(int id) => id >= 0 && id < Names.Count ? Names[id] : "Default";
        public static int GetLayerValueFromID(int id) => id >= 0 && id < Names.Count ? id : 0;
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    // Simulated by time only: emits for main.duration (forever when looping), particles live main.startLifetime.
    public sealed class ParticleSystem : Component
    {
        static readonly HashSet<ParticleSystem> Running = new HashSet<ParticleSystem>();
        static bool _hooked;

        /// <summary>
        /// Duration and lifetime start at Unity's defaults of 5 seconds, but this stub has no
        /// setter for loop or startLifetime, so every system here loops and its particles last 5
        /// seconds after Stop; Unity lets main.loop and main.startLifetime be changed.
        /// </summary>
        float _duration = 5f, _startLifetime = 5f;
        bool _loop = true;
        float _time, _stopAt = -1f;
        bool _emitting, _alive, _paused;

        public struct MainModule
        {
            readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public float duration { get => _system._duration; set => _system._duration = Mathf.Max(0.05f, value); }
        }

        public MainModule main => new MainModule(this);

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps._alive || !ps._emitting) ps._time = 0f;
                ps._alive = ps._emitting = true; ps._paused = false; ps._stopAt = -1f;
                Track(ps);
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear || !ps._alive) { ps.Clear(); continue; }
                if (ps._emitting) { ps._emitting = false; ps._stopAt = ps._time; }
            }
        }

        void Clear() { _alive = _emitting = _paused = false; _time = 0f; _stopAt = -1f; Running.Remove(this); }
        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) if (ps._alive) return true;
            return false;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        static void Track(ParticleSystem ps)
        {
            Running.Add(ps);
            if (_hooked) return;
            _hooked = true;
            EngineLoop.Register(EngineLoop.Phase.Update, Tick);
            EngineLoop.Resetting += () => Running.Clear();
        }

        static readonly List<ParticleSystem> Scratch = new List<ParticleSystem>();
        static void Tick()
        {
            Scratch.Clear(); Scratch.AddRange(Running);
            foreach (var ps in Scratch)
            {
                if (ps == null) { Running.Remove(ps); continue; }
                if (ps._paused || !ps.gameObject.activeInHierarchy) continue;
                ps._time += Time.deltaTime;
                if (ps._emitting && !ps._loop && ps._time >= ps._duration) { ps._emitting = false; ps._stopAt = ps._duration; }
                if (!ps._emitting && ps._stopAt >= 0f && ps._time >= ps._stopAt + ps._startLifetime) ps.Clear();
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        string _sortingLayerName = "Default";
        public string sortingLayerName { get => _sortingLayerName; set => _sortingLayerName = SortingLayer.Known(value) ?? "Default"; }
    }
}
