// Stand-in for Unity (UnityEngine core): coroutines, yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < _until;
                if (!wait) _until = -1f;
                return wait;
            }
        }
        public override void Reset() { _until = -1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { None, Frame, Seconds, EndOfFrame, Fixed, Coroutine, Operation }
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal WaitKind Wait;
        internal int ReadyFrame;
        internal float ResumeAt;
        internal Coroutine WaitingFor;
        internal AsyncOperation WaitingOp;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner; Root = routine; _stack.Push(routine);
            EngineLoop.Coroutines.Add(this);
        }

        internal void Stop()
        {
            if (Done) return;
            Done = true;
            Owner?.Coroutines.Remove(this);
        }

        internal bool IsReady(EngineLoop.Phase phase)
        {
            switch (Wait)
            {
                case WaitKind.Frame: return phase == EngineLoop.Phase.Update && Time.frameCount >= ReadyFrame;
                case WaitKind.Seconds: return phase == EngineLoop.Phase.Update && Time.frameCount >= ReadyFrame && Time.time >= ResumeAt;
                case WaitKind.EndOfFrame: return phase == EngineLoop.Phase.PostLateUpdate;
                case WaitKind.Fixed: return phase == EngineLoop.Phase.FixedUpdate;
                case WaitKind.Coroutine: return phase == EngineLoop.Phase.Update && WaitingFor.Done;
                case WaitKind.Operation: return phase == EngineLoop.Phase.Update && WaitingOp.isDone;
                default: return false;
            }
        }

        internal void Advance()
        {
            Wait = WaitKind.None;
            while (!Done)
            {
                if (Owner == null || !Owner.gameObject.activeInHierarchy) { Stop(); return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, Owner); Stop(); return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                switch (y)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds w: Wait = WaitKind.Seconds; ResumeAt = Time.time + w.Seconds; ReadyFrame = Time.frameCount + 1; return;
                    case WaitForEndOfFrame _: Wait = WaitKind.EndOfFrame; return;
                    case WaitForFixedUpdate _: Wait = WaitKind.Fixed; return;
                    case Coroutine c: if (c.Done) continue; Wait = WaitKind.Coroutine; WaitingFor = c; return;
                    case AsyncOperation op: if (op.isDone) continue; Wait = WaitKind.Operation; WaitingOp = op; return;
                    default: Wait = WaitKind.Frame; ReadyFrame = Time.frameCount + 1; return;
                }
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> _completed;
        internal bool _isDone;
        internal float _progress;
        public bool isDone => _isDone;
        public float progress => _isDone ? 1f : _progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (_isDone) value?.Invoke(this); else _completed += value; }
            remove { _completed -= value; }
        }
        internal void SetProgress(float p) { _progress = p; }
        internal void Complete()
        {
            if (_isDone) return;
            _isDone = true;
            _progress = 1f;
            var c = _completed; _completed = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
