/*
 * Tracks one paste gesture through Idle, Holding, ExecutingHeld and ExecutingReleased, stamping
 * each started gesture with an increasing generation. Callers start a gesture and then begin each
 * execution with its generation. On completion the state goes back to Holding if the input is
 * still held, or to Idle if it was released meanwhile. Calls that carry a stale generation leave
 * the state unchanged.
 */
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input.PlayerAction
{
    public sealed class PasteInputStateMachine
    {
        int _gestureGeneration;

        public PasteInputState State { get; private set; } = PasteInputState.Idle;
        public int GestureGeneration => _gestureGeneration;

        public bool TryStart(out int gestureGeneration)
        {
            // On failure the current generation is reported unchanged.
            gestureGeneration = _gestureGeneration;
            if (State != PasteInputState.Idle)
            {
                return false;
            }

            // For example, generation 3 becomes 4; only 4 then passes the later checks.
            gestureGeneration = ++_gestureGeneration;
            State = PasteInputState.Holding;
            return true;
        }

        public bool TryBeginExecution(int gestureGeneration)
        {
            if (gestureGeneration != _gestureGeneration ||
                State != PasteInputState.Holding)
            {
                return false;
            }

            State = PasteInputState.ExecutingHeld;
            return true;
        }

        public bool Cancel()
        {
            switch (State)
            {
                case PasteInputState.Holding:
                    State = PasteInputState.Idle;
                    return true;
                case PasteInputState.ExecutingHeld:
                    // A release during an execution is deferred: the execution finishes first,
                    // then CompleteExecution moves the state to Idle.
                    State = PasteInputState.ExecutingReleased;
                    return true;
                default:
                    return false;
            }
        }

        public PasteInputState CompleteExecution(int gestureGeneration)
        {
            if (gestureGeneration != _gestureGeneration)
            {
                // A stale generation only reports the current state.
                return State;
            }

            switch (State)
            {
                case PasteInputState.ExecutingHeld:
                    // Still held, so the next execution of the same gesture can begin.
                    State = PasteInputState.Holding;
                    break;
                case PasteInputState.ExecutingReleased:
                    State = PasteInputState.Idle;
                    break;
            }

            return State;
        }

        public void Dispose()
        {
            // No method leaves Disposed, so TryStart fails from then on.
            State = PasteInputState.Disposed;
        }
    }
}
