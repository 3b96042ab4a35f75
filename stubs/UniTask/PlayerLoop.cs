// Replacement for UniTask (Cysharp.Threading.Tasks): PlayerLoopTiming, IPlayerLoopItem, PlayerLoopHelper, run on the engine stand-in's frame loop.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    // Numbered as in Unity's player loop (two slots a phase: start and "Last"); the game names these four.
    public enum PlayerLoopTiming
    {
        FixedUpdate = 4,
        Update = 8,
        PreLateUpdate = 10,
        LastPostLateUpdate = 13,
    }

    public interface IPlayerLoopItem
    {
        bool MoveNext();
    }

    public static class PlayerLoopHelper
    {
        static readonly LoopRunner[] runners = CreateRunners();

        static LoopRunner[] CreateRunners()
        {
            var all = new LoopRunner[16];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = new LoopRunner();
                EngineLoop.Register(PhaseOf(i), all[i].Run);
            }
            for (int i = 2; i <= 12; i += 2)
            {
                var previous = all[i - 1];
                all[i].phaseStart = () => previous.lastRun;
            }
            EngineLoop.Resetting += () => { foreach (var r in all) r.Clear(); };
            return all;
        }

        static EngineLoop.Phase PhaseOf(int slot) => slot >= 12 ? EngineLoop.Phase.PostLateUpdate : (EngineLoop.Phase)(slot / 2);

        public static void AddAction(PlayerLoopTiming timing, IPlayerLoopItem action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            runners[(int)timing].Add(action);
        }

        internal static void AddContinuation(PlayerLoopTiming timing, Action continuation) => runners[(int)timing].Post(continuation);

        internal static bool IsMainThread => EngineLoop.IsMainThread;

        // Unity runs a timing's runner at the start of its phase ("Last" timings at the end). The engine loop calls
        // every runner at the end of its phase, so a non-"Last" runner only takes work queued before its phase began;
        // work queued during the phase waits for the next frame, as it would in Unity.
        static long runSequence;

        sealed class LoopRunner
        {
            readonly object gate = new object();
            readonly List<(Action action, long seq)> posted = new List<(Action, long)>();
            readonly List<(IPlayerLoopItem item, long seq)> added = new List<(IPlayerLoopItem, long)>();
            readonly List<Action> running = new List<Action>();
            readonly List<IPlayerLoopItem> items = new List<IPlayerLoopItem>();
            internal long lastRun;
            internal Func<long> phaseStart = () => long.MaxValue;

            public void Post(Action continuation) { lock (gate) posted.Add((continuation, Interlocked.Read(ref runSequence))); }
            public void Add(IPlayerLoopItem item) { lock (gate) added.Add((item, Interlocked.Read(ref runSequence))); }

            public void Clear()
            {
                lock (gate) { posted.Clear(); added.Clear(); }
                items.Clear();
            }

            public void Run()
            {
                long boundary = phaseStart();
                lastRun = Interlocked.Increment(ref runSequence);
                lock (gate)
                {
                    Take(posted, running, boundary);
                    Take(added, items, boundary);
                }
                foreach (var c in running)
                {
                    try { c(); }
                    catch (Exception e) { UnobservedErrors.Publish(e); }
                }
                running.Clear();

                int keep = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    bool alive;
                    try { alive = item.MoveNext(); }
                    catch (Exception e) { alive = false; UnobservedErrors.Publish(e); }
                    if (alive) items[keep++] = item;
                }
                if (keep <= items.Count) items.RemoveRange(keep, items.Count - keep);
            }

            static void Take<T>(List<(T value, long seq)> queue, List<T> into, long boundary)
            {
                int rest = 0;
                for (int i = 0; i < queue.Count; i++)
                {
                    if (queue[i].seq < boundary) into.Add(queue[i].value);
                    else queue[rest++] = queue[i];
                }
                queue.RemoveRange(rest, queue.Count - rest);
            }
        }
    }
}
