/*
 * Decides whether a drop request may start or commit. The permission value fixes the game-sequence
 * and world-input gates once, at construction. Each check then adds its own state requirement to
 * the target conditions shared through CanUseTarget. A separate request object carries the target
 * grid, a session number and an optional context.
 */
#nullable enable
using System;
using Map;

namespace Input.PlayerAction
{
    internal readonly struct DropMomokoInputPermission
    {
        internal DropMomokoInputPermission(
            bool gameSequenceAllowed,
            bool gameplayWorldInputBlocked)
        {
            // Computed once and never updated, so a change in either flag needs a new permission
            // value.
            CanKeepHoleReady = gameSequenceAllowed && !gameplayWorldInputBlocked;
        }

        internal bool CanKeepHoleReady { get; }

        internal bool CanStart(
            DropMomokoInputState state,
            bool targetIsOwned,
            bool dropAnimationIsReady,
            bool surfaceIsBlocked)
        {
            // Starting is allowed only from BirdsEyeSelecting.
            return state == DropMomokoInputState.BirdsEyeSelecting
                && CanUseTarget(targetIsOwned, dropAnimationIsReady, surfaceIsBlocked);
        }

        internal bool CanCommit(
            DropMomokoInputState state,
            bool sameRequest,
            bool targetIsOwned,
            bool dropAnimationIsReady,
            bool surfaceIsBlocked)
        {
            // Committing needs the camera-return state and the same request that started the drop;
            // every target condition is checked again.
            return state == DropMomokoInputState.DropReturningCamera
                && sameRequest
                && CanUseTarget(targetIsOwned, dropAnimationIsReady, surfaceIsBlocked);
        }

        private bool CanUseTarget(
            bool targetIsOwned,
            bool dropAnimationIsReady,
            bool surfaceIsBlocked)
        {
            // CanKeepHoleReady is part of this check, so blocked world input makes both CanStart
            // and CanCommit false whatever the state.
            return CanKeepHoleReady && targetIsOwned && dropAnimationIsReady && !surfaceIsBlocked;
        }
    }

    internal sealed class DropMomokoRequest
    {
        internal DropMomokoRequest(ParentGrid target, long session, object? context)
        {
            // A null target throws. Session and context are stored without checks, and context may
            // be null.
            Target = target ?? throw new ArgumentNullException(nameof(target));
            Session = session;
            Context = context;
        }

        internal ParentGrid Target { get; }
        internal long Session { get; }
        internal object? Context { get; }
    }
}
