/*
 * Defines the contract that a UI operation target meets: its surface, context, session and
 * presentation state, the actions it is a candidate for, and checking, executing and cancelling a
 * request. It adds hooks for resolving started-operation conflicts and for owning an operation
 * context.
 */
using Input;
using R3;
using Telemetry;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    public interface IUIStartedOperationConflictTarget
    {
        /// <summary>
        /// The nullable GameActions result lets an implementation yield no action for the pair of
        /// conflicting requests.
        /// </summary>
        GameActions? ResolveStartedConflict(
            in UIOperationRequest first,
            in UIOperationRequest second);
    }

    public interface IUIOperationContextOwner
    {
        object OperationContext { get; }
    }

    public interface IUIOperationTarget
    {
        UIOperationSurface Surface { get; }
        object Context { get; }
        long Session { get; }
        bool IsPresented { get; }
        bool IsCandidate(GameActions action);
        bool CanExecute(in UIOperationRequest request);
        UIOperationResult Execute(in UIOperationRequest request);
        void Cancel(in UIOperationRequest request);
    }
}
