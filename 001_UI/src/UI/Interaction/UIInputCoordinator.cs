using System;
using System.Collections.Generic;
using Input;
using Input.PlayerAction;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>
    /// シーンのUI入力を一か所で裁定する。Actionの開始・実行・解放をrouterの受け手へ配り、
    /// pointerの消費とview・描画contextの登録を管理する。
    /// </summary>
    public sealed class UIInputCoordinator : MonoBehaviour
    {
        /// <summary>
        /// A move direction counts as pressed from this stick or key actuation on.
        /// </summary>
        private const float MovePressPoint = 0.5f;

        private static readonly GameActions[] MoveActions =
        {
            GameActions.UpMoveAction, GameActions.DownMoveAction, GameActions.LeftMoveAction, GameActions.RightMoveAction
        };

        [SerializeField] private EventSystem _eventSystem;
        /// <summary>
        /// The root input views the scene holds; each initializes its own children.
        /// </summary>
        [SerializeField] private UIInputView[] _sceneViews = Array.Empty<UIInputView>();

        /// <summary>
        /// One pressed action: its routed capture, the request the target last received, and where
        /// the press came from.
        /// </summary>
        private sealed class ActiveOperation
        {
            public GameActions Action;
            public InputAction Source;
            public UIOperationCapture Capture;
            public UIOperationRequest Request;
            public bool IsMove;
        }

        private sealed class SourceRegistration
        {
            public InputAction Action;
            public IUIOperationTarget Target;
            public UIOperationKind Kind;
            public IDisposable RouterRegistration;
            public UIOperationCapture Capture;
            public UIOperationRequest Request;
            public Action<InputAction.CallbackContext> Started;
            public Action<InputAction.CallbackContext> Performed;
            public Action<InputAction.CallbackContext> Canceled;
        }

        private readonly Dictionary<GameActions, ActiveOperation> _active = new();
        private readonly List<SourceRegistration> _sources = new();
        private readonly List<UIInputView> _views = new();
        private readonly HashSet<BaseRaycaster> _raycasters = new();
        private readonly Dictionary<int, int> _pointerConsumedFrames = new();
        private readonly List<(InputAction Action, Action<InputAction.CallbackContext> Handler, int Kind)> _actionHandlers = new();
        private readonly Subject<Unit> _operationAvailabilityUpdated = new();
        private int _scrollConsumedFrame = -1;
        private long _pressSequence;
        private long _suppressionGeneration;
        private long _availabilitySignature;
        private bool _initialized;

        public static UIInputCoordinator Current { get; private set; }

        public UIShortcutRouter Router { get; private set; }

        public EventSystem EventSystem => _eventSystem ? _eventSystem : EventSystem.current;

        /// <summary>
        /// Rises whenever pointer presses taken before must stop counting: a view leaves, a subtree
        /// is invalidated, or input suppression starts.
        /// </summary>
        public long PointerEpoch { get; private set; } = 1L;

        public Observable<Unit> OperationAvailabilityUpdated => _operationAvailabilityUpdated;

        /// <summary>
        /// Builds the router and hooks every configured action once; a second call does nothing.
        /// makeCurrent publishes this coordinator as Current for the scene. The scene's views are
        /// then initialized with the router (again with the same router, a view does nothing).
        /// </summary>
        public void Initialize(bool makeCurrent)
        {
            if (!_initialized)
            {
                _initialized = true;
                Router = new UIShortcutRouter();
                Router.Diagnostics.Subscribe(message => Debug.LogWarning("[UIInputCoordinator] " + message));
                foreach (GameActions action in Enum.GetValues(typeof(GameActions)))
                {
                    var source = Utility.SaveData.GameData.GetInputAction(action);
                    if (source == null) continue;
                    var captured = action;
                    Hook(source, context => OnStarted(captured, context), 0);
                    Hook(source, context => OnPerformed(captured, context), 1);
                    Hook(source, context => OnCanceled(captured), 2);
                }

                var move = PlayerActionMap.Instance.GetMoveAction();
                if (move != null)
                {
                    Hook(move, OnMoveChanged, 1);
                    Hook(move, OnMoveChanged, 2);
                }
            }

            if (makeCurrent) Current = this;
            foreach (var view in _sceneViews) view.Initialize(Router);
        }

        public void RegisterRenderContext(Canvas canvas, GraphicRaycaster raycaster)
        {
            if (!canvas) throw new ArgumentNullException(nameof(canvas));
            if (!raycaster) throw new ArgumentNullException(nameof(raycaster));
            _raycasters.Add(raycaster);
        }

        public void RegisterView(UIInputView view)
        {
            if (!view) throw new ArgumentNullException(nameof(view));
            if (_views.Contains(view)) return;
            _views.Add(view);
            _operationAvailabilityUpdated.OnNext(Unit.Default);
        }

        /// <summary>
        /// Presses taken inside the leaving view stop counting.
        /// </summary>
        public void UnregisterView(UIInputView view)
        {
            if (!_views.Remove(view)) return;
            PointerEpoch++;
            _operationAvailabilityUpdated.OnNext(Unit.Default);
        }

        /// <summary>
        /// The nearest registered view at or above the transform.
        /// </summary>
        public UIInputView GetOwnerView(Transform transform)
        {
            if (!transform) throw new ArgumentNullException(nameof(transform));
            for (var current = transform; current; current = current.parent)
            {
                if (current.TryGetComponent<UIInputView>(out var view) && _views.Contains(view)) return view;
            }

            throw new InvalidOperationException("No registered input view owns " + transform.name + ".");
        }

        /// <summary>
        /// A pointer may act on a surface that is active, drawn from a registered render context,
        /// visible and not covered by a presented full-screen background.
        /// </summary>
        public bool CanDispatchPointer(UIOperationSurface surface)
        {
            if (Router == null || surface == null || KeyConfigInputCapturePolicy.IsInputSuppressed) return false;
            if (!surface.IsActive) return false;
            if (!surface.IsWorld && !_raycasters.Contains(surface.Raycaster)) return false;
            return !Router.IsBlocked(surface);
        }

        /// <summary>
        /// Marks the pointer event as taken by UI, so the world does not act on the same pointer in
        /// this frame.
        /// </summary>
        public void ConsumePointer(PointerEventData eventData)
        {
            if (eventData == null) return;
            eventData.Use();
            _pointerConsumedFrames[eventData.pointerId] = Time.frameCount;
        }

        /// <summary>
        /// A wheel event that UI handled or rejected is kept from the world for this frame; one UI
        /// did not apply to stays free.
        /// </summary>
        public void RecordScrollReceipt(PointerEventData eventData, UIOperationResult result)
        {
            if (eventData == null || result == UIOperationResult.NotApplicable) return;
            _scrollConsumedFrame = Time.frameCount;
            _pointerConsumedFrames[eventData.pointerId] = Time.frameCount;
        }

        /// <summary>
        /// World reactions to raw device activity (pointer movement, wheel, any key) need a world
        /// surface that no background covers; pointer activity also needs a pointer that UI did not
        /// take this frame and that is not over a UI graphic.
        /// </summary>
        public bool CanDispatchWorldActivity(UIOperationSurface surface, InputControl control)
        {
            if (Router == null || surface == null || !surface.IsActive || Router.IsBlocked(surface)) return false;
            if (KeyConfigInputCapturePolicy.IsInputSuppressed) return false;
            if (control?.device is not Pointer pointer) return true;
            if (_scrollConsumedFrame == Time.frameCount && control is UnityEngine.InputSystem.Controls.Vector2Control &&
                pointer is Mouse mouse && control == mouse.scroll) return false;
            foreach (var consumed in _pointerConsumedFrames)
                if (consumed.Value == Time.frameCount) return false;
            return !IsPointerOverUI(pointer);
        }

        /// <summary>
        /// True while the press that produced the request is still held by the same routed
        /// capture and that capture is still valid.
        /// </summary>
        public bool IsRequestCurrent(in UIOperationRequest request)
        {
            if (Router == null) return false;
            if (_active.TryGetValue(request.Action, out var operation) && operation.Request.Press.Equals(request.Press))
                return operation.Capture != null && Router.IsValid(operation.Capture, request);
            foreach (var source in _sources)
                if (source.Capture != null && source.Request.Action == request.Action && source.Request.Press.Equals(request.Press))
                    return Router.IsValid(source.Capture, request);
            return false;
        }

        public bool IsRequestHeld(in UIOperationRequest request)
        {
            if (!IsRequestCurrent(request)) return false;
            if (_active.TryGetValue(request.Action, out var operation))
                return operation.IsMove ? ReadMoveComponent(request.Action) >= MovePressPoint : operation.Source.IsPressed();
            return request.Source != null && request.Source.IsPressed();
        }

        /// <summary>
        /// The held amount (0 to 1) of the action, only while the target is the one that owns it.
        /// </summary>
        public float GetHeldValue(IUIOperationTarget target, GameActions action)
        {
            if (target == null || !_active.TryGetValue(action, out var operation)) return 0f;
            if (!ReferenceEquals(operation.Capture?.Target, target) || !IsRequestHeld(operation.Request)) return 0f;
            return operation.IsMove
                ? Mathf.Clamp01(ReadMoveComponent(action))
                : Mathf.Clamp01(operation.Source.ReadValue<float>());
        }

        /// <summary>
        /// Hands every performed event of the action to the target while the target is presented
        /// and not covered. The target only observes; it never takes routed actions.
        /// </summary>
        public IDisposable RegisterPerformedSource(InputAction action, IUIOperationTarget target)
        {
            return RegisterSource(action, target, UIOperationKind.Shortcut);
        }

        /// <summary>
        /// Gives the target navigation requests from the action: Started when it is actuated,
        /// Performed as the value changes, Released when it returns to rest.
        /// </summary>
        public IDisposable RegisterNavigationSource(InputAction action, IUIOperationTarget target)
        {
            return RegisterSource(action, target, UIOperationKind.Navigation);
        }

        /// <summary>
        /// Voids captures and pointer presses for everything under root; held operations there are
        /// aborted.
        /// </summary>
        public void InvalidateOperationsUnder(Transform root)
        {
            if (!root || Router == null) return;
            Router.InvalidateCapturesUnder(root);
            PointerEpoch++;
            foreach (var view in _views)
                if (view && view.transform.IsChildOf(root)) view.InvalidatePointerContext();
            foreach (var operation in new List<ActiveOperation>(_active.Values))
            {
                var graphic = operation.Capture?.Surface?.Graphic;
                if (graphic && graphic.transform.IsChildOf(root)) Abort(operation);
            }

            _operationAvailabilityUpdated.OnNext(Unit.Default);
        }

        private void Update()
        {
            if (Router == null) return;
            Router.ProcessViewportValidationAfterCanvas();
            if (KeyConfigInputCapturePolicy.IsInputSuppressed &&
                _suppressionGeneration != KeyConfigInputCapturePolicy.SuppressionGeneration)
            {
                // A new suppression voids everything held before it.
                _suppressionGeneration = KeyConfigInputCapturePolicy.SuppressionGeneration;
                PointerEpoch++;
                foreach (var operation in new List<ActiveOperation>(_active.Values)) Abort(operation);
            }

            // Held operations whose target went away, changed context or became covered end here
            // with an Aborted phase.
            foreach (var operation in new List<ActiveOperation>(_active.Values))
            {
                if (operation.Capture != null && !Router.IsValid(operation.Capture, operation.Request)) Abort(operation);
            }

            // A view presenting or hiding changes its session; that, or a change in the cancel
            // targets on show, can change which operations are available.
            var signature = Router.HasCancelableTarget ? 1L : 0L;
            foreach (var view in _views)
                if (view) signature = signature * 31L + view.Session;
            if (signature != _availabilitySignature)
            {
                _availabilitySignature = signature;
                _operationAvailabilityUpdated.OnNext(Unit.Default);
            }
        }

        private void OnDestroy()
        {
            foreach (var operation in new List<ActiveOperation>(_active.Values)) Abort(operation);
            foreach (var (action, handler, kind) in _actionHandlers) Unhook(action, handler, kind);
            _actionHandlers.Clear();
            foreach (var source in _sources.ToArray()) RemoveSource(source);
            _views.Clear();
            _raycasters.Clear();
            if (Current == this) Current = null;
            Router?.Dispose();
            Router = null;
            _operationAvailabilityUpdated.Dispose();
        }

        private void OnStarted(GameActions action, in InputAction.CallbackContext context)
        {
            if (_active.TryGetValue(action, out var previous)) Abort(previous);
            if (Router == null || KeyConfigInputCapturePolicy.IsInputSuppressed) return;
            BeginOperation(action, context.action, context.control, ReadValue(context), false);
        }

        private void OnPerformed(GameActions action, in InputAction.CallbackContext context)
        {
            if (!_active.TryGetValue(action, out var operation)) return;
            operation.Request = new UIOperationRequest(action, operation.Source, UIOperationPhase.Performed,
                operation.Request.Press, operation.Request.Kind, ReadValue(context), operation.Request.Pointer);
            if (operation.Capture != null) Router.Dispatch(operation.Capture, operation.Request);
        }

        private void OnCanceled(GameActions action)
        {
            if (!_active.TryGetValue(action, out var operation)) return;
            _active.Remove(action);
            Router?.End(operation.Capture, operation.Request.WithPhase(UIOperationPhase.Released));
        }

        /// <summary>
        /// Splits the move vector into the four move actions, each pressed from MovePressPoint on.
        /// </summary>
        private void OnMoveChanged(InputAction.CallbackContext context)
        {
            var value = context.phase == InputActionPhase.Canceled ? Vector2.zero : context.ReadValue<Vector2>();
            foreach (var action in MoveActions)
            {
                var component = MoveComponent(value, action);
                var pressed = component >= MovePressPoint;
                var held = _active.TryGetValue(action, out var operation);
                if (pressed && !held && Router != null && !KeyConfigInputCapturePolicy.IsInputSuppressed)
                {
                    operation = BeginOperation(action, context.action, context.control, new Vector2(component, 0f), true);
                    if (operation != null && operation.Capture != null)
                    {
                        operation.Request = operation.Request.WithPhase(UIOperationPhase.Performed);
                        Router.Dispatch(operation.Capture, operation.Request);
                    }
                }
                else if (!pressed && held)
                {
                    OnCanceled(action);
                }
            }
        }

        private ActiveOperation BeginOperation(GameActions action, InputAction source, InputControl control, Vector2 value, bool isMove)
        {
            var kind = control?.device is Pointer ? UIOperationKind.Pointer : UIOperationKind.Shortcut;
            var request = new UIOperationRequest(action, source, UIOperationPhase.Started,
                new UIPressToken(control, ++_pressSequence), kind, value, SamplePointer());
            var captures = Router.CaptureAll(action);
            var capture = captures.Count == 0 ? null : captures.Count == 1 ? captures[0] : Router.SelectCapture(captures);
            if (kind == UIOperationKind.Pointer && capture != null && !capture.Rejected && capture.Target != null &&
                !capture.Target.Surface.IsWorld && !CanDispatchPointer(capture.Target.Surface))
                capture = null;
            if (capture != null && !capture.Rejected && !ResolveStartedConflict(capture, request)) return null;

            var operation = new ActiveOperation
            {
                Action = action, Source = source, Capture = capture, Request = request, IsMove = isMove
            };
            _active[action] = operation;
            if (capture != null) Router.Dispatch(capture, request);
            return operation;
        }

        /// <summary>
        /// When the target already holds another started action, it decides which one goes on: the
        /// loser is aborted, or the new press is refused. No decision lets both go on.
        /// </summary>
        private bool ResolveStartedConflict(UIOperationCapture capture, in UIOperationRequest request)
        {
            if (capture.Target is not IUIStartedOperationConflictTarget conflictTarget) return true;
            foreach (var other in new List<ActiveOperation>(_active.Values))
            {
                if (other.Action == request.Action || !ReferenceEquals(other.Capture?.Target, capture.Target)) continue;
                var winner = conflictTarget.ResolveStartedConflict(other.Request, request);
                if (winner == null) continue;
                if (winner.Value == request.Action) Abort(other);
                else return false;
            }

            return true;
        }

        private void Abort(ActiveOperation operation)
        {
            if (_active.TryGetValue(operation.Action, out var current) && current == operation) _active.Remove(operation.Action);
            if (operation.Capture != null) Router?.Cancel(operation.Capture, operation.Request);
        }

        private IDisposable RegisterSource(InputAction action, IUIOperationTarget target, UIOperationKind kind)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (Router == null) throw new InvalidOperationException("The coordinator must be initialized.");
            var source = new SourceRegistration
            {
                Action = action, Target = target, Kind = kind, RouterRegistration = Router.Register(target)
            };
            source.Started = context => OnSourceEvent(source, context, UIOperationPhase.Started);
            source.Performed = context => OnSourceEvent(source, context, UIOperationPhase.Performed);
            source.Canceled = context => OnSourceEvent(source, context, UIOperationPhase.Released);
            if (kind == UIOperationKind.Navigation) action.started += source.Started;
            action.performed += source.Performed;
            if (kind == UIOperationKind.Navigation) action.canceled += source.Canceled;
            _sources.Add(source);
            return Disposable.Create(() => RemoveSource(source));
        }

        private void RemoveSource(SourceRegistration source)
        {
            if (!_sources.Remove(source)) return;
            source.Action.started -= source.Started;
            source.Action.performed -= source.Performed;
            source.Action.canceled -= source.Canceled;
            if (source.Capture != null) Router?.Cancel(source.Capture, source.Request);
            source.RouterRegistration?.Dispose();
        }

        private void OnSourceEvent(SourceRegistration source, InputAction.CallbackContext context, UIOperationPhase phase)
        {
            if (Router == null) return;
            if (phase == UIOperationPhase.Released)
            {
                if (source.Capture != null) Router.End(source.Capture, source.Request.WithPhase(phase));
                source.Capture = null;
                return;
            }

            if (KeyConfigInputCapturePolicy.IsInputSuppressed) return;
            var value = ReadValue(context);
            var isNewPress = phase == UIOperationPhase.Started || source.Kind != UIOperationKind.Navigation || source.Capture == null;
            if (isNewPress)
            {
                source.Capture = Router.CaptureNavigation(source.Target);
                if (source.Capture == null) return;
                source.Request = new UIOperationRequest(DirectionOf(value), context.action, phase,
                    new UIPressToken(context.control, ++_pressSequence), source.Kind, value, SamplePointer());
            }
            else
            {
                source.Request = new UIOperationRequest(source.Request.Action, context.action, phase,
                    source.Request.Press, source.Kind, value, source.Request.Pointer);
            }

            Router.Dispatch(source.Capture, source.Request);
            // Observed sources only ever see single performed events, so nothing stays held.
            if (source.Kind != UIOperationKind.Navigation) source.Capture = null;
        }

        private void Hook(InputAction action, Action<InputAction.CallbackContext> handler, int kind)
        {
            if (kind == 0) action.started += handler;
            else if (kind == 1) action.performed += handler;
            else action.canceled += handler;
            _actionHandlers.Add((action, handler, kind));
        }

        private static void Unhook(InputAction action, Action<InputAction.CallbackContext> handler, int kind)
        {
            if (kind == 0) action.started -= handler;
            else if (kind == 1) action.performed -= handler;
            else action.canceled -= handler;
        }

        private bool IsPointerOverUI(Pointer pointer)
        {
            var eventSystem = EventSystem;
            if (!eventSystem || !eventSystem.isActiveAndEnabled) return false;
            var data = new PointerEventData(eventSystem) { position = pointer.position.ReadValue() };
            var results = new List<RaycastResult>();
            eventSystem.RaycastAll(data, results);
            foreach (var result in results)
                if (result.gameObject && result.module && _raycasters.Contains(result.module)) return true;
            return false;
        }

        private static UIPointerSample SamplePointer()
        {
            var pointer = Pointer.current;
            return pointer == null
                ? default
                : new UIPointerSample(pointer.position.ReadValue(), 0, pointer.displayIndex.ReadValue());
        }

        private static Vector2 ReadValue(in InputAction.CallbackContext context)
        {
            if (context.action == PlayerActionMap.Instance.GetMoveAction()) return context.ReadValue<Vector2>();
            return context.action.type == InputActionType.Button ? new Vector2(context.ReadValue<float>(), 0f) : default;
        }

        private static float ReadMoveComponent(GameActions action)
        {
            var move = PlayerActionMap.Instance.GetMoveAction();
            return move != null && move.enabled ? MoveComponent(move.ReadValue<Vector2>(), action) : 0f;
        }

        private static float MoveComponent(Vector2 value, GameActions action) => action switch
        {
            GameActions.UpMoveAction => value.y,
            GameActions.DownMoveAction => -value.y,
            GameActions.LeftMoveAction => -value.x,
            GameActions.RightMoveAction => value.x,
            _ => 0f
        };

        /// <summary>
        /// The move action along the larger axis of the value; horizontal wins a tie.
        /// </summary>
        private static GameActions DirectionOf(Vector2 value)
        {
            if (Mathf.Abs(value.x) >= Mathf.Abs(value.y))
                return value.x < 0f ? GameActions.LeftMoveAction : GameActions.RightMoveAction;
            return value.y < 0f ? GameActions.DownMoveAction : GameActions.UpMoveAction;
        }
    }
}
