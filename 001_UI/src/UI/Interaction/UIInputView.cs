/*
 * Holds the input state of one view: its router, canvas and raycaster, a presentation session and
 * phase, and a pointer-context object whose identity changes whenever presentation changes.
 * Initialize fills in the render dependencies, pushes them to serialized targets, blockers, child
 * views, buttons and pointer operations, and registers the view with the current coordinator when
 * the routers match. BeginPresentation, SetPresentation and RegisterCancel advance the session and
 * phase and pass them on to targets, blockers and owned background views. Buttons and pointer
 * operations compare the session and pointer-context identity captured at press time, so each
 * change cancels pending presses.
 */
using System;
using System.Collections.Generic;
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>Independent input and presentation context for one self-contained UI view.</summary>
    public sealed class UIInputView : MonoBehaviour
    {
        [SerializeField] private bool _isFullscreenBackground;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private GraphicRaycaster _raycaster;
        [SerializeField] private UIOperationButton[] _pointerButtons = Array.Empty<UIOperationButton>();
        [SerializeField] private UIPointerOperation[] _pointerOperations = Array.Empty<UIPointerOperation>();
        [SerializeField] private UIActionTarget[] _targets = Array.Empty<UIActionTarget>();
        [SerializeField] private UIFullscreenBlocker[] _blockers = Array.Empty<UIFullscreenBlocker>();
        [SerializeField] private UIInputView[] _children = Array.Empty<UIInputView>();
        [SerializeField] private UIInputView[] _ownedBackgroundViews = Array.Empty<UIInputView>();
        [SerializeField] private UIShortcutButton _shortcutButton;
        [SerializeField] private UIActionTarget _selectionTarget;
        [SerializeField] private UIActionTarget _rollTarget;
        [SerializeField] private UICancelTarget _cancelTarget;
        public bool IsFullscreenBackground => _isFullscreenBackground;
        public object PointerContext => _pointerContext;
        public UIShortcutButton ShortcutButton => _shortcutButton;
        public UIActionTarget RollTarget => _rollTarget;
        /// <summary>
        /// Views attached through the generation facade; tracked so pointer-context invalidation
        /// reaches clones that are not listed in _children.
        /// </summary>
        private readonly HashSet<UIInputView> _generatedChildren = new HashSet<UIInputView>();
        /// <summary>
        /// Only the identity matters: presses compare this reference, and InvalidatePointerContext
        /// replaces it.
        /// </summary>
        private object _pointerContext = new object();
        private UIShortcutRouter _router;
        private UIInputView _generationParent;
        private UIInputCoordinator _coordinator;
        /// <summary>
        /// Session 0 is the hidden state set by Initialize; BeginPresentation skips 0 on
        /// wraparound, so a new presentation cannot reuse it.
        /// </summary>
        private long _session;
        private UIPresentationPhase _phase;

        public UIShortcutRouter Router => _router;

        internal void AttachGenerationOwner(UIInputOwner owner)
        {
            UIInputView parent = owner.View;
            // A view is never added to its own generated-child set.
            if (parent == this) return;
            // Removing the view from its previous parent first keeps it in only one parent's set
            // when it is reattached.
            if (_generationParent) _generationParent._generatedChildren.Remove(this);
            _generationParent = parent;
            parent._generatedChildren.Add(this);
        }
        /// <summary>
        /// Each read returns a new token bound to this view and its current router; it throws until
        /// Initialize has set a router.
        /// </summary>
        public UIInputOwner GenerationOwner => _router == null
            ? throw new InvalidOperationException("The generation facade must be initialized.")
            : new UIInputOwner(this);
        public UIActionTarget SelectionTarget => _selectionTarget;
        public UICancelTarget CancelTarget => _cancelTarget;
        public Canvas Canvas => _canvas;
        public UnityEngine.UI.GraphicRaycaster Raycaster => _raycaster;
        public long Session => _session;

        /// <summary>
        /// Prefers the first owned background view's graphic, following that chain recursively,
        /// then the first blocker's surface graphic, and otherwise returns null.
        /// </summary>
        public Graphic BackgroundGraphic => _ownedBackgroundViews.Length > 0
            ? _ownedBackgroundViews[0].BackgroundGraphic
            : _blockers.Length > 0 ? _blockers[0].Surface.Graphic : null;

        public void Initialize(UIShortcutRouter router, Canvas canvas = null,
            UnityEngine.UI.GraphicRaycaster raycaster = null)
        {
            // Calling again with the same router does nothing, so a child reached from several
            // parents is set up once per router.
            if (_router == router) return;
            // Serialized references win; the injected canvas and raycaster only fill empty fields.
            if (!_canvas) _canvas = canvas;
            if (!_raycaster) _raycaster = raycaster;
            if (!_canvas || !_raycaster)
                throw new InvalidOperationException("View render dependencies must be injected.");
            _router = router ?? throw new ArgumentNullException(nameof(router));
            // Switching routers unregisters from the previous coordinator before the view possibly
            // registers with the current one.
            if (_coordinator) _coordinator.UnregisterView(this);
            // The view registers only with the current coordinator, and only when that coordinator
            // uses the same router; otherwise _coordinator stays null.
            _coordinator = UIInputCoordinator.Current &&
                           UIInputCoordinator.Current.Router == router
                ? UIInputCoordinator.Current
                : null;
            if (_coordinator)
            {
                _coordinator.RegisterRenderContext(_canvas, _raycaster);
                _coordinator.RegisterView(this);
            }
            foreach (var target in _targets)
            {
                if (!target) throw new InvalidOperationException("View target reference is missing.");
                // Targets flagged as using a generated surface keep their surface's render context
                // untouched.
                if (!target.UsesGeneratedSurface) target.Surface.SetRenderContext(_canvas, _raycaster);
            }
            if (_selectionTarget && !_selectionTarget.UsesGeneratedSurface)
                _selectionTarget.Surface.SetRenderContext(_canvas, _raycaster);
            if (_rollTarget) _rollTarget.Surface.SetRenderContext(_canvas, _raycaster);
            if (_shortcutButton) _shortcutButton.Surface.SetRenderContext(_canvas, _raycaster);
            if (_cancelTarget) _cancelTarget.Surface.SetRenderContext(_canvas, _raycaster);
            foreach (var blocker in _blockers)
            {
                if (!blocker) throw new InvalidOperationException("View background reference is missing.");
                blocker.Surface.SetRenderContext(_canvas, _raycaster);
                blocker.Initialize(router);
            }
            foreach (var child in _children)
            {
                if (!child) throw new InvalidOperationException("Child view facade is missing.");
                // Children receive this view's canvas and raycaster as fallbacks for any they
                // lack.
                child.Initialize(router, _canvas, _raycaster);
            }

            foreach (var button in _pointerButtons)
            {
                if (!button) throw new InvalidOperationException("Pointer Button reference is missing.");
                button.Initialize(this);
            }
            foreach (var operation in _pointerOperations)
            {
                if (!operation) throw new InvalidOperationException("Pointer operation reference is missing.");
                operation.Initialize(this);
            }
            // Initialization ends hidden at session 0, which also replaces the pointer context if
            // the view had a different session or phase.
            SetPresentation(0, UIPresentationPhase.Hidden);
        }

        public IDisposable RegisterCancel(
            Action command,
            Func<bool> candidate = null,
            Func<UIOperationRequest, bool> guard = null,
            bool menuFallback = false)
        {
            if (_router == null || !_cancelTarget)
                throw new InvalidOperationException("Cancel view and target must be explicitly initialized.");
            _cancelTarget.Initialize(_router, command, candidate, guard, menuFallback);
            long session = BeginPresentation();
            SetPresentation(session, UIPresentationPhase.Visible);
            return Disposable.Create(() =>
            {
                // The disposer acts only while the session it opened is still current, so after a
                // later BeginPresentation a stale registration cannot hide the newer presentation
                // or clear its commands; it also returns if the view was destroyed.
                if (!this || _session != session) return;
                SetPresentation(session, UIPresentationPhase.Hidden);
                _cancelTarget.ClearCommands();
            });
        }

        public long BeginPresentation()
        {
            if (_router == null) throw new InvalidOperationException("View must be initialized before presentation.");
            // Example: from session 5 this returns 6; from -1 the sum is 0 and is bumped to 1.
            long session = _session + 1L;
            if (session == 0L) session++;
            SetPresentation(session, UIPresentationPhase.Presenting);
            return session;
        }

        public void InvalidatePointerContext()
        {
            _pointerContext = new object();
            foreach (var child in _children)
                if (child) child.InvalidatePointerContext();
            foreach (var child in _generatedChildren)
                if (child) child.InvalidatePointerContext();
        }

        private void OnDestroy()
        {
            if (_coordinator) _coordinator.UnregisterView(this);
            if (_generationParent) _generationParent._generatedChildren.Remove(this);
        }

        public void SetPresentation(long session, UIPresentationPhase phase)
        {
            // Any change of session or phase gives this view and its descendants a new pointer
            // context, so presses captured under the old one no longer match.
            if (_session != session || _phase != phase) InvalidatePointerContext();
            _phase = phase;
            _session = session;
            // Targets only see visible or not, with Presenting and Visible both counting as
            // active, while blockers and owned background views receive the exact phase.
            bool active = phase != UIPresentationPhase.Hidden;
            if (_selectionTarget) _selectionTarget.SetPresentation(session, active);
            if (_rollTarget) _rollTarget.SetPresentation(session, active);
            if (_cancelTarget) _cancelTarget.SetPresentation(session, active);
            foreach (var blocker in _blockers) blocker.SetPresentation(session, phase);
            foreach (var child in _ownedBackgroundViews) child.SetPresentation(session, phase);
        }
    }
}
