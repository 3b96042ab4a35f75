// Stand-in for Unity (UnityEngine.LowLevel): PlayerLoop / PlayerLoopSystem; custom systems run in their EngineLoop phase.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
        public override string ToString() => type?.Name ?? "";
    }

    public static class PlayerLoop
    {
        static readonly Type[] PhaseTypes =
        {
            typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate),
            typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.PreLateUpdate),
            typeof(UnityEngine.PlayerLoop.PostLateUpdate)
        };
        static PlayerLoopSystem s_Current = CreateDefault();
        static readonly List<PlayerLoopSystem.UpdateFunction>[] s_Delegates = NewDelegateLists();

        static List<PlayerLoopSystem.UpdateFunction>[] NewDelegateLists()
        {
            var a = new List<PlayerLoopSystem.UpdateFunction>[PhaseTypes.Length];
            for (int i = 0; i < a.Length; i++) a[i] = new List<PlayerLoopSystem.UpdateFunction>();
            return a;
        }
        static PlayerLoopSystem CreateDefault()
        {
            var subs = new PlayerLoopSystem[PhaseTypes.Length];
            // Each phase starts with an empty subsystem list here, whereas Unity's default loop
            // fills its phases with many engine systems.
            for (int i = 0; i < subs.Length; i++) subs[i] = new PlayerLoopSystem { type = PhaseTypes[i], subSystemList = Array.Empty<PlayerLoopSystem>() };
            return new PlayerLoopSystem { type = null, subSystemList = subs };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);
        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            s_Current = Copy(loop);
            lock (s_Delegates)
            {
                foreach (var l in s_Delegates) l.Clear();
                if (loop.subSystemList == null) return;
                foreach (var phase in loop.subSystemList)
                {
                    int i = Array.IndexOf(PhaseTypes, phase.type);
                    // A top-level entry whose type is not one of the seven phases is skipped here,
                    // so its delegates never run; Unity runs custom top-level systems as well.
                    if (i < 0) continue;
                    if (phase.updateDelegate != null) s_Delegates[i].Add(phase.updateDelegate);
                    Collect(phase.subSystemList, s_Delegates[i]);
                }
            }
        }
        static void Collect(PlayerLoopSystem[] systems, List<PlayerLoopSystem.UpdateFunction> into)
        {
            if (systems == null) return;
            foreach (var s in systems)
            {
                if (s.updateDelegate != null) into.Add(s.updateDelegate);
                Collect(s.subSystemList, into);
            }
        }
        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var subs = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < subs.Length; i++) subs[i] = Copy(s.subSystemList[i]);
                s.subSystemList = subs;
            }
            return s;
        }

        internal static PlayerLoopSystem.UpdateFunction[] DelegatesFor(EngineLoop.Phase phase)
        {
            lock (s_Delegates) return s_Delegates[(int)phase].Count == 0 ? Array.Empty<PlayerLoopSystem.UpdateFunction>() : s_Delegates[(int)phase].ToArray();
        }
        internal static void ResetToDefault() => SetPlayerLoop(CreateDefault());
    }
}

namespace UnityEngine.PlayerLoop
{
    internal struct Initialization { }
    internal struct EarlyUpdate { }
    public struct FixedUpdate { }
    internal struct PreUpdate { }
    internal struct Update { }
    public struct PreLateUpdate { }
    internal struct PostLateUpdate { }
}
