/*
 * Defines the public surface for driving a Spine presentation: immutable track plans made of
 * segments, handles that report the status of an accepted operation, a lightweight writer value
 * that forwards every request to its owning SpinePresentation, and a read-only diagnostics record.
 * A writer carries its session, epoch and channel so the owner can check each call against them. A
 * writer without an owner answers every request with RejectedStale instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using Spine;
using UnityEngine;

namespace Spine.Unity
{
    public sealed class SpineTrackPlan : IEquatable<SpineTrackPlan>
    {
        private readonly SpinePresentationSegment[] segments;
        public bool Directional { get; }
        public int Count => segments.Length;
        public SpinePresentationSegment this[int index] => segments[index];
        /// <summary>
        /// Shared one-segment plan holding SpinePresentationSegment.Clear.
        /// </summary>
        public static readonly SpineTrackPlan Clear = new SpineTrackPlan(SpinePresentationSegment.Clear);
        public SpineTrackPlan(params SpinePresentationSegment[] segments) : this(false, segments) { }
        /// <summary>
        /// Plans need 1 to 32 segments, the same limit as PlanCapacity; a null, empty or longer
        /// array throws ArgumentException. The array is cloned so later writes to the caller's
        /// array do not change the plan.
        /// </summary>
        public SpineTrackPlan(bool directional, params SpinePresentationSegment[] segments)
        {
            if (segments == null || segments.Length == 0 ||
                segments.Length > 32) {
                throw new ArgumentException(
                    "A presentation plan must fit the segment budget.", nameof(segments));
            }
            this.segments = (SpinePresentationSegment[])segments.Clone();
            Directional = directional;
        }

        /// <summary>
        /// Plans are equal only with the same Directional flag and the same segments in the same
        /// order, so [A, B] and [B, A] differ.
        /// </summary>
        public bool Equals(SpineTrackPlan other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other == null || Count != other.Count ||
                Directional != other.Directional) {
                return false;
            }
            for (int i = 0; i < Count; i++) {
                if (!segments[i].Equals(other.segments[i])) return false;
            }
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as SpineTrackPlan);
        /// <summary>
        /// Starts from the Directional hash and folds each segment in order as (hash * 397) ^
        /// segmentHash, wrapping on overflow in the unchecked block. Equal plans give equal hashes
        /// as long as segment hashes agree with segment equality.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked {
                int hash = Directional.GetHashCode();
                foreach (var segment in segments) hash = hash * 397 ^ segment.GetHashCode();
                return hash;
            }
        }
    }

    public sealed class SpineOperationHandle
    {
        internal readonly SpinePresentation Owner;
        internal readonly long Revision;
        internal readonly int Track;
        internal bool SupportsTimeSynchronization;
        internal bool HasSynchronizedTime;
        internal float SynchronizedTime;

        public long Id { get; }
        public int Session { get; }
        public SpineOperationStatus Status { get; internal set; }
        public SpinePresentationResult Result { get; internal set; }
        /// <summary>
        /// Terminal means any status ordered at or after Completed, so this depends on the order of
        /// SpineOperationStatus values.
        /// </summary>
        public bool IsTerminal => Status >= SpineOperationStatus.Completed;

        /// <summary>
        /// A new handle starts with Accepted as both status and result; only code in this assembly
        /// can change either afterwards.
        /// </summary>
        internal SpineOperationHandle(
            SpinePresentation owner, int track, long id, int session, long revision)
        {
            Owner = owner; Track = track; Id = id; Session = session;
            Revision = revision; Status = SpineOperationStatus.Accepted;
            Result = SpinePresentationResult.Accepted;
        }
    }

    public readonly struct SpinePresentationWriter
    {
        internal readonly SpinePresentation Owner;
        internal readonly int Session;
        internal readonly int Epoch;
        internal readonly SpinePresentationChannel Channel;

        internal SpinePresentationWriter(
            SpinePresentation owner, int session, int epoch,
            SpinePresentationChannel channel)
        {
            Owner = owner; Session = session; Epoch = epoch; Channel = channel;
        }

        /// <summary>
        /// False for a default writer; otherwise the owner decides from the writer's captured
        /// fields.
        /// </summary>
        public bool IsValid =>
            Owner != null && Owner.IsWriterValid(this);
        public SpineActorMetadata Data => Owner?.Data;

        public SpinePresentationResult SetState(
            int track, SpineTrackPlan plan,
            SpineStateTransition transition = SpineStateTransition.Replace,
            bool interrupt = false, bool retry = false)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetState(this, track, plan, transition, interrupt, retry);
        }

        public SpinePresentationResult TryPlay(
            int track, SpineTrackPlan plan, out SpineOperationHandle handle,
            SpineOperationPolicy policy = SpineOperationPolicy.Replace,
            long requestId = 0L)
        {
            // The out parameter must be assigned on the RejectedStale path too, so it is cleared
            // before the owner call, which may assign it.
            handle = null;
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.TryPlay(this, track, plan, policy, requestId,
                    out handle);
        }

        public SpinePresentationResult SynchronizeTime(
            SpineOperationHandle handle, float seconds)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SynchronizeTime(this, handle, seconds);
        }

        public SpinePresentationResult Cancel(
            SpineOperationHandle handle, bool finishCurrent = false)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.Cancel(this, handle, finishCurrent);
        }

        /// <summary>
        /// Passing only x sends y as 1.
        /// </summary>
        public SpinePresentationResult SetScale(float x, float y = 1f)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetScale(this, x, y);
        }
        public SpinePresentationResult SetSkin(
            string skin, bool setupPose = false)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetSkin(this, skin, setupPose);
        }
        public SpinePresentationResult SetDirection(
            int track, string skin, float scaleX)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetDirection(this, track, skin, scaleX);
        }
        /// <summary>
        /// SetColor and SetRgb call the same owner method and differ only in the final flag, false
        /// here and true for SetRgb.
        /// </summary>
        public SpinePresentationResult SetColor(Color color)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetColor(this, color, false);
        }
        public SpinePresentationResult SetRgb(Color color)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetColor(this, color, true);
        }
        public SpinePresentationResult SetAlpha(float alpha)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetAlpha(this, alpha);
        }
        public SpinePresentationResult SetTimeScale(float value)
        {
            return Owner == null
                ? SpinePresentationResult.RejectedStale
                : Owner.SetTimeScale(this, value);
        }
    }

    /// <summary>
    /// Counters and peak values come from the constructor, while the five capacities are fixed
    /// numbers: 16 tracks, 32 plan segments, 128 graph entries, 32 mixing levels and 1024 events.
    /// </summary>
    public readonly struct SpinePresentationDiagnostics
    {
        public readonly int PendingTracks;
        public readonly int PendingOperations;
        public readonly int GraphEntries;
        public readonly int MaximumGraphEntries;
        public readonly int MixingDepth;
        public readonly int MaximumMixingDepth;
        public readonly long Coalesced;
        public readonly long Rejected;
        public readonly long Applied;
        public readonly double OldestPendingSeconds;
        public int TrackCapacity => 16;
        public int PlanCapacity => 32;
        public int GraphCapacity => 128;
        public int MixingCapacity => 32;
        public int EventCapacity => 1024;

        /// <summary>
        /// Arguments map in order: tracks and operations to the pending counts, graph and maxGraph,
        /// mix and maxMix to the current and maximum values, then coalesced, rejected, applied, and
        /// age to OldestPendingSeconds.
        /// </summary>
        internal SpinePresentationDiagnostics(
            int tracks, int operations, int graph, int maxGraph, int mix,
            int maxMix, long coalesced, long rejected, long applied, double age)
        {
            PendingTracks = tracks; PendingOperations = operations;
            GraphEntries = graph; MaximumGraphEntries = maxGraph;
            MixingDepth = mix; MaximumMixingDepth = maxMix;
            Coalesced = coalesced; Rejected = rejected; Applied = applied;
            OldestPendingSeconds = age;
        }
    }
}
