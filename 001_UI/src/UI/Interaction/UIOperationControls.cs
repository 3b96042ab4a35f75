/*
 * Defines the value types that describe input operations, plus ScrollRect and Slider subclasses
 * that pass drags, wheel events and slider presses through only while a UIPointerOperation capture
 * is current. UIPressToken identifies a press by control and sequence number. UIOperationRequest
 * carries one event through guards and is copied with a new phase or with a registration and
 * session attached. The scroll view captures on potential drag and the slider on press; both keep
 * working while the capture stays current and end the interaction and release once it goes stale.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>Immutable key identifying one physical press and its Button source.</summary>
    public readonly struct UIPressToken : IEquatable<UIPressToken>
    {
        public UIPressToken(InputControl control, long sequence)
        {
            Control = control; Sequence = sequence;
        }

        public InputControl Control { get; }
        public long Sequence { get; }
        /// <summary>
        /// Equality compares the control reference and the sequence, so the same control pressed
        /// again with a new sequence is a different press.
        /// </summary>
        public bool Equals(UIPressToken other) => Control == other.Control && Sequence == other.Sequence;
        public override bool Equals(object obj) => obj is UIPressToken token && Equals(token);

        /// <summary>
        /// Multiplication binds tighter than XOR, so this is the control hash times 397, XOR the
        /// sequence hash; a null control contributes 0.
        /// </summary>
        public override int GetHashCode() => (Control?.GetHashCode() ?? 0) * 397 ^ Sequence.GetHashCode();
    }

    /// <summary>Event-scoped request handed to Action-independent operation guards.</summary>
    public readonly struct UIOperationRequest
    {
        public UIOperationRequest(Input.GameActions action,
            InputAction source, UIOperationPhase phase, UIPressToken press,
            UIOperationKind kind, Vector2 value, UIPointerSample pointer,
            long registration = 0, long session = 0)
        {
            Action = action; Source = source;
            Phase = phase; Press = press; Kind = kind; Value = value;
            Pointer = pointer; Registration = registration; Session = session;
        }

        public Input.GameActions Action { get; }
        public InputAction Source { get; }
        public UIOperationPhase Phase { get; }
        public UIPressToken Press { get; }
        public UIOperationKind Kind { get; }
        public Vector2 Value { get; }
        public UIPointerSample Pointer { get; }
        public long Registration { get; }
        public long Session { get; }
        /// <summary>
        /// Copies every field except the phase; registration and session carry over.
        /// </summary>
        public UIOperationRequest WithPhase(UIOperationPhase phase) =>
            new UIOperationRequest(Action, Source, phase, Press, Kind, Value,
                Pointer, Registration, Session);

        /// <summary>
        /// Stamps registration and session onto a copy, keeping the phase and the input data.
        /// </summary>
        public UIOperationRequest Capture(long registration, long session) =>
            new UIOperationRequest(Action, Source, Phase, Press, Kind, Value,
                Pointer, registration, session);
    }

    /// <summary>ScrollRect whose drag and wheel input pass through a pointer operation guard.</summary>
    public class UIOperationScrollRect : ScrollRect, IUIWheelOperation
    {
        [SerializeField] private UIPointerOperation _input;
        public override void OnInitializePotentialDrag(PointerEventData data)
        {
            // A drag can start only when the guard accepts the press; otherwise ScrollRect never
            // sees the pointer.
            if (_input && _input.Capture(data)) base.OnInitializePotentialDrag(data);
        }

        public override void OnBeginDrag(PointerEventData data)
        {
            if (_input && _input.IsCurrentPointer(data)) base.OnBeginDrag(data);
        }
        public override void OnDrag(PointerEventData data)
        {
            if (!_input || !_input.MatchesCapturedPointer(data)) return;
            // Once the capture goes stale mid-drag, the drag is ended, inertia is stopped and the
            // capture is released, so content stops moving.
            if (_input.IsCurrentPointer(data)) { base.OnDrag(data); return; }
            base.OnEndDrag(data); StopMovement(); _input?.Release();
        }

        public override void OnEndDrag(PointerEventData data)
        {
            // End events from other pointers are ignored; the captured pointer's end is handled
            // even if the capture is stale, so a stale drag still closes and releases.
            if (!_input || !_input.MatchesCapturedPointer(data)) return;
            base.OnEndDrag(data); _input.Release();
            UIInputCoordinator.Current?.ConsumePointer(data);
        }

        public UIOperationResult TryScroll(PointerEventData data)
        {
            // NotApplicable means this scroll view cannot scroll at all; ConsumedRejected means it
            // could scroll but the guard refuses dispatch.
            if (!isActiveAndEnabled || scrollSensitivity == 0 || !content || (!horizontal && !vertical))
                return UIOperationResult.NotApplicable;
            if (!_input || !_input.CanDispatch) return UIOperationResult.ConsumedRejected;
            base.OnScroll(data);
            return UIOperationResult.Executed;
        }

        public override void OnScroll(PointerEventData data)
        {
            UIOperationResult result = TryScroll(data);
            UIInputCoordinator.Current?.RecordScrollReceipt(data, result);
            // A NotApplicable wheel event is left unused; executed and rejected ones are both
            // marked used.
            if (result != UIOperationResult.NotApplicable) data.Use();
        }

        protected override void OnDisable()
        {
            _input?.Release(); base.OnDisable();
        }
    }

    /// <summary>Slider whose pointer input passes through a pointer operation guard.</summary>
    public sealed class UIOperationSlider : Slider
    {
        [SerializeField] private UIPointerOperation _input;
        public override void OnPointerDown(PointerEventData data)
        {
            // A non-interactable slider does not capture, so the press neither consumes the
            // pointer nor starts a value change.
            if (IsInteractable() && _input && _input.Capture(data)) base.OnPointerDown(data);
        }
        public override void OnDrag(PointerEventData data)
        {
            if (!_input || !_input.MatchesCapturedPointer(data)) return;
            // A stale capture, or a slider that became non-interactable mid-drag, releases instead
            // of changing the value.
            if (_input.IsCurrentPointer(data) && IsInteractable()) base.OnDrag(data);
            else _input.Release();
        }
        public override void OnPointerUp(PointerEventData data)
        {
            // Only the captured pointer's left-button release consumes the event and ends the
            // slider drag.
            if (data.button != PointerEventData.InputButton.Left ||
                !_input || !_input.MatchesCapturedPointer(data)) return;
            _input.Release(); UIInputCoordinator.Current?.ConsumePointer(data);
            base.OnPointerUp(data);
        }

        protected override void OnDisable()
        {
            _input?.Release(); base.OnDisable();
        }
    }
}
