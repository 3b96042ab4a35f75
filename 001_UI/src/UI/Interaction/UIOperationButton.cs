/*
 * Turns a Unity Button into a guarded pointer button. An accepted left press records the surface
 * snapshot, context, session, view pointer context and coordinator epoch, and the click fires only
 * if all of them are unchanged at release. A click runs the configured pointer command if one is
 * set and otherwise the normal Button click. Accepted presses, all releases and all clicks are
 * consumed through the current coordinator, and submit is allowed only while the button could
 * dispatch.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>Pointer Button that reuses normal Button visuals without requiring ShortcutButton.</summary>
    public sealed class UIOperationButton : Button
    {
        [SerializeField] private UIOperationSurface _surface = new UIOperationSurface();
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private MonoBehaviour _contextOwner;
        /// <summary>
        /// When set by InitializeTarget, the target supplies context and session, and the button
        /// shares the target's surface object.
        /// </summary>
        private UIActionTarget _target;
        private System.Action<PointerEventData> _pointerCommand;
        private UIOperationSurface _pressedSurface;
        private object _pressedContext; private object _pressedViewContext; private long _pressedSession;
        private long _pressedEpoch; private int _pointerId; private bool _pressed;

        public void ConfigurePointerCommand(System.Action<PointerEventData> command)
        {
            _pointerCommand = command;
        }

        public UIOperationSurface Surface => _surface;
        public UIInputView InputView => _inputView;
        public void Initialize(UIInputView view)
        {
            _inputView = view ?? throw new System.ArgumentNullException(nameof(view));
            _surface.SetRenderContext(view.Canvas, view.Raycaster);
        }

        public void InitializeGenerated(UIInputOwner owner, IUIOperationContextOwner context)
        {
            if (owner == null) throw new System.ArgumentNullException(nameof(owner));
            _inputView = owner.View;
            _contextOwner = context as MonoBehaviour;
            _surface.SetGraphic(targetGraphic, owner.Canvas, owner.Raycaster);
        }

        public void InitializeTarget(UIActionTarget target)
        {
            _target = target;
            // The target's surface replaces the serialized one, so button and target compare
            // against the same surface state.
            _surface = target.Surface;
        }

        public void InitializeDynamic(UIInputView view, IUIOperationContextOwner context)
        {
            _inputView = view;
            _contextOwner = context as MonoBehaviour;
            _surface.SetGraphic(targetGraphic, targetGraphic.canvas, view.Raycaster);
        }
        /// <summary>
        /// Context falls back from the target's context, to the context owner's operation context,
        /// and finally to the button itself.
        /// </summary>
        private object Context => _target
            ? _target.Context
            : _contextOwner is IUIOperationContextOwner context ? context.OperationContext : this;
        /// <summary>
        /// With neither a target nor a view, the session is 0.
        /// </summary>
        private long Session => _target ? _target.Session : _inputView ? _inputView.Session : 0;
        private bool CanDispatch => _surface.IsActive && IsActive() && IsInteractable() && _inputView &&
                                    UIInputCoordinator.Current &&
                                    _inputView.Router == UIInputCoordinator.Current.Router &&
                                    UIInputCoordinator.Current.CanDispatchPointer(_surface);
        public override void OnPointerDown(PointerEventData eventData)
        {
            // Cleared first, so a rejected press also cancels any earlier unreleased one.
            _pressed = false;
            if (eventData.button != PointerEventData.InputButton.Left || !CanDispatch) return;
            _pressed = true; _pointerId = eventData.pointerId;
            _pressedSurface = _surface.Snapshot();
            _pressedContext = Context; _pressedViewContext = _inputView.PointerContext;
            _pressedSession = Session; _pressedEpoch = UIInputCoordinator.Current.PointerEpoch;
            UIInputCoordinator.Current.ConsumePointer(eventData);
            base.OnPointerDown(eventData);
        }
        public override void OnPointerUp(PointerEventData eventData)
        {
            // The release is consumed whether or not the press was accepted; only the click
            // decides whether a command runs.
            UIInputCoordinator.Current?.ConsumePointer(eventData);
            base.OnPointerUp(eventData);
        }
        public override void OnPointerClick(PointerEventData eventData)
        {
            // A change between press and click, such as a new session, a replaced pointer context,
            // a different context, a new pointer epoch or a changed surface, drops the click
            // silently.
            bool command = _pressed && eventData.button == PointerEventData.InputButton.Left &&
                eventData.pointerId == _pointerId && CanDispatch && _surface.Matches(_pressedSurface) &&
                Session == _pressedSession && _inputView.PointerContext == _pressedViewContext &&
                Context == _pressedContext &&
                UIInputCoordinator.Current.PointerEpoch == _pressedEpoch;
            // Reset before the command runs, so a second click cannot reuse this press.
            _pressed = false;
            UIInputCoordinator.Current?.ConsumePointer(eventData);
            if (command)
            {
                if (_pointerCommand != null) _pointerCommand(eventData);
                else base.OnPointerClick(eventData);
            }
        }
        public override void OnSubmit(BaseEventData eventData)
        {
            if (CanDispatch) base.OnSubmit(eventData);
        }
        protected override void OnDisable()
        {
            // A disabled button forgets its press, so re-enabling it cannot complete an old click.
            _pressed = false; base.OnDisable();
        }
    }
}
