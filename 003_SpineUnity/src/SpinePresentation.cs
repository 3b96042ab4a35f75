/*
 * Keeps the requested look and animation of one Spine actor and passes it to a consumer frame by
 * frame. Writers bound to channels change per-track plans, skin, scale, colour, alpha and time
 * scale, and every change takes a fresh number from one shared revision counter. Capture copies
 * that state into one reused snapshot and moves each track's pending play request to Submitted.
 * Commit then reads the consumer's results back to set Acknowledged, Active and handle status. A
 * second Capture throws until ReleaseSnapshot or Unstarted ends the lease, and Commit acts only
 * while the lease is held.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Spine.Unity {
	public sealed class SpinePresentation {
		private readonly SpineActor actor;
		/// <summary>
		/// Thread id taken in the constructor; OnMain compares against it, and Bind, Reject,
		/// EndSession and ResetSession do nothing off that thread.
		/// </summary>
		private readonly int mainThread;
		private readonly string initialSkin;
		private readonly float initialX, initialY;
		private readonly Color initialColor;
		private readonly SpineTrackPlan initialPlan;
		/// <summary>
		/// Sixteen tracks, one for each bit of the ushort track mask that CanTrack tests with 1
		/// &lt;&lt; track.
		/// </summary>
		private readonly SpinePresentationTrack[] tracks = new SpinePresentationTrack[16];
		/// <summary>
		/// One slot per channel, indexed by the channel's integer value; Bind and IsWriterValid
		/// reject channels outside this range.
		/// </summary>
		private readonly WriterSlot[] writers = new WriterSlot[5];
		/// <summary>
		/// Per-track direction set by SetDirection; while set, ValidPlan resolves that track's
		/// animation names through DirectedName.
		/// </summary>
		private readonly string[] directions = new string[16];
		/// <summary>
		/// One counter per SpinePresentationResult value, indexed by the value's integer.
		/// </summary>
		private readonly long[] rejections = new long[Enum.GetValues(typeof(SpinePresentationResult)).Length];
		private readonly SpinePresentationSnapshot snapshot = new SpinePresentationSnapshot();
		/// <summary>
		/// Capture sends the pose only while poseRevision is above poseAcknowledged; otherwise it
		/// sends PoseRevision 0.
		/// </summary>
		private long revision, poseRevision, poseAcknowledged;
		private long coalesced, rejected, applied;
		private int graph, maxGraph, mix, maxMix;
		private bool reset, setupPose, inFlight, alphaOwned, initialTrackSuperseded;
		private SpinePresentationResult poseLastResult;
		private string skin;
		private float scaleX, scaleY;
		private Color color;
		/// <summary>
		/// Starts at 1 and only grows; writers and handles carry the number they were made in, so
		/// EndSession makes all of them stale.
		/// </summary>
		private int session = 1;
		private bool sessionOpen = true;
		private float timeScale = 1f;

		public SpineActorMetadata Data { get { return actor.Data; } }
		public string Skin { get { return skin; } }
		public float ScaleX { get { return scaleX; } }
		public float ScaleY { get { return scaleY; } }
		public float TimeScale { get { return timeScale; } }
		public Color Color { get { return color; } }
		public int Session { get { return session; } }
		internal bool CanExecute { get { return sessionOpen; } }

		internal SpinePresentation (SpineActor actor, string initialSkin, float x, float y, Color initialColor, string animation, bool loop) {
			this.actor = actor;
			mainThread = Thread.CurrentThread.ManagedThreadId;
			this.initialSkin = skin = initialSkin;
			initialX = scaleX = x;
			initialY = scaleY = y;
			this.initialColor = color = initialColor;
			for (int i = 0; i < tracks.Length; i++) tracks[i] = new SpinePresentationTrack();
			for (int i = 0; i < writers.Length; i++) writers[i] = new WriterSlot();
			// With a start animation, track 0 is dirtied here, so the first Capture sends it
			// without any writer acting.
			if (!string.IsNullOrEmpty(animation)) {
				initialPlan = new SpineTrackPlan(new SpinePresentationSegment(animation, loop));
				tracks[0].State = initialPlan;
				DirtyState(tracks[0]);
			}
		}

		private bool OnMain { get { return Thread.CurrentThread.ManagedThreadId == mainThread; } }

		/// <summary>
		/// Checked, so an overflow throws instead of wrapping; revisions stay strictly increasing
		/// and 0 can mean none.
		/// </summary>
		private long NextRevision () { return revision = checked(revision + 1); }

		/// <summary>
		/// Saturating counter: it stops at long.MaxValue instead of wrapping negative.
		/// </summary>
		private static void Increment (ref long value) { if (value < long.MaxValue) value++; }

		private SpinePresentationResult Unchanged () {
			Increment(ref coalesced);
			return SpinePresentationResult.Unchanged;
		}

		private SpinePresentationResult Reject (SpinePresentationResult reason) {
			// Off the main thread the reason is still returned but not counted, so the counters
			// are written only from one thread.
			if (!OnMain) return reason;
			Increment(ref rejected);
			Increment(ref rejections[(int)reason]);
			return reason;
		}

		public long RejectionCount (SpinePresentationResult reason) { return rejections[(int)reason]; }

		/// <summary>
		/// Returns the default writer, which fails every later check, when called off the main
		/// thread, with the session closed, with the actor faulted or with an unknown channel.
		/// </summary>
		public SpinePresentationWriter Bind (SpinePresentationChannel channel, ushort trackMask = 0) {
			if (!OnMain || !sessionOpen || actor.IsFaulted || (int)channel < 0 || (int)channel >= writers.Length) return default(SpinePresentationWriter);
			if (channel != SpinePresentationChannel.Body && channel != SpinePresentationChannel.Face && trackMask != 0)
				throw new ArgumentException("Only animation owners can bind tracks.", "trackMask");
			// A mask bit held by another channel throws; the loop skips this channel, so rebinding
			// it may keep its own tracks. Example: Body holds 0b11, so Face binding 0b10 throws.
			for (int i = 0; i < writers.Length; i++)
				if (i != (int)channel && (writers[i].Tracks & trackMask) != 0) throw new InvalidOperationException("Spine track already has a writer.");
			WriterSlot slot = writers[(int)channel];
			// A new epoch makes earlier writers of this channel fail IsWriterValid; clearing
			// LastId restarts request numbering for TryPlay.
			slot.Epoch++;
			slot.Tracks = trackMask;
			slot.LastId = 0;
			slot.LastPlan = null;
			return new SpinePresentationWriter(this, session, slot.Epoch, channel);
		}

		internal bool IsWriterValid (SpinePresentationWriter writer) {
			return OnMain && sessionOpen && !actor.IsFaulted && ReferenceEquals(writer.Owner, this) && writer.Session == session
				&& (int)writer.Channel >= 0 && (int)writer.Channel < writers.Length && writers[(int)writer.Channel].Epoch == writer.Epoch;
		}

		private bool CanTrack (SpinePresentationWriter writer, int track) {
			// A writer may touch a track only if that track's bit is in its channel's mask, so
			// only Body or Face writers ever pass.
			return IsWriterValid(writer) && track >= 0 && track < tracks.Length && (writers[(int)writer.Channel].Tracks & 1 << track) != 0;
		}

		private bool ValidPlan (int track, SpineTrackPlan plan) {
			// Allows at most 32 segments. Every time value must be finite; MixDuration may be
			// negative only as -1, the segment default.
			if (plan == null || plan.Count > 32) return false;
			for (int i = 0; i < plan.Count; i++) {
				SpinePresentationSegment segment = plan[i];
				if (!SpineActorLimits.Finite(segment.Delay) || !SpineActorLimits.Finite(segment.MixDuration) || segment.MixDuration < 0f && segment.MixDuration != -1f
					|| !SpineActorLimits.Finite(segment.TrackTime) || segment.TrackTime < 0f || !SpineActorLimits.Finite(segment.TrackEnd) || segment.TrackEnd < 0f) return false;
				// Clear must stand alone and Empty needs a real mix duration. An Animation is
				// valid only if its name, rewritten for direction when needed, is found in Data;
				// any other kind fails.
				if (segment.Kind == SpineSegmentKind.Clear) {
					if (plan.Count != 1) return false;
				} else if (segment.Kind == SpineSegmentKind.Empty) {
					if (segment.MixDuration < 0f) return false;
				} else {
					if (segment.Kind != SpineSegmentKind.Animation) return false;
					// A plan marked Directional with no track direction falls back to the current
					// skin as the direction.
					string name = plan.Directional || directions[track] != null ? DirectedName(directions[track] ?? skin, segment.Name) : segment.Name;
					if (Data.FindAnimation(name) == null) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Swaps the part before the first slash for the direction. Example: "left" with
		/// "right/walk" or with "walk" gives "left/walk". An empty direction or name returns the
		/// name unchanged.
		/// </summary>
		internal static string DirectedName (string direction, string name) {
			if (string.IsNullOrEmpty(direction) || string.IsNullOrEmpty(name)) return name;
			int slash = name.IndexOf('/');
			return direction + "/" + (slash >= 0 ? name.Substring(slash + 1) : name);
		}

		private void MarkPending (SpinePresentationTrack track) {
			// Keeps the first timestamp only, so Diagnostics measures from the oldest
			// unacknowledged change; Commit and Cancel set it back to 0.
			if (track.PendingSince == 0) track.PendingSince = Stopwatch.GetTimestamp();
		}

		private void DirtyState (SpinePresentationTrack track) {
			// Revision and StateRevision become equal, so Capture sends the state plan on this
			// track when the track is idle or interrupting.
			track.StateRevision = NextRevision();
			track.Revision = track.StateRevision;
			track.LastResult = SpinePresentationResult.Accepted;
			MarkPending(track);
		}

		internal SpinePresentationResult SetState (SpinePresentationWriter writer, int index, SpineTrackPlan plan, SpineStateTransition transition, bool interrupt, bool retry) {
			if (!CanTrack(writer, index)) return Reject(SpinePresentationResult.RejectedStale);
			SpinePresentationTrack track = tracks[index];
			// Same plan and transition without retry counts as a repeat; with interrupt it counts
			// only while nothing is active, pending or submitted. A repeat of a plan last refused
			// as Invalid or capacity-permanent returns that refusal again.
			if (plan != null && plan.Equals(track.State) && transition == track.Transition && !retry
				&& (!interrupt || track.Active == null && track.Pending == null && track.Submitted == null))
				return TerminalRejection(track.LastResult) ? track.LastResult : Unchanged();
			if (!ValidPlan(index, plan)) return Reject(SpinePresentationResult.Invalid);
			track.State = plan;
			track.Transition = transition;
			// The state is stored even while an operation runs, and StateRevision marks it as
			// newer than StateAppliedRevision.
			track.StateRevision = NextRevision();
			// Interrupt drops the pending handle and marks it Cancelled, so the new state replaces
			// the queued request.
			if (interrupt) {
				if (track.Pending != null) track.Pending.Status = SpineOperationStatus.Cancelled;
				track.Pending = null;
				track.PendingPlan = null;
				track.Interrupt = true;
			}
			// If not interrupting and the track is busy, Revision stays put and the state waits;
			// Commit dirties it once the running operation ends or is rejected.
			if (interrupt || track.Active == null && track.Submitted == null && track.Pending == null) {
				track.Revision = track.StateRevision;
				track.LastResult = SpinePresentationResult.Accepted;
				MarkPending(track);
			}
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult TryPlay (SpinePresentationWriter writer, int index, SpineTrackPlan plan, SpineOperationPolicy policy, long requestId, out SpineOperationHandle handle) {
			handle = null;
			if (!CanTrack(writer, index)) return Reject(SpinePresentationResult.RejectedStale);
			WriterSlot slot = writers[(int)writer.Channel];
			// An id of 0 takes the next number. Example: LastId 5 gives 6.
			if (requestId == 0) requestId = checked(slot.LastId + 1);
			// A repeated id replays the cached result without a new handle, but only for the same
			// track, policy and plan; otherwise the call is Invalid.
			if (requestId == slot.LastId) {
				if (slot.LastTrack != index || slot.LastPolicy != policy || !Equals(slot.LastPlan, plan)) return Reject(SpinePresentationResult.Invalid);
				return slot.LastResult;
			}
			// Ids below the last one are stale, so a late retry cannot replace a newer request.
			if (requestId < slot.LastId) return Reject(SpinePresentationResult.RejectedStale);
			slot.LastId = requestId;
			slot.LastTrack = index;
			slot.LastPlan = plan;
			slot.LastPolicy = policy;
			SpinePresentationResult result;
			SpinePresentationTrack track = tracks[index];
			// Checked in order: actor inactive, policy outside 0..2 or bad plan, then busy under
			// RejectWhileRunning. The result is cached in the slot before rejections are counted.
			if (!actor.IsActive)
				result = SpinePresentationResult.RejectedInactive;
			else if ((int)policy < 0 || (int)policy > 2 || !ValidPlan(index, plan))
				result = SpinePresentationResult.Invalid;
			else if (policy == SpineOperationPolicy.RejectWhileRunning && (track.Active != null || track.Pending != null || track.Submitted != null))
				result = SpinePresentationResult.RejectedBusy;
			else {
				// Any earlier request not yet captured is cancelled and replaced; only one pending
				// handle exists per track.
				if (track.Pending != null) track.Pending.Status = SpineOperationStatus.Cancelled;
				handle = new SpineOperationHandle(this, index, requestId, session, NextRevision());
				// Time sync is offered only for a Replace of one non-looping animation with no
				// delay and the default end.
				handle.SupportsTimeSynchronization = policy == SpineOperationPolicy.Replace && plan.Count == 1 && plan[0].Kind == SpineSegmentKind.Animation
					&& !plan[0].Loop && plan[0].Delay == 0f && plan[0].TrackEnd == float.MaxValue;
				// Starts at the plan's track time, which SynchronizeTime uses as the lower bound.
				handle.SynchronizedTime = plan[0].TrackTime;
				track.Pending = handle;
				track.PendingPlan = plan;
				track.Revision = handle.Revision;
				track.PendingTransition = policy == SpineOperationPolicy.FinishCurrentThen ? SpineStateTransition.AfterCurrent : SpineStateTransition.Immediate;
				// If a cancellation is still outstanding, the new request is sent as an interrupt.
				track.Interrupt = track.CancellationPending;
				MarkPending(track);
				result = SpinePresentationResult.Accepted;
			}
			slot.LastResult = result;
			return result != SpinePresentationResult.Accepted ? Reject(result) : result;
		}

		internal SpinePresentationResult SynchronizeTime (SpinePresentationWriter writer, SpineOperationHandle handle, float seconds) {
			if (handle == null || !ReferenceEquals(handle.Owner, this) || handle.Session != session || !CanTrack(writer, handle.Track)) return Reject(SpinePresentationResult.RejectedStale);
			if (handle.IsTerminal) return Unchanged();
			// The first sync is allowed only while the handle is still pending, before Capture
			// takes it. Later syncs are allowed after submission. Time may never move backwards.
			if (!handle.HasSynchronizedTime && tracks[handle.Track].Pending != handle
				|| !handle.SupportsTimeSynchronization || !SpineActorLimits.Finite(seconds) || seconds < handle.SynchronizedTime) return Reject(SpinePresentationResult.Invalid);
			handle.HasSynchronizedTime = true;
			handle.SynchronizedTime = seconds;
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult Cancel (SpinePresentationWriter writer, SpineOperationHandle handle, bool finishCurrent) {
			if (handle == null || !ReferenceEquals(handle.Owner, this) || handle.Session != session || !CanTrack(writer, handle.Track)) return Reject(SpinePresentationResult.RejectedStale);
			if (handle.IsTerminal) return Unchanged();
			SpinePresentationTrack track = tracks[handle.Track];
			handle.Status = SpineOperationStatus.Cancelled;
			// The handle was never captured. Revision falls back to a live submitted handle's
			// revision, or else to Acknowledged, so the cancelled request is not sent.
			if (track.Pending == handle) {
				track.Pending = null;
				track.PendingPlan = null;
				bool submitted = track.Submitted != null && !track.Submitted.IsTerminal;
				track.Revision = submitted ? track.Submitted.Revision : track.Acknowledged;
				// If a cancellation or an unapplied state change is still owed, the state is
				// exposed again: with a fresh revision when interrupting, or with its existing
				// StateRevision otherwise.
				if (!submitted && (track.CancellationPending || track.Active == null && track.StateRevision > track.StateAppliedRevision)) {
					if (track.Interrupt)
						DirtyState(track);
					else {
						track.Revision = track.StateRevision;
						MarkPending(track);
					}
				} else if (!submitted)
					track.PendingSince = 0;
				return SpinePresentationResult.Accepted;
			}
			// Notifications for playback ids up to this revision are dropped by AcceptNotification
			// from now on.
			track.CancelledThroughRevision = Math.Max(track.CancelledThroughRevision, handle.Revision);
			if (track.Active == handle) track.Active = null;
			track.FinishCurrent = finishCurrent;
			track.Interrupt = true;
			track.CancellationPending = true;
			// A pending request or a different submitted operation will carry the interrupt, so
			// the state is dirtied only when nothing else will reach the consumer.
			if (track.Pending != null || track.Submitted != null && track.Submitted != handle) return SpinePresentationResult.Accepted;
			DirtyState(track);
			return SpinePresentationResult.Accepted;
		}

		private bool CanAppearance (SpinePresentationWriter writer) {
			return IsWriterValid(writer) && writer.Channel == SpinePresentationChannel.Appearance;
		}

		private SpinePresentationResult SamePose () {
			// An equal value after a refusal of Invalid or RejectedCapacityPermanent returns that
			// refusal; otherwise it counts as coalesced.
			return TerminalRejection(poseLastResult) ? poseLastResult : Unchanged();
		}

		private static bool TerminalRejection (SpinePresentationResult result) {
			return result == SpinePresentationResult.Invalid || result == SpinePresentationResult.RejectedCapacityPermanent;
		}

		private void DirtyPose () {
			poseRevision = NextRevision();
			poseLastResult = SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetScale (SpinePresentationWriter writer, float x, float y) {
			if (!CanAppearance(writer)) return Reject(SpinePresentationResult.RejectedStale);
			if (!SpineActorLimits.Finite(x) || !SpineActorLimits.Finite(y)) return Reject(SpinePresentationResult.Invalid);
			if (scaleX == x && scaleY == y) return SamePose();
			scaleX = x;
			scaleY = y;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetSkin (SpinePresentationWriter writer, string value, bool resetPose) {
			if (!CanAppearance(writer)) return Reject(SpinePresentationResult.RejectedStale);
			if (!Data.HasSkin(value)) return Reject(SpinePresentationResult.Invalid);
			if (skin == value) return SamePose();
			skin = value;
			// ORed, so a reset request is kept until a Commit applies the pose.
			setupPose |= resetPose;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetDirection (SpinePresentationWriter writer, int index, string value, float x) {
			if (!CanAppearance(writer) || index < 0 || index >= tracks.Length) return Reject(SpinePresentationResult.RejectedStale);
			if (!Data.HasSkin(value) || !SpineActorLimits.Finite(x)) return Reject(SpinePresentationResult.Invalid);
			// One call sets three things: the track's direction, the global skin and scaleX. Later
			// plans validated for this track use this direction.
			if (directions[index] == value && skin == value && scaleX == x) return SamePose();
			directions[index] = value;
			skin = value;
			scaleX = x;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetColor (SpinePresentationWriter writer, Color value, bool rgbOnly) {
			if (!IsWriterValid(writer) || writer.Channel != SpinePresentationChannel.Color) return Reject(SpinePresentationResult.RejectedStale);
			if (!SpineActorLimits.Finite(value.r) || !SpineActorLimits.Finite(value.g) || !SpineActorLimits.Finite(value.b) || !SpineActorLimits.Finite(value.a))
				return Reject(SpinePresentationResult.Invalid);
			// Once the Alpha channel has written, Color writes keep the current alpha. Example:
			// alpha 0.5 and a write of (1,0,0,1) store (1,0,0,0.5).
			if (rgbOnly || alphaOwned) value.a = color.a;
			if (color.Equals(value)) return SamePose();
			color = value;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetAlpha (SpinePresentationWriter writer, float value) {
			if (!IsWriterValid(writer) || writer.Channel != SpinePresentationChannel.Alpha) return Reject(SpinePresentationResult.RejectedStale);
			if (!SpineActorLimits.Finite(value)) return Reject(SpinePresentationResult.Invalid);
			// Set even when the value is unchanged; only ResetSession clears it.
			alphaOwned = true;
			if (color.a == value) return SamePose();
			color.a = value;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		internal SpinePresentationResult SetTimeScale (SpinePresentationWriter writer, float value) {
			if (!IsWriterValid(writer) || writer.Channel != SpinePresentationChannel.Body) return Reject(SpinePresentationResult.RejectedStale);
			if (!SpineActorLimits.Finite(value) || value < 0f) return Reject(SpinePresentationResult.Invalid);
			if (timeScale == value) return SamePose();
			timeScale = value;
			DirtyPose();
			return SpinePresentationResult.Accepted;
		}

		public void EndSession () {
			if (!OnMain || !sessionOpen) return;
			// The session number grows, so every writer and handle from the old session is stale;
			// zeroed acknowledgments make any later revision count as unsent.
			sessionOpen = false;
			session++;
			actor.InvalidatePresentationSession();
			foreach (SpinePresentationTrack track in tracks) {
				track.CancelHandles(SpineOperationStatus.Cancelled);
				track.Acknowledged = 0;
				track.AppliedRevision = track.StateAppliedRevision = 0;
			}
		}

		public void BeginSession () { ResetSession(true); }

		internal void ResetPlayback () { ResetSession(false); }

		/// <summary>
		/// EndSession does nothing if the session is already closed; the shared revision counter is
		/// not reset, so new revisions stay above old ones.
		/// </summary>
		private void ResetSession (bool restoreInitial) {
			if (!OnMain) return;
			EndSession();
			sessionOpen = true;
			reset = true;
			initialTrackSuperseded = false;
			skin = initialSkin;
			scaleX = initialX;
			scaleY = initialY;
			color = initialColor;
			timeScale = 1f;
			alphaOwned = false;
			Array.Clear(directions, 0, directions.Length);
			DirtyPose();
			// All writers become stale and lose their track masks, so every channel must bind
			// again.
			foreach (WriterSlot slot in writers) {
				slot.Tracks = 0;
				slot.Epoch++;
				slot.LastId = 0;
				slot.LastPlan = null;
			}
			for (int i = 0; i < tracks.Length; i++) {
				SpinePresentationTrack track = tracks[i];
				// Only BeginSession puts the start animation back on track 0; ResetPlayback leaves
				// every track empty.
				track.State = restoreInitial && i == 0 ? initialPlan : null;
				track.Interrupt = true;
				track.FinishCurrent = false;
				track.CancellationPending = false;
				track.Revision = track.StateRevision = track.Acknowledged = track.AppliedRevision = track.StateAppliedRevision = 0;
				track.PendingSince = 0;
				// Revisions were zeroed above, so DirtyState gives each track that has state a
				// fresh revision for the next Capture.
				if (track.State != null) DirtyState(track);
			}
		}

		internal void SupersedeInitialTrack (int track) {
			if (track == 0) initialTrackSuperseded = true;
		}

		internal void Suspend (bool clear) {
			// With clear, a start animation that was replaced and is still on track 0 is dropped
			// and marked acknowledged, so it is not sent again.
			if (clear && initialTrackSuperseded && tracks[0].State == initialPlan) {
				tracks[0].State = null;
				tracks[0].Acknowledged = tracks[0].Revision;
			}
			foreach (SpinePresentationTrack track in tracks) {
				bool busy = track.Active != null || track.Pending != null || track.Submitted != null;
				track.CancellationPending = false;
				track.FinishCurrent = false;
				track.CancelHandles(SpineOperationStatus.Cancelled);
				// Tracks that were busy, or that have state when clearing, are sent again as
				// interrupts after their handles are cancelled.
				if (clear && track.State != null || busy) {
					track.Interrupt = true;
					DirtyState(track);
				}
			}
			if (clear) {
				reset = true;
				DirtyPose();
			}
		}

		internal void Fault () {
			// Handles end as Faulted, not Cancelled; the session number stays the same, and Bind
			// and IsWriterValid check actor.IsFaulted separately.
			foreach (SpinePresentationTrack track in tracks) track.CancelHandles(SpineOperationStatus.Faulted);
			sessionOpen = false;
		}

		internal SpinePresentationSnapshot Capture () {
			if (inFlight) throw new InvalidOperationException("Presentation snapshot still leased.");
			inFlight = true;
			snapshot.Session = session;
			snapshot.PoseRevision = poseRevision > poseAcknowledged ? poseRevision : 0;
			snapshot.Reset = reset;
			snapshot.SetupPose = setupPose;
			snapshot.Skin = skin;
			snapshot.ScaleX = scaleX;
			snapshot.ScaleY = scaleY;
			snapshot.Color = color;
			snapshot.TimeScale = timeScale;
			// Set to Unchanged before the consumer reports a pose result.
			snapshot.PoseResult = SpinePresentationResult.Unchanged;
			Array.Copy(directions, snapshot.Directions, directions.Length);
			// Cleared so a track with nothing to send keeps a default request with revision 0.
			Array.Clear(snapshot.Tracks, 0, snapshot.Tracks.Length);
			Array.Clear(snapshot.Results, 0, snapshot.Results.Length);
			for (int i = 0; i < tracks.Length; i++) {
				SpinePresentationTrack track = tracks[i];
				snapshot.ActiveClocks[i] = new SpinePresentationClock(track.Active);
				snapshot.CandidateClocks[i] = new SpinePresentationClock(track.Pending);
				// A pending operation moves to Submitted and goes before state. OperationId is set
				// only for operations, and Commit reads an id of 0 as a state apply.
				if (track.Pending != null) {
					track.Submitted = track.Pending;
					track.SubmittedPlan = track.PendingPlan;
					track.SubmittedTransition = track.PendingTransition;
					track.Pending = null;
					track.PendingPlan = null;
					snapshot.Tracks[i] = new SpinePresentationRequest { Plan = track.SubmittedPlan, Revision = track.Submitted.Revision, OperationId = track.Submitted.Revision, Transition = track.SubmittedTransition };
				} else if (track.Revision > track.Acknowledged && (track.Active == null || track.Interrupt)) {
					snapshot.Tracks[i] = new SpinePresentationRequest { Plan = track.State ?? SpineTrackPlan.Clear, Revision = track.Revision, Transition = track.Transition, FinishCurrent = track.FinishCurrent };
				}
			}
			return snapshot;
		}

		internal void Unstarted () {
			if (!inFlight) return;
			for (int i = 0; i < tracks.Length; i++) {
				SpinePresentationTrack track = tracks[i];
				if (track.Submitted == null) continue;
				// An unstarted submission goes back to pending if it is still alive, in this
				// session, not replaced by a newer request and not overtaken by a newer interrupt;
				// otherwise it is cancelled.
				if (track.Pending == null && !track.Submitted.IsTerminal && track.Submitted.Session == session
					&& (!track.Interrupt || track.Revision <= track.Submitted.Revision)) {
					track.Pending = track.Submitted;
					track.PendingPlan = track.SubmittedPlan;
					track.PendingTransition = track.SubmittedTransition;
				} else if (!track.Submitted.IsTerminal)
					track.Submitted.Status = SpineOperationStatus.Cancelled;
				track.Submitted = null;
				track.SubmittedPlan = null;
			}
			inFlight = false;
		}

		internal void ReleaseSnapshot () { inFlight = false; }

		internal bool AcceptNotification (SpineTrackView view) {
			// Playback ids of 0 or more pass while the session is open. For negative ids, the
			// negated value must be above the track's cancel mark. Example: mark 12 drops -12 and
			// accepts -13.
			if (view.PlaybackId >= 0) return sessionOpen;
			if (!sessionOpen || view.TrackIndex < 0 || view.TrackIndex >= tracks.Length) return false;
			return -view.PlaybackId > tracks[view.TrackIndex].CancelledThroughRevision;
		}

		internal void Commit () {
			// Results from an earlier session or a closed session are ignored.
			if (!inFlight || snapshot.Session != session || !sessionOpen) return;
			if (snapshot.PoseRevision != 0) {
				// The result is stored only if the pose has not changed since Capture, so a newer
				// change keeps its Accepted state.
				if (poseRevision == snapshot.PoseRevision) poseLastResult = snapshot.PoseResult;
				if (snapshot.PoseResult == SpinePresentationResult.Applied) {
					poseAcknowledged = snapshot.PoseRevision;
					if (poseRevision == snapshot.PoseRevision) {
						reset = false;
						setupPose = false;
					}
				} else {
					Reject(snapshot.PoseResult);
					// DeferredCapacity leaves the pose unacknowledged, so the next Capture sends
					// it again; other refusals are final for that revision.
					if (snapshot.PoseResult != SpinePresentationResult.DeferredCapacity) poseAcknowledged = snapshot.PoseRevision;
				}
			}
			graph = snapshot.GraphEntries;
			mix = snapshot.MixingDepth;
			maxGraph = Math.Max(maxGraph, graph);
			maxMix = Math.Max(maxMix, mix);
			for (int i = 0; i < tracks.Length; i++) {
				SpinePresentationTrack track = tracks[i];
				SpinePresentationTrackResult result = snapshot.Results[i];
				// Computed before the result is used, since the code below can change
				// CancellationPending.
				bool cancelledUnapplied = track.CancellationPending && snapshot.Tracks[i].OperationId != 0 && result.Result != SpinePresentationResult.Applied;
				// A revision of 0 means the consumer reported nothing for this track.
				if (result.Revision != 0) {
					bool isApplied = result.Result == SpinePresentationResult.Applied;
					if (isApplied) {
						Increment(ref applied);
						track.Acknowledged = result.Revision;
						track.AppliedRevision = result.Revision;
						if (track.Active != null && !track.Active.IsTerminal) track.Active.Status = SpineOperationStatus.Cancelled;
						// The submitted handle becomes Active only if the applied revision is its
						// own; the previous Active is cancelled.
						track.Active = track.Submitted != null && track.Submitted.Revision == result.Revision && !track.Submitted.IsTerminal ? track.Submitted : null;
						if (track.Active != null) track.Active.Status = SpineOperationStatus.Playing;
						if (snapshot.Tracks[i].OperationId == 0) track.StateAppliedRevision = result.Revision;
					} else {
						Reject(result.Result);
						if (track.Submitted != null && track.Submitted.Revision == result.Revision && !track.Submitted.IsTerminal) {
							track.Submitted.Status = SpineOperationStatus.Rejected;
							track.Submitted.Result = result.Result;
						}
						// As with the pose, DeferredCapacity keeps the track dirty so the request
						// is sent again.
						if (result.Result != SpinePresentationResult.DeferredCapacity) track.Acknowledged = result.Revision;
					}
					// LastResult and the interrupt flags change only if no newer revision was
					// written after Capture.
					if (track.Revision == result.Revision) {
						track.LastResult = result.Result;
						if (result.Result != SpinePresentationResult.DeferredCapacity) {
							track.PendingSince = 0;
							if (isApplied && (snapshot.Tracks[i].OperationId == 0 || track.Active != null) || !track.CancellationPending) {
								track.Interrupt = false;
								track.FinishCurrent = false;
								track.CancellationPending = false;
							}
						}
					}
				}
				// A rejected or cancelled submission leaves the track idle, so an owed
				// cancellation or unapplied state is sent again.
				bool redirty = track.Submitted != null
					&& (track.Submitted.Status == SpineOperationStatus.Rejected || track.Submitted.Status == SpineOperationStatus.Cancelled)
					&& track.Active == null && track.Pending == null
					&& (track.CancellationPending || cancelledUnapplied || track.State != null && track.StateRevision > track.StateAppliedRevision);
				track.Submitted = null;
				track.SubmittedPlan = null;
				if (redirty) DirtyState(track);
				// The operation's status comes from the consumer. When it ends, Handoff adopts its
				// final segment as the track state, unless a newer state was set.
				// StateAppliedRevision is equal, so it is not sent again.
				if (track.Active != null && track.Active.Revision == result.OperationRevision) {
					track.Active.Status = result.OperationStatus;
					if (track.Active.IsTerminal) {
						long finished = track.Active.Revision;
						track.Active = null;
						if (result.Handoff && track.StateRevision <= finished) {
							track.State = new SpineTrackPlan(result.Directional, result.Terminal);
							track.StateRevision = track.StateAppliedRevision = finished;
						} else if (track.Pending == null && track.State != null)
							DirtyState(track);
					}
				}
			}
		}

		public SpinePresentationDiagnostics Diagnostics {
			get {
				int dirty = 0, pending = 0;
				long oldest = 0;
				foreach (SpinePresentationTrack track in tracks) {
					// Dirty means unacknowledged. Waiting converts Stopwatch ticks to seconds;
					// example: 5,000,000 ticks at 10,000,000 per second gives 0.5.
					if (track.Revision > track.Acknowledged) dirty++;
					if (track.Pending != null) pending++;
					if (track.PendingSince != 0 && (oldest == 0 || track.PendingSince < oldest)) oldest = track.PendingSince;
				}
				double waiting = oldest == 0 ? 0d : (double)(Stopwatch.GetTimestamp() - oldest) / Stopwatch.Frequency;
				return new SpinePresentationDiagnostics(dirty, pending, graph, maxGraph, mix, maxMix, coalesced, rejected, applied, waiting);
			}
		}

		/// <summary>
		/// Holds one channel's binding epoch, its track mask and the last TryPlay request and
		/// result, which are replayed when an id repeats.
		/// </summary>
		private sealed class WriterSlot {
			internal int Epoch;
			internal ushort Tracks;
			internal long LastId;
			internal int LastTrack;
			internal SpineTrackPlan LastPlan;
			internal SpineOperationPolicy LastPolicy;
			internal SpinePresentationResult LastResult;
		}
	}

	public readonly struct SpinePresentationSegment : IEquatable<SpinePresentationSegment> {
		public SpineSegmentKind Kind { get; }
		public string Name { get; }
		public bool Loop { get; }
		public float MixDuration { get; }
		public float Delay { get; }
		public float TrackTime { get; }
		public float TrackEnd { get; }
		/// <summary>
		/// Defaults pass ValidPlan: a mix of -1 is the only negative allowed, and length becomes
		/// TrackEnd.
		/// </summary>
		public SpinePresentationSegment (string name, bool loop = false, float delay = 0f, float mixDuration = -1f, float trackTime = 0f, float length = float.MaxValue)
			: this(SpineSegmentKind.Animation, name, loop, delay, mixDuration, trackTime, length) { }
		private SpinePresentationSegment (SpineSegmentKind kind, string name, bool loop, float delay, float mix, float time, float end) {
			Kind = kind; Name = name; Loop = loop; Delay = delay; MixDuration = mix; TrackTime = time; TrackEnd = end;
		}
		/// <summary>
		/// TrackEnd is set to the mix duration, and the name is null, so ValidPlan skips the
		/// animation lookup.
		/// </summary>
		public static SpinePresentationSegment Empty (float mix, float delay = 0) { return new SpinePresentationSegment(SpineSegmentKind.Empty, null, false, delay, mix, 0, mix); }
		public static SpinePresentationSegment Clear { get { return new SpinePresentationSegment(SpineSegmentKind.Clear, null, false, 0, 0, 0, 0); } }
		public bool Equals (SpinePresentationSegment other) {
			return Kind == other.Kind && Name == other.Name && Loop == other.Loop && MixDuration == other.MixDuration && Delay == other.Delay && TrackTime == other.TrackTime && TrackEnd == other.TrackEnd;
		}
		public override bool Equals (object obj) { return obj is SpinePresentationSegment && Equals((SpinePresentationSegment)obj); }
		/// <summary>
		/// Uses only Name, Kind and Loop, so segments that Equals treats as equal always hash the
		/// same.
		/// </summary>
		public override int GetHashCode () { unchecked { return ((Name == null ? 0 : Name.GetHashCode()) * 397) ^ (int)Kind ^ Loop.GetHashCode(); } }
	}
}
