/*
 * Turns router move and confirm actions into Unity EventSystem move and submit events for the
 * selectable focused inside this object. Initialize wires two action targets to the router. After
 * that, LateUpdate calls RefreshSelection every frame, so the targets' surfaces, operation
 * contexts and visibility follow whatever the EventSystem has selected. A held direction fires
 * once on Performed, then repeats from LateUpdate until the coordinator stops treating the request
 * as current. ChangePage swaps the page context, and Shutdown hides both targets and drops the
 * coordinator, which stops the per-frame refresh.
 */
using System;
using Input;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaConfiguredNavigation : MonoBehaviour
    {
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private UIActionTarget _moveTarget;
        [SerializeField] private UIActionTarget _submitTarget;
        private UIInputCoordinator _coordinator;
        private Selectable _selection;
        private UIOperationRequest _moveRequest;
        /// <summary>
        /// Gates the repeat in LateUpdate and whether RefreshSelection relocates the move target's
        /// surface.
        /// </summary>
        private bool _moving;
        private float _nextRepeat;
        /// <summary>
        /// Compared only by identity; Initialize and every ChangePage create a fresh object, so the
        /// previous page's context never matches again.
        /// </summary>
        private object _pageContext;
        private object _selectionContext;
        /// <summary>
        /// Optional source for the move target's surface; when unset or returning null, the
        /// selected element's graphic is used.
        /// </summary>
        private Func<Graphic> _bodyGraphic;

        public void SetBodyProvider(Func<Graphic> provider) => _bodyGraphic = provider;

        public void Initialize(UIInputCoordinator coordinator, Canvas canvas, GraphicRaycaster raycaster)
        {
            if (!_inputView || !_moveTarget || !_submitTarget || !coordinator)
                throw new InvalidOperationException("Encyclopedia navigation dependencies are missing.");
            _coordinator = coordinator;
            _inputView.Initialize(coordinator.Router, canvas, raycaster);
            _pageContext = new object();
            _moveTarget.ClearCommands();
            _submitTarget.ClearCommands();
            _moveTarget.InitializeGenerated(coordinator.Router, _pageContext, HasSelection);
            _submitTarget.InitializeGenerated(coordinator.Router, _pageContext, HasSelection);
            foreach (var action in new[]
                     {
                         GameActions.UpMoveAction, GameActions.DownMoveAction,
                         GameActions.LeftMoveAction, GameActions.RightMoveAction
                     })
                _moveTarget.Bind(action, UIOperationPhase.Performed, Move, null, _ =>
                {
                    _moving = false;
                    return;
                });
            // Started is bound only to report NotApplicable, so moves run on Performed; its final
            // callback, like the Performed one, clears _moving.
            foreach (var action in new[]
                     {
                         GameActions.UpMoveAction, GameActions.DownMoveAction,
                         GameActions.LeftMoveAction, GameActions.RightMoveAction
                     })
                _moveTarget.Bind(action, UIOperationPhase.Started, _ => UIOperationResult.NotApplicable, null, _ =>
                {
                    _moving = false;
                    return;
                });
            _submitTarget.Bind(GameActions.MainAction, UIOperationPhase.Performed, Submit, null, null);
            _submitTarget.Bind(GameActions.ConfirmAction, UIOperationPhase.Performed, Submit, null, null);
            RefreshSelection();
        }

        public void ChangePage()
        {
            _moving = false;
            _pageContext = new object();
            // Skipped before Initialize and after Shutdown, when no coordinator exists to read the
            // selection from.
            if (_coordinator) RefreshSelection();
        }

        private bool HasSelection() => _selection && _selection.IsActive() && _selection.IsInteractable();

        private void RefreshSelection()
        {
            // Includes inactive children, but only buttons drawn on the input view's own canvas
            // are initialized against it.
            foreach (var button in GetComponentsInChildren<UIOperationButton>(true))
                if (button.targetGraphic && button.targetGraphic.canvas == _inputView.Canvas)
                    button.InitializeDynamic(_inputView, button.GetComponent<IUIOperationContextOwner>());
            var selectedObject = _coordinator.EventSystem.currentSelectedGameObject;
            var selected = selectedObject && selectedObject.transform.IsChildOf(transform)
                ? selectedObject.GetComponent<Selectable>()
                : null;
            // A missing selection, or one outside this hierarchy, clears _selection so
            // HasSelection fails, and hides both targets.
            if (!selected || !selected.targetGraphic)
            {
                _selection = null;
                _moveTarget.SetPresentation(_inputView.Session, false);
                _submitTarget.SetPresentation(_inputView.Session, false);
                return;
            }

            var owner = selectedObject.GetComponent<IUIOperationContextOwner>();
            // Falls back to the Selectable itself when no owner supplies a context, so moving
            // between plain selectables still counts as a change.
            var context = (object)owner?.OperationContext ?? selected;
            var selectionChanged = _selection != selected || _selectionContext != context;
            _selectionContext = context;
            _selection = selected;
            var graphic = selected.targetGraphic;
            var canvas = graphic.canvas;
            var raycaster = _inputView.Raycaster;
            // A selection on a nested canvas must sit under this transform and carry its own
            // GraphicRaycaster, otherwise this throws.
            if (canvas != _inputView.Canvas)
            {
                if (!canvas || !canvas.transform.IsChildOf(transform))
                    throw new InvalidOperationException("Encyclopedia selection moved outside its render owner.");
                raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (!raycaster) throw new InvalidOperationException("Dynamic selection Canvas has no GraphicRaycaster.");
            }

            // During a held move without a body provider, the move surface stays where it was
            // instead of following each newly selected element.
            if (!_moving || _bodyGraphic != null)
            {
                var movementGraphic = _bodyGraphic?.Invoke() ?? graphic;
                _moveTarget.SetGeneratedSurface(movementGraphic, movementGraphic.canvas,
                    movementGraphic.canvas == _inputView.Canvas ? _inputView.Raycaster : raycaster);
                _moveTarget.SetOperationContext(_pageContext, null);
            }
            // Rebuilt only on change. At call time the predicate requires the selectable to be
            // alive, its owner to still report the captured context (or null when there was no
            // owner), and it to still be the EventSystem's selection.
            if (selectionChanged)
            {
                _submitTarget.SetOperationContext(context, _ => selected &&
                    selectedObject.GetComponent<IUIOperationContextOwner>()?.OperationContext == (owner == null ? null : context) &&
                    _coordinator.EventSystem.currentSelectedGameObject == selectedObject);
            }
            _submitTarget.SetGeneratedSurface(graphic, canvas, raycaster);
            if (_inputView.Session == 0) _inputView.BeginPresentation();
            _moveTarget.SetPresentation(_inputView.Session, true);
            _submitTarget.SetPresentation(_inputView.Session, true);
        }

        private UIOperationResult Move(UIOperationRequest request)
        {
            _moveRequest = request;
            _moving = true;
            // The first repeat comes 0.35 s after the press, and later ones every 0.1 s. A press
            // at t=2.00 moves at 2.00, then on the first frames at or past 2.35, 2.45, 2.55.
            _nextRepeat = Time.unscaledTime + 0.35f;
            SendMove(request.Action);
            return UIOperationResult.Executed;
        }

        private void SendMove(GameActions action)
        {
            if (!HasSelection()) return;
            var direction = action == GameActions.UpMoveAction ? MoveDirection.Up
                : action == GameActions.DownMoveAction ? MoveDirection.Down
                : action == GameActions.LeftMoveAction ? MoveDirection.Left : MoveDirection.Right;
            var data = new AxisEventData(_coordinator.EventSystem) { moveDir = direction };
            ExecuteEvents.Execute(_selection.gameObject, data, ExecuteEvents.moveHandler);
            RefreshSelection();
        }

        private UIOperationResult Submit(UIOperationRequest request)
        {
            if (request.Kind == global::UI.Interaction.UIOperationKind.Pointer)
                return UIOperationResult.ConsumedRejected;
            // Also rejected when the EventSystem's selection has moved away from the tracked one.
            if (!HasSelection() || _coordinator.EventSystem.currentSelectedGameObject != _selection.gameObject)
                return UIOperationResult.ConsumedRejected;
            ExecuteEvents.Execute(_selection.gameObject, new BaseEventData(_coordinator.EventSystem), ExecuteEvents.submitHandler);
            return UIOperationResult.Executed;
        }

        private void LateUpdate()
        {
            if (!_coordinator) return;
            // Repeating ends once the coordinator no longer treats the stored request as current.
            if (_moving && !_coordinator.IsRequestCurrent(in _moveRequest)) _moving = false;
            RefreshSelection();
            if (_moving && Time.unscaledTime >= _nextRepeat)
            {
                _nextRepeat = Time.unscaledTime + 0.1f;
                SendMove(_moveRequest.Action);
            }
        }

        public void Shutdown()
        {
            _moving = false;
            _selection = null;
            // Bindings stay in place; nothing refreshes again until Initialize supplies a
            // coordinator.
            if (_moveTarget) _moveTarget.SetPresentation(_inputView.Session, false);
            if (_submitTarget) _submitTarget.SetPresentation(_inputView.Session, false);
            _coordinator = null;
        }
    }
}
