/*
 * Tracks the drop flow as a small state machine. It moves from Inactive to bird's-eye selection,
 * then to a camera return that either goes back to Inactive or, for a drop, reaches HoleReady
 * until TryExitHole. Each Try method changes state only from its one expected state, and false
 * means the event did not fit the current state.
 */
using System;
using UnityEngine;

namespace Input.PlayerAction
{
    internal sealed class DropMomokoInputStateMachine : IDisposable
    {
        internal DropMomokoInputState State { get; private set; }
        internal bool IsBirdsEyeSelecting => State == DropMomokoInputState.BirdsEyeSelecting;
        internal bool IsHoleReady => State == DropMomokoInputState.HoleReady;

        internal bool TryEnterBirdsEyeView()
        {
            if (State != DropMomokoInputState.Inactive) return false;
            State = DropMomokoInputState.BirdsEyeSelecting;
            return true;
        }

        internal bool TryBeginNormalReturn()
        {
            if (State != DropMomokoInputState.BirdsEyeSelecting) return false;
            State = DropMomokoInputState.ReturningNormally;
            return true;
        }

        internal bool TryBeginDropReturn(bool isRequestEligible)
        {
            // A drop return also needs the caller's eligibility flag. When it is refused,
            // selection stays active.
            if (!isRequestEligible || State != DropMomokoInputState.BirdsEyeSelecting)
                return false;
            State = DropMomokoInputState.DropReturningCamera;
            return true;
        }

        internal bool TryRollbackDropReturn()
        {
            // Undoes a drop return that has started, going back to bird's-eye selection.
            if (State != DropMomokoInputState.DropReturningCamera) return false;
            State = DropMomokoInputState.BirdsEyeSelecting;
            return true;
        }

        internal bool TryCompleteCameraReturn(bool isDrop)
        {
            DropMomokoInputState expected = isDrop
                ? DropMomokoInputState.DropReturningCamera
                : DropMomokoInputState.ReturningNormally;
            if (State != expected) return false;
            State = isDrop
                ? DropMomokoInputState.HoleReady
                : DropMomokoInputState.Inactive;
            return true;
        }

        internal bool TryExitHole()
        {
            if (State != DropMomokoInputState.HoleReady) return false;
            State = DropMomokoInputState.Inactive;
            return true;
        }

        internal void RecoverCameraReturn()
        {
            // Forces either return state back to Inactive without completing it. Every other state
            // is left as it is.
            if (State == DropMomokoInputState.ReturningNormally
                || State == DropMomokoInputState.DropReturningCamera)
                State = DropMomokoInputState.Inactive;
        }

        public void Dispose()
        {
            // Disposed matches no expected state, so every later transition returns false.
            State = DropMomokoInputState.Disposed;
        }
    }
}
