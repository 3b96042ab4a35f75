/*
 * Holds the shortcut commands that a shortcut router dispatches, plus a cancel-specific subclass
 * and a fullscreen background blocker that also registers with the router. A target registers with
 * the router in Initialize. A generated target is different: InitializeGenerated only records the
 * router, and registration happens once SetGeneratedSurface supplies the graphic. A session number
 * and a presented flag gate CanContinue and CanExecute, so a request stamped with an older session
 * is refused after ClearCommands increments the counter or SetPresentation replaces it. Commands
 * are matched by action and phase in bind order, and the first match wins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>Declarative shortcut command owner.</summary>
    public class UIActionTarget : MonoBehaviour, IUIOperationTarget, IUIHeldOperationTarget, IUIStartedOperationConflictTarget
    {
        /// <summary>
        /// One bound shortcut: Execute is required, while Guard and Cancel are optional. Several
        /// commands may share an action under different phases.
        /// </summary>
        private sealed class Command
        {
            public Input.GameActions Action;
            public UIOperationPhase Phase;
            public Func<UIOperationRequest, bool> Guard;
            public Func<UIOperationRequest, UIOperationResult> Execute;
            public Action<UIOperationRequest> Cancel;
        }

        [SerializeField] private UIOperationSurface _surface = new UIOperationSurface();
        /// <summary>
        /// Set on the asset. InitializeGenerated and SetGeneratedSurface throw unless it is true.
        /// </summary>
        [SerializeField] private bool _generatedSurface;

        private readonly List<Command> _commands = new List<Command>();
        /// <summary>
        /// Router stored by InitializeGenerated until SetGeneratedSurface registers with it.
        /// </summary>
        private UIShortcutRouter _pendingRouter;
        /// <summary>
        /// Disposed to end the router registration. Each initialiser disposes the previous one
        /// before replacing it, so this field holds at most one registration.
        /// </summary>
        private IDisposable _registration;
        private object _context;
        private Func<bool> _candidate;
        private Func<UIOperationRequest, bool> _canContinue;
        private Func<Input.GameActions, bool> _actionCandidate;
        private Func<UIOperationRequest, UIOperationRequest, Input.GameActions?> _startedConflictResolver;
        /// <summary>
        /// Compared against request.Session. ClearCommands increments it and SetPresentation
        /// overwrites it.
        /// </summary>
        private long _session;
        private bool _presented;

        public bool UsesGeneratedSurface => _generatedSurface;
        public UIOperationSurface Surface => _surface;
        public object Context => _context;
        public long Session => _session;
        /// <summary>
        /// The `this` check uses Unity's destroyed-object test, so a destroyed component reports
        /// false even while _presented is still set.
        /// </summary>
        public virtual bool IsPresented => this && isActiveAndEnabled && _presented;

        /// <summary>
        /// Clears the continue, per-action and conflict filters and registers immediately. A null
        /// context falls back to this component. Bound commands and the session are left untouched.
        /// </summary>
        public void Initialize(
            UIShortcutRouter router,
            object context,
            Func<bool> candidate = null)
        {
            _registration?.Dispose();
            _context = context ?? this;
            _canContinue = null;
            _actionCandidate = null;
            _startedConflictResolver = null;
            _candidate = candidate;
            _registration = router.Register(this);
        }

        /// <summary>
        /// Prepares a generated target without registering it. Unlike Initialize, a null context is
        /// stored as null, and a null router throws after the old registration has already been
        /// disposed.
        /// </summary>
        public void InitializeGenerated(
            UIShortcutRouter router,
            object context,
            Func<bool> candidate)
        {
            if (!_generatedSurface) throw new InvalidOperationException(
                "Generated surface must be declared by the asset.");
            _registration?.Dispose();
            _registration = null;
            _pendingRouter = router ?? throw new ArgumentNullException(nameof(router));
            _context = context;
            _canContinue = null;
            _actionCandidate = null;
            _startedConflictResolver = null;
            _candidate = candidate;
        }

        /// <summary>Supplies the graphic, canvas, and raycaster created by the generator.</summary>
        public void SetGeneratedSurface(
            Graphic graphic,
            Canvas canvas,
            BaseRaycaster raycaster)
        {
            // Both checks mean InitializeGenerated must run before this call.
            if (!_generatedSurface || _pendingRouter == null) throw new InvalidOperationException(
                "Generated target must be initialized by its owner.");
            _surface.SetGraphic(graphic, canvas, raycaster);
            // The ??= registers only on the first surface assignment; later calls just swap the
            // graphic.
            _registration ??= _pendingRouter.Register(this);
        }

        public void SetOperationContext(
            object context,
            Func<UIOperationRequest, bool> canContinue = null)
        {
            // Omitting canContinue clears any earlier predicate rather than keeping it.
            _context = context ?? this;
            _canContinue = canContinue;
        }

        public void SetActionCandidate(Func<Input.GameActions, bool> candidate)
        {
            _actionCandidate = candidate;
        }

        public void SetStartedConflictResolver(
            Func<UIOperationRequest, UIOperationRequest, Input.GameActions?> resolver)
        {
            _startedConflictResolver = resolver;
        }

        public Input.GameActions? ResolveStartedConflict(
            in UIOperationRequest first,
            in UIOperationRequest second)
        {
            // Returns null when no resolver is set.
            return _startedConflictResolver?.Invoke(first, second);
        }

        public bool CanContinue(in UIOperationRequest request)
        {
            // Every check must pass, in this order with short-circuiting: presented, matching
            // session, general candidate, per-action candidate, then the context predicate.
            // Example: after ClearCommands moves _session from 4 to 5, a held request carrying 4
            // fails here.
            return IsPresented && request.Session == _session
                && (_candidate == null || _candidate())
                && (_actionCandidate == null || _actionCandidate(request.Action))
                && (_canContinue == null || _canContinue(request));
        }

        public void Bind(
            Input.GameActions action,
            UIOperationPhase phase,
            Func<UIOperationRequest, UIOperationResult> execute,
            Func<UIOperationRequest, bool> guard = null,
            Action<UIOperationRequest> cancel = null)
        {
            // Appends without replacing. If the same action and phase are bound twice, both are
            // kept, but Execute and CanExecute only reach the earlier one.
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            _commands.Add(new Command
            {
                Action = action,
                Phase = phase,
                Execute = execute,
                Guard = guard,
                Cancel = cancel
            });
        }

        public void Unbind(Input.GameActions action)
        {
            // Removes the action's commands in every phase.
            _commands.RemoveAll(command => command.Action == action);
        }

        public void ClearCommands()
        {
            _commands.Clear();
            _startedConflictResolver = null;
            // Incrementing the session makes CanContinue and Cancel reject requests issued before
            // the clear. The candidate and context predicates are kept.
            _session++;
        }

        public void SetPresentation(long session, bool presented)
        {
            // A presented state needs a non-zero session; hiding accepts any value, including 0.
            if (presented && session == 0L) throw new ArgumentException("A presentation session is required.");
            _session = session;
            _presented = presented;
        }

        /// <summary>
        /// Ignores presentation, session, phase and guards. Once both candidate filters pass, it
        /// only asks whether any command exists for the action.
        /// </summary>
        public virtual bool IsCandidate(Input.GameActions action)
        {
            if (_candidate != null && !_candidate()) return false;
            if (_actionCandidate != null && !_actionCandidate(action)) return false;
            foreach (var command in _commands) if (command.Action == action) return true;
            return false;
        }

        public virtual bool CanExecute(in UIOperationRequest request)
        {
            // A disabled source component rejects the request before any other check.
            if (request.Source != null && !request.Source.enabled) return false;
            if (!CanContinue(request)) return false;
            foreach (var command in _commands)
            {
                if (command.Action != request.Action || command.Phase != request.Phase) continue;
                // The first command matching both action and phase decides, through its guard; a
                // missing guard counts as true.
                return command.Guard == null || command.Guard(request);
            }
            // If the action is bound only under other phases, the result is still true, and
            // Execute then returns NotApplicable.
            foreach (var command in _commands) if (command.Action == request.Action) return true;
            return false;
        }

        public UIOperationResult Execute(in UIOperationRequest request)
        {
            // No presentation, session or guard checks happen here; those live in CanExecute.
            foreach (var command in _commands)
                if (command.Action == request.Action && command.Phase == request.Phase)
                    return command.Execute(request);
            return UIOperationResult.NotApplicable;
        }

        public void Cancel(in UIOperationRequest request)
        {
            // Requests from stale sessions are dropped. Every Performed-phase command for the
            // action gets its Cancel callback, whatever phase the request carries.
            if (request.Session != _session) return;
            foreach (var command in _commands)
                if (command.Action == request.Action
                    && command.Phase == UIOperationPhase.Performed)
                    command.Cancel?.Invoke(request);
        }

        /// <summary>
        /// The explicit interface members forward to the public methods, so interface calls and
        /// direct calls share one implementation.
        /// </summary>
        UIOperationResult IUIOperationTarget.Execute(in UIOperationRequest request)
        {
            return Execute(request);
        }

        void IUIOperationTarget.Cancel(in UIOperationRequest request)
        {
            Cancel(request);
        }

        bool IUIHeldOperationTarget.CanContinue(in UIOperationRequest request)
        {
            return CanContinue(request);
        }

        Input.GameActions? IUIStartedOperationConflictTarget.ResolveStartedConflict(
            in UIOperationRequest first,
            in UIOperationRequest second)
        {
            return ResolveStartedConflict(first, second);
        }

        protected virtual void OnDestroy()
        {
            // _presented is cleared first so IsPresented is false before the registration ends.
            _presented = false;
            _registration?.Dispose();
            _registration = null;
            _startedConflictResolver = null;
            _commands.Clear();
        }
    }

    /// <summary>Cancel shortcut owner.</summary>
    public sealed class UICancelTarget : UIActionTarget
    {
        public bool IsMenuFallback { get; private set; }

        /// <summary>
        /// Rebinds from scratch. ClearCommands drops earlier bindings and increments the session,
        /// then base.Initialize registers with a fresh object as context. The same command runs for
        /// CancelAction and CancelSubAction; CancelAction is skipped as a menu fallback.
        /// </summary>
        public void Initialize(
            UIShortcutRouter router,
            Action command,
            Func<bool> candidate = null,
            Func<UIOperationRequest, bool> guard = null,
            bool menuFallback = false)
        {
            ClearCommands();
            base.Initialize(router, new object(), candidate);
            IsMenuFallback = menuFallback;
            if (!menuFallback)
            {
                Bind(Input.GameActions.CancelAction, UIOperationPhase.Performed, _ =>
                {
                    command();
                    return UIOperationResult.Executed;
                }, guard);
            }
            // As a menu fallback, this binding passes only while router.HasCancelableTarget is
            // false, and the caller's guard must also pass.
            Bind(Input.GameActions.CancelSubAction, UIOperationPhase.Performed, _ =>
            {
                command();
                return UIOperationResult.Executed;
            }, request => (!menuFallback || !router.HasCancelableTarget)
                && (guard == null || guard(request)));
        }
    }

    /// <summary>Hit-testing background for a non-overlapping page layer.</summary>
    public sealed class UIFullscreenBlocker : MonoBehaviour
    {
        [SerializeField] private UIOperationSurface _surface = new UIOperationSurface();

        private IDisposable _registration;
        private UIShortcutRouter _router;
        private long _session;
        private UIPresentationPhase _phase;

        public UIOperationSurface Surface => _surface;
        public long Session => _session;
        /// <summary>
        /// True only when the phase is not Hidden and no enabled CanvasGroup above the graphic
        /// turns raycasts off.
        /// </summary>
        public bool IsPresented => this && isActiveAndEnabled
            && _phase != UIPresentationPhase.Hidden && CanvasGroupsReceiveRaycasts();

        /// <summary>
        /// Walks from the graphic up through its parents. The first enabled CanvasGroup with
        /// blocksRaycasts off returns false. A group with ignoreParentGroups stops higher groups
        /// from being checked. A Canvas with overrideSorting ends the walk after its own object.
        /// With no graphic, the result is true.
        /// </summary>
        private bool CanvasGroupsReceiveRaycasts()
        {
            if (!_surface.Graphic) return true;
            // The pooled list is refilled by each GetComponents call and returned in finally, even
            // on the early return.
            var components = CollectionPool<List<Component>, Component>.Get();
            try
            {
                bool ignoreParentGroups = false;
                for (var current = _surface.Graphic.transform; current; current = current.parent)
                {
                    current.GetComponents(components);
                    bool continueToParent = true;
                    foreach (var component in components)
                    {
                        if (component is Canvas canvas && canvas.overrideSorting) continueToParent = false;
                        if (!ignoreParentGroups && component is CanvasGroup group && group.enabled)
                        {
                            ignoreParentGroups = group.ignoreParentGroups;
                            if (!group.blocksRaycasts) return false;
                        }
                    }
                    if (!continueToParent) break;
                }
                return true;
            }
            finally
            {
                CollectionPool<List<Component>, Component>.Release(components);
            }
        }

        public void Initialize(UIShortcutRouter router)
        {
            // A repeat call with the same router while registered does nothing.
            if (ReferenceEquals(_router, router) && _registration != null) return;
            if (router == null) throw new ArgumentNullException(nameof(router));
            // The old registration is disposed before the surface check, so a failed check leaves
            // the blocker unregistered. On success it starts Hidden.
            _registration?.Dispose();
            _registration = null;
            _router = router;
            if (!_surface.IsConfigured) throw new InvalidOperationException(
                "Fullscreen background is not configured.");
            _phase = UIPresentationPhase.Hidden;
            _registration = router.RegisterBlocker(this);
        }

        public void SetPresentation(long session, UIPresentationPhase phase)
        {
            // Same rule as the action target: any phase other than Hidden needs a non-zero
            // session.
            if (phase != UIPresentationPhase.Hidden && session == 0L) throw new ArgumentException(
                "A visible background requires a presentation session.", nameof(session));
            _session = session;
            _phase = phase;
        }

        private void OnDestroy()
        {
            _phase = UIPresentationPhase.Hidden;
            _registration?.Dispose();
            _registration = null;
        }
    }
}
