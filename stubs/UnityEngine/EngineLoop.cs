// Stand-in for Unity (UnityEngine core): the frame loop (time, lifecycle, coroutines, player-loop hooks, pending Destroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public enum Phase { Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate }

        static readonly List<Action>[] Hooks = Enumerable.Range(0, 7).Select(_ => new List<Action>()).ToArray();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> PendingDestroy = new List<(Object, double)>();
        static readonly List<string> s_OpenedUrls = new List<string>();

        public static float FrameSeconds { get; set; } = 1f / 60f;
        public static int MainThreadId { get; set; } = Thread.CurrentThread.ManagedThreadId;
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == MainThreadId;
        public static bool Quitting { get; set; }
        public static bool HasQuit { get; set; }
        public static int ExitCode { get; set; }
        public static IReadOnlyList<string> OpenedUrls => s_OpenedUrls;
        public static event Action Resetting;

        public static void Register(Phase phase, Action callback)
        {
            if (callback == null) return;
            lock (Hooks) Hooks[(int)phase].Add(callback);
        }

        public static void SetApplicationFocus(bool focused) => Application.SetFocus(focused);
        public static void RaiseLowMemory() => Application.RaiseLowMemory();

        /// <summary>
        /// Each step advances every clock by the fixed FrameSeconds instead of measured time, so a
        /// frame of real time always counts as FrameSeconds; in Unity, realtimeSinceStartup and
        /// unscaled time follow the wall clock.
        /// </summary>
        public static void Step()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            float unscaled = FrameSeconds;
            float scaled = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
            Time._frameCount++;
            Time._unscaledDeltaTime = unscaled;
            Time._unscaledTime += unscaled;
            Time._realtime += unscaled;
            Time._deltaTime = scaled;
            Time._time += scaled;

            RunPhase(Phase.Initialization);
            RunPhase(Phase.EarlyUpdate);

            // FixedUpdate: as many fixed steps as fit into the elapsed game time.
            int steps = 0;
            while (Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-6 && steps < 10 && Time.fixedDeltaTime > 0f)
            {
                steps++;
                Time._fixedTime += Time.fixedDeltaTime;
                Time._fixedUnscaledTime += Time.timeScale > 0f ? Time.fixedDeltaTime / Time.timeScale : 0f;
                Time._inFixedStep = true;
                try
                {
                    RunStarts();
                    ForEachBehaviour("FixedUpdate");
                    ResumeCoroutines(Phase.FixedUpdate);
                    RunCustom(Phase.FixedUpdate);
                }
                finally { Time._inFixedStep = false; }
            }
            // After 10 fixed steps in one frame, any remaining backlog is dropped by snapping
            // fixedTime to time. Unity has no such step count and bounds catch-up only through
            // maximumDeltaTime.
            if (steps == 10) Time._fixedTime = Time._time;
            RunHooks(Phase.FixedUpdate);

            RunPhase(Phase.PreUpdate);

            RunStarts();
            ForEachBehaviour("Update");
            ResumeCoroutines(Phase.Update);
            RunCustom(Phase.Update);
            RunHooks(Phase.Update);

            ForEachBehaviour("LateUpdate");
            RunCustom(Phase.PreLateUpdate);
            RunHooks(Phase.PreLateUpdate);

            ResumeCoroutines(Phase.PostLateUpdate);
            ProcessDestroy();
            RunCustom(Phase.PostLateUpdate);
            RunHooks(Phase.PostLateUpdate);
        }

        static readonly List<Action> Deferred = new List<Action>();
        internal static void Defer(Action a) { lock (Deferred) Deferred.Add(a); }

        static void RunPhase(Phase p)
        {
            if (p == Phase.EarlyUpdate)
            {
                Action[] due;
                lock (Deferred) { due = Deferred.ToArray(); Deferred.Clear(); }
                foreach (var a in due) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
                SceneManagement.SceneManager.Tick();
            }
            RunCustom(p);
            RunHooks(p);
        }

        static void RunHooks(Phase p)
        {
            Action[] hooks;
            lock (Hooks) hooks = Hooks[(int)p].ToArray();
            foreach (var h in hooks)
            {
                try { h(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunCustom(Phase p)
        {
            foreach (var d in UnityEngine.LowLevel.PlayerLoop.DelegatesFor(p))
            {
                try { d(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunStarts()
        {
            foreach (var b in Lifecycle.Behaviours.ToArray())
            {
                if (b._startCalled || !b.isActiveAndEnabled) continue;
                b._startCalled = true;
                Lifecycle.Call(b, "Start");
            }
        }

        static void ForEachBehaviour(string message)
        {
            foreach (var b in Lifecycle.Behaviours.ToArray())
                if (b._startCalled && b.isActiveAndEnabled && Lifecycle.Has(b, message)) Lifecycle.Call(b, message);
        }

        static void ResumeCoroutines(Phase p)
        {
            var list = Coroutines.ToArray();
            foreach (var c in list)
            {
                if (c.Done) continue;
                if (c.IsReady(p)) c.Advance();
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj._destroyPending && delay <= 0f) { PendingDestroy.RemoveAll(e => ReferenceEquals(e.obj, obj)); }
            obj._destroyPending = true;
            PendingDestroy.Add((obj, Time._time + Math.Max(0f, delay)));
        }

        static void ProcessDestroy()
        {
            if (PendingDestroy.Count == 0) return;
            var due = PendingDestroy.Where(e => e.at <= Time._time + 1e-9).ToList();
            foreach (var e in due) PendingDestroy.Remove(e);
            foreach (var e in due)
            {
                if (e.obj._destroyed) continue;
                try { e.obj.DestroyNow(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal static void RecordOpenedUrl(string url) { lock (s_OpenedUrls) s_OpenedUrls.Add(url); }

        public static void Reset()
        {
            try { Resetting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var go in GameObject.AllObjects.ToArray()) if (!go._destroyed && go._transform._parent == null) { try { go.DestroyNow(); } catch (Exception e) { Debug.LogException(e); } }
            foreach (var go in GameObject.AllObjects.ToArray()) go._destroyed = true;
            GameObject.AllObjects.Clear();
            Lifecycle.Behaviours.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            lock (Deferred) Deferred.Clear();
            s_OpenedUrls.Clear();
            SceneManagement.SceneManager.ResetScenes();
            Time.Reset();
            Quitting = false; HasQuit = false; ExitCode = 0;
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }
    }
}
