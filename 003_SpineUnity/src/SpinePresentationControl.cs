/*
 * Internal state containers for the presentation system. A clock captures an operation handle's
 * synchronized time together with its revision. A snapshot gathers one capture of actor-wide
 * settings plus per-track arrays with 16 fixed slots. Each track keeps its current, pending and
 * submitted plans and transitions, alongside the handles and revision counters that go with them.
 */
using UnityEngine;

namespace Spine.Unity
{
    internal readonly struct SpinePresentationClock
    {
        internal readonly long Revision;
        internal readonly float Seconds;

        /// <summary>
        /// Revision stays 0 unless the handle exists, is not terminal and has synchronized time,
        /// while Seconds is read whenever the handle exists; a terminal handle therefore gives its
        /// last time with Revision 0.
        /// </summary>
        internal SpinePresentationClock(SpineOperationHandle handle)
        {
            Revision = handle != null && !handle.IsTerminal &&
                handle.HasSynchronizedTime ? handle.Revision : 0L;
            Seconds = handle == null ? 0f : handle.SynchronizedTime;
        }
    }

    internal sealed class SpinePresentationSnapshot
    {
        internal int Session;
        internal long PoseRevision;
        internal bool Reset;
        internal bool SetupPose;
        internal string Skin;
        internal float ScaleX;
        internal float ScaleY;
        internal float TimeScale;
        internal Color Color;
        internal SpinePresentationResult PoseResult;
        internal int GraphEntries;
        internal int MixingDepth;
        /// <summary>
        /// Each array has 16 slots, the same number as TrackCapacity in
        /// SpinePresentationDiagnostics.
        /// </summary>
        internal readonly SpinePresentationRequest[] Tracks =
            new SpinePresentationRequest[16];
        internal readonly SpinePresentationTrackResult[] Results =
            new SpinePresentationTrackResult[16];
        internal readonly string[] Directions =
            new string[16];
        internal readonly SpinePresentationClock[] ActiveClocks =
            new SpinePresentationClock[16];
        internal readonly SpinePresentationClock[] CandidateClocks =
            new SpinePresentationClock[16];
    }

    internal sealed class SpinePresentationTrack
    {
        internal SpineTrackPlan State;
        internal SpineTrackPlan PendingPlan;
        internal SpineTrackPlan SubmittedPlan;
        internal SpineStateTransition Transition;
        internal SpineStateTransition PendingTransition;
        internal SpineStateTransition SubmittedTransition;
        internal long StateRevision;
        internal long Revision;
        internal long Acknowledged;
        internal long AppliedRevision;
        internal long StateAppliedRevision;
        internal long CancelledThroughRevision;
        internal SpineOperationHandle Active;
        internal SpineOperationHandle Pending;
        internal SpineOperationHandle Submitted;
        internal SpinePresentationResult LastResult;
        internal bool Interrupt;
        internal bool FinishCurrent;
        internal bool CancellationPending;
        internal long PendingSince;

        /// <summary>
        /// Only handles not yet terminal receive the given status, so a finished result is never
        /// overwritten. Afterwards all three handle references and the pending and submitted plans
        /// are dropped, while State, Transition and the revision counters are kept.
        /// </summary>
        internal void CancelHandles(SpineOperationStatus status)
        {
            if (Active != null && !Active.IsTerminal) Active.Status = status;
            if (Pending != null && !Pending.IsTerminal) Pending.Status = status;
            if (Submitted != null && !Submitted.IsTerminal) Submitted.Status = status;
            Active = Pending = Submitted = null;
            PendingPlan = SubmittedPlan = null;
        }
    }
}
