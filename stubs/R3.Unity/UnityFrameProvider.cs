// Replacement for R3's Unity add-ons (R3.Unity): the frame provider on the engine stand-in's loop, installed as R3's default (as R3.Unity does at startup), and R3's unhandled errors sent to Debug.LogException.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace R3
{
    internal sealed class UnityFrameProvider : FrameProvider
    {
        /// <summary>
        /// This stub has only the Update timing; R3.Unity's UnityFrameProvider also offers other
        /// player-loop timings, such as FixedUpdate and PostLateUpdate.
        /// </summary>
        internal static readonly UnityFrameProvider Update = new UnityFrameProvider();

        readonly object gate = new object();
        readonly List<IFrameRunnerWorkItem> items = new List<IFrameRunnerWorkItem>();
        readonly List<IFrameRunnerWorkItem> added = new List<IFrameRunnerWorkItem>();
        bool hooked;

#pragma warning disable CA2255 // runs when the stand-ins are first used, as R3.Unity installs itself at startup in Unity
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            ObservableSystem.DefaultFrameProvider = Update;
            ObservableSystem.RegisterUnhandledExceptionHandler(e => Debug.LogException(e));
        }

        public override long GetFrameCount() => Time.frameCount;

        public override void Register(IFrameRunnerWorkItem callback)
        {
            lock (gate)
            {
                if (!hooked)
                {
                    hooked = true;
                    EngineLoop.Register(EngineLoop.Phase.Update, Run);
                    EngineLoop.Resetting += () => { lock (gate) { items.Clear(); added.Clear(); } };
                }
                added.Add(callback);
            }
        }

        void Run()
        {
            lock (gate) { items.AddRange(added); added.Clear(); }
            long frame = Time.frameCount;
            int keep = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                bool alive;
                try { alive = item.MoveNext(frame); }
                catch (Exception e) { alive = false; Debug.LogException(e); }
                if (alive) items[keep++] = item;
            }
            if (keep <= items.Count) items.RemoveRange(keep, items.Count - keep);
        }
    }
}
