// Stand-in for Unity (UnityEngine.SceneManagement): scenes kept by name (not written); loads complete over frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data => SceneManager.Get(m_Handle);
        internal List<Transform> Roots => Data?.Roots;
        public int handle => m_Handle;
        public string name => Data?.Name;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Roots == null ? Array.Empty<GameObject>() : Roots.Where(t => !t._destroyed).Select(t => t.gameObject).ToArray();
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle; public string Name; public bool Loaded; public int BuildIndex = -1;
            public readonly List<Transform> Roots = new List<Transform>();
        }
        sealed class PendingOp
        {
            public AsyncOperation Op; public string Name; public bool Load; public LoadSceneMode Mode; public int FramesLeft; public Scene Target;
        }

        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Order = new List<SceneData>();
        static readonly List<PendingOp> s_Pending = new List<PendingOp>();
        static int s_NextHandle;
        static int s_Active;
        static int s_DontDestroy;
        internal const string InitialSceneName = "Boot";
        /// <summary>
        /// A load finishes after this fixed number of ticks, whatever the scene holds, unlike
        /// Unity, where the time depends on the scene's content.
        /// </summary>
        internal const int FramesPerLoad = 2;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetScenes(); }

        internal static SceneData Get(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out var d) ? d : null;
        static SceneData Create(string name, bool listed)
        {
            var d = new SceneData { Handle = ++s_NextHandle, Name = name, Loaded = true };
            s_Scenes[d.Handle] = d;
            if (listed) { d.BuildIndex = s_Order.Count; s_Order.Add(d); }
            return d;
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear(); s_Order.Clear(); s_Pending.Clear();
            s_Active = Create(InitialSceneName, true).Handle;
            s_DontDestroy = Create("DontDestroyOnLoad", false).Handle;
        }

        public static Scene GetActiveScene() => new Scene(s_Active);
        public static Scene GetSceneByName(string name)
        {
            var d = s_Order.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || s.Name == System.IO.Path.GetFileNameWithoutExtension(name ?? ""));
            return new Scene(d?.Handle ?? 0);
        }
        public static bool SetActiveScene(Scene scene)
        {
            var d = scene.Data;
            if (d == null || !d.Loaded || d.Handle == s_DontDestroy) return false;
            if (d.Handle == s_Active) return true;
            var old = GetActiveScene();
            s_Active = d.Handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Any name is accepted and queued here, unlike Unity, which logs an error and returns null
        /// for a scene that is not in the build settings.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add(new PendingOp { Op = op, Name = sceneName, Load = true, Mode = mode, FramesLeft = FramesPerLoad });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            var d = scene.Data;
            if (d == null || !d.Loaded || d.Handle == s_DontDestroy || s_Order.Count(s => s.Loaded) <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene, or an invalid scene, is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add(new PendingOp { Op = op, Load = false, Target = scene, FramesLeft = 1, Name = d.Name });
            return op;
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            var t = root._transform;
            root._scene.Roots?.Remove(t);
            var dd = new Scene(s_DontDestroy);
            t.SetSceneRecursive(dd);
            dd.Roots.Add(t);
        }

        static void DestroySceneObjects(SceneData d)
        {
            foreach (var t in d.Roots.ToArray()) if (!t._destroyed) t._gameObject.DestroyNow();
            d.Roots.Clear();
        }

        internal static void Tick()
        {
            if (s_Pending.Count == 0) return;
            // operations complete in order, one at a time, like Unity's queue
            var p = s_Pending[0];
            if (p.Load && !p.Op.allowSceneActivation) { p.Op.SetProgress(0.9f); return; }
            if (p.FramesLeft > 0) { p.FramesLeft--; p.Op.SetProgress(p.Load ? 0.9f * (1f - p.FramesLeft / (float)FramesPerLoad) : 0.5f); return; }
            s_Pending.RemoveAt(0);
            if (p.Load) FinishLoad(p); else FinishUnload(p);
        }

        static void FinishLoad(PendingOp p)
        {
            if (p.Mode == LoadSceneMode.Single)
            {
                foreach (var d in s_Order.ToArray())
                {
                    DestroySceneObjects(d);
                    d.Loaded = false;
                    s_Order.Remove(d);
                    try { sceneUnloaded?.Invoke(new Scene(d.Handle)); } catch (Exception e) { Debug.LogException(e); }
                    s_Scenes.Remove(d.Handle);
                }
            }
            // The new scene starts with no root objects because no scene content is read, unlike
            // Unity, which creates the scene's saved objects.
            var nd = Create(p.Name, true);
            var scene = new Scene(nd.Handle);
            if (p.Mode == LoadSceneMode.Single)
            {
                var old = new Scene(s_Active);
                s_Active = nd.Handle;
                activeSceneChanged?.Invoke(old, scene);
            }
            try { sceneLoaded?.Invoke(scene, p.Mode); } catch (Exception e) { Debug.LogException(e); }
            p.Op.Complete();
        }

        static void FinishUnload(PendingOp p)
        {
            var d = p.Target.Data;
            if (d != null)
            {
                DestroySceneObjects(d);
                d.Loaded = false;
                s_Order.Remove(d);
                if (s_Active == d.Handle)
                {
                    var next = s_Order.FirstOrDefault(s => s.Loaded);
                    s_Active = next?.Handle ?? 0;
                    activeSceneChanged?.Invoke(p.Target, new Scene(s_Active));
                }
                try { sceneUnloaded?.Invoke(p.Target); } catch (Exception e) { Debug.LogException(e); }
                s_Scenes.Remove(d.Handle);
            }
            p.Op.Complete();
        }
    }
}
