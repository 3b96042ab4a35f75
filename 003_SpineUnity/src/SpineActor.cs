/*
 * Runs one Spine character through a command-queue cycle. Main-thread calls buffer playback
 * commands in a pending array. Prepare swaps that array into the executing slot and queues it with
 * a delta time on the SpineActorContext. Commit checks that the context's generation, step and
 * lease still match. It then applies the mesh, presentation, track views and handle statuses.
 * DeliverNotifications runs pose and event subscribers and returns the lease. The generation
 * counter marks all older work as stale, and Fail stops the actor permanently.
 */
#nullable enable

using Spine;
using UnityEngine;

namespace Spine.Unity {
	/// <summary>Instance-owned mutable character runtime with one pose and arbitrary callbacks.</summary>
	public sealed class SpineActor {
		/// <summary>
		/// Shared across instances and bumped with Interlocked, so each actor gets a distinct id;
		/// the first actor gets 1.
		/// </summary>
		private static long nextActorId;
		public long Id { get; } = System.Threading.Interlocked.Increment(ref nextActorId);
		private readonly string diagnosticName;
		private readonly string buildGuid;
		private readonly SkeletonAnimation component;
		private readonly SkeletonRenderer renderer;
		private readonly SkeletonDataAsset sourceAsset;
		private SpineActorAsset? asset;
		private readonly SpineActorMetadata metadata;
		/// <summary>
		/// Enqueue compares against this id, so commands from any other thread are rejected.
		/// </summary>
		private readonly int mainThread;
		private readonly System.Collections.Generic.Dictionary<long, SpinePlaybackHandle> handles = new System.Collections.Generic.Dictionary<long, SpinePlaybackHandle>();
		/// <summary>
		/// Locally predicted track views, one per valid track (0–15, matching ValidTrack).
		/// </summary>
		private readonly SpineTrackView?[] views = new SpineTrackView?[16];
		private readonly System.Collections.Generic.Dictionary<int, SpineBoneView> boneViews = new System.Collections.Generic.Dictionary<int, SpineBoneView>();
		/// <summary>
		/// Marks tracks whose view was set locally since the last Prepare, so Commit keeps that
		/// prediction instead of the context's older track state.
		/// </summary>
		private readonly bool[] pendingTrack = new bool[16];
		/// <summary>
		/// Double buffer: Prepare swaps pending and executing, so the context reads one array while
		/// new commands fill the other.
		/// </summary>
		private SpineActorCommand[] pending = new SpineActorCommand[128];
		private SpineActorCommand[] executing = new SpineActorCommand[128];
		/// <summary>
		/// The cached delegate and its invocation list are rebuilt only when the event's delegate
		/// instance changes, so delivery avoids calling GetInvocationList each time.
		/// </summary>
		private System.Action? cachedPoseCallback;
		private System.Action<SpineTrackView, SpineActorEvent>? cachedEventCallback;
		private System.Delegate[]? poseSubscribers;
		private System.Delegate[]? eventSubscribers;
		private int pendingCount;
		private int executingCount;
		/// <summary>
		/// Starts at 1 and is bumped on invalidate, deactivate, reset, retire and fail. Handles,
		/// views and context steps tagged with an older value are treated as stale.
		/// </summary>
		private int generation = 1;
		private long playbackId;
		private long step;
		/// <summary>
		/// Incremented in each Prepare; Commit accepts a result only when context.Lease equals this
		/// value.
		/// </summary>
		private long lease;
		private float timeScale = 1f;
		private bool active = true;
		private bool retired;
		private bool failed;
		private bool committed;
		private bool quarantined;
		private bool released;
		private SpineActorContext? context;
		/// <summary>The callback delivery subscribed to the actor at fault time.</summary>
		public event System.Action<string>? Faulted;

		public SpineActorMetadata Data => metadata;
		public SpineActorPose Pose { get; }
		public SpinePresentation Presentation { get; }
		public bool IsFaulted => failed;
		public bool IsActive => active && !retired && !failed && component && component.isActiveAndEnabled;
		/// <summary>
		/// When Time.timeScale is 0, the presentation can still advance only if the component uses
		/// unscaled time.
		/// </summary>
		public bool CanAdvancePresentation => IsActive && Presentation.CanExecute && renderer && !renderer.Freeze
			&& renderer.UpdateMode >= UpdateMode.OnlyAnimation && component.timeScale > 0f && Presentation.TimeScale > 0f
			&& (component.unscaledTime || Time.timeScale > 0f);
		public string? Failure { get; private set; }
		public int Generation => generation;
		public long CommittedStep { get; private set; }
		public int GraphEntries { get; private set; }
		public long DeliveredEvents { get; private set; }
		internal bool UsesFixedUpdate => component && component.UpdateTiming == UpdateTiming.InFixedUpdate;
		internal bool UsesManualUpdate => component && component.UpdateTiming == UpdateTiming.ManualUpdate;
		internal bool AllowsWorkers => component.ThreadedAnimation != 0 && renderer.ThreadedMeshGeneration != 0;
		internal SpineActorContext? Context => context;
		public bool HasUnacknowledgedExecution => context != null && context.JobState == SpineActorJobState.Running;

		/// <summary>
		/// On any exception, the constructor undoes what it acquired, fills the non-null properties
		/// with fallbacks and faults the actor. released is set to true so TryRelease returns
		/// immediately.
		/// </summary>
		internal SpineActor (SkeletonAnimation component, SkeletonRenderer renderer) {
			this.component = component;
			this.renderer = renderer;
			diagnosticName = component.name;
			buildGuid = Application.buildGUID;
			sourceAsset = component.SkeletonDataAsset;
			mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
			bool registered = false;
			try {
				asset = SpineActorAsset.Acquire(component.SkeletonDataAsset);
				metadata = asset!.Metadata;
				var source = component.Skeleton;
				Pose = new SpineActorPose(this, source.Skin?.Name, source.ScaleX, source.ScaleY, source.GetColor());
				// Checks the 2147483648-byte total across all actors before adding this actor's
				// estimate.
				if (SpineActorScheduler.ContextBytes + asset!.EstimatedContextBytes > 2147483648L)
					throw new System.InvalidOperationException("Spine total context budget exceeded.");
				context = new SpineActorContext(asset, renderer.MeshSettings, Pose.Skin.Name, Pose.ScaleX, Pose.ScaleY, Pose.GetColor(), Id);
				SpineActorScheduler.ContextBytes += asset!.EstimatedContextBytes;
				registered = true;
				SpineActorScheduler.Register(this);
				Presentation = new SpinePresentation(this, Pose.Skin.Name, Pose.ScaleX, Pose.ScaleY, Pose.GetColor(), component.AnimationName, component.loop);
			} catch (System.Exception e) {
				// registered is true only after the bytes were added, so the subtraction is
				// skipped when the failure came earlier.
				if (registered) SpineActorScheduler.ContextBytes -= asset!.EstimatedContextBytes;
				context?.ReleaseResources();
				asset?.Release();
				asset = null; context = null; released = true;
				metadata = metadata ?? new SpineActorMetadata(null!);
				Pose = Pose ?? new SpineActorPose(this, null, 1f, 1f, Color.white);
				Presentation = Presentation ?? new SpinePresentation(this, null, 1f, 1f, Color.white, null, false);
				Fail("Actor initialization: " + e.Message);
			}
		}

		/// <summary>
		/// Negative or non-finite values are ignored. The local field changes only when the command
		/// was accepted.
		/// </summary>
		public float TimeScale { get => timeScale; set { if (value >= 0 && EnqueueValue(SpineActorCommandKind.TimeScale, value)) timeScale = value; } }
		public event System.Action? PoseCommitted;
		public event System.Action<SpineTrackView, SpineActorEvent>? Event;
		/// <summary>
		/// The bone index travels in the Track field. The resulting view appears in boneViews only
		/// after a later Commit.
		/// </summary>
		public bool ObserveBone (string name) { int i = Data.BoneIndex(name); return i >= 0 && Enqueue(new SpineActorCommand {
			Kind = SpineActorCommandKind.ObserveBone, Track = i
		}); }
		/// <summary>
		/// Finds only bones whose view has been committed; unknown names or unobserved bones return
		/// false.
		/// </summary>
		public bool TryGetBone (string name, out SpineBoneView view) { return boneViews.TryGetValue(Data.BoneIndex(name), out view); }
		public SpineTrackView? GetTrack (int track) => track >= 0 && track < views.Length ? views[track] : null;

		public SpinePlaybackHandle SetAnimation (int track, string name, bool loop) => Play(SpineActorCommandKind.Set, track, name, loop, 0, 0);
		public SpinePlaybackHandle SetAnimation (int track, SpineAnimationInfo animation, bool loop) => SetAnimation(track, animation == null ? null! : animation.Name, loop);
		public SpinePlaybackHandle AddAnimation (int track, string name, bool loop, float delay) => Play(SpineActorCommandKind.Add, track, name, loop, 0, delay);
		public SpinePlaybackHandle AddAnimation (int track, SpineAnimationInfo animation, bool loop, float delay) => AddAnimation(track, animation == null ? null! : animation.Name, loop, delay);
		public SpinePlaybackHandle SetEmptyAnimation (int track, float mix) => Play(SpineActorCommandKind.SetEmpty, track, null, false, mix, 0);
		public SpinePlaybackHandle AddEmptyAnimation (int track, float mix, float delay) => Play(SpineActorCommandKind.AddEmpty, track, null, false, mix, delay);
		/// <summary>
		/// The Try variants consume a playback id but create no handle, so their status is never
		/// tracked. The id is consumed even when the request is rejected.
		/// </summary>
		public bool TrySetAnimation (int track, string name, bool loop) => TryPlay(SpineActorCommandKind.Set, track, name, loop, 0, 0, ++playbackId);
		public bool TryAddAnimation (int track, string name, bool loop, float delay) => TryPlay(SpineActorCommandKind.Add, track, name, loop, 0, delay, ++playbackId);
		public bool TrySetEmptyAnimation (int track, float mix) => TryPlay(SpineActorCommandKind.SetEmpty, track, null, false, mix, 0, ++playbackId);
		public bool TryAddEmptyAnimation (int track, float mix, float delay) => TryPlay(SpineActorCommandKind.AddEmpty, track, null, false, mix, delay, ++playbackId);
		/// <summary>
		/// The view is cleared locally and flagged pending, so the next Commit keeps it null
		/// instead of restoring the context's track.
		/// </summary>
		public void ClearTrack (int track) { if (ValidTrack(track) && Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.Clear, Track = track })) { Presentation.SupersedeInitialTrack(track); views[track] = null; pendingTrack[track] = true; } }
		/// <summary>
		/// Only track 0 is passed to SupersedeInitialTrack, while every view is cleared and
		/// flagged.
		/// </summary>
		public void ClearTracks () { if (!Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.ClearAll })) return; Presentation.SupersedeInitialTrack(0); for (int i = 0; i < views.Length; i++) { views[i] = null; pendingTrack[i] = true; } }
		public void ClearNext (SpineTrackView? track) {
			if (!track.HasValue) return;
			var value = track.Value; SpineTrackView? current = GetTrack(value.TrackIndex);
			// Enqueues only when the view belongs to this actor and generation and still matches
			// the current view's playback id and publication. Stale views are ignored silently.
			if (value.ActorId == Id && value.Generation == generation && current.HasValue && current.Value.Generation == value.Generation
				&& current.Value.PlaybackId == value.PlaybackId && current.Value.Publication == value.Publication)
				Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.ClearNext, Track = value.TrackIndex, PlaybackId = value.PlaybackId });
		}
		public void RebuildTrackDirection (int track, string skin) {
			if (ValidTrack(track) && Data.HasSkin(skin)) Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.RebuildDirection, Track = track, Name = skin });
		}

		private SpinePlaybackHandle Play (SpineActorCommandKind kind, int track, string? name, bool loop, float mix, float delay) {
			// The handle starts as Faulted. It becomes Accepted and is tracked only if TryPlay
			// succeeds, so a rejected request still returns a handle.
			var handle = new SpinePlaybackHandle(this, ++playbackId, generation, SpinePlaybackStatus.Faulted);
			if (TryPlay(kind, track, name, loop, mix, delay, handle.Id)) { handle.Status = SpinePlaybackStatus.Accepted; handles.Add(handle.Id, handle); }
			return handle;
		}
		private bool TryPlay (SpineActorCommandKind kind, int track, string? name, bool loop, float mix, float delay, long id) {
			bool empty = kind == SpineActorCommandKind.SetEmpty || kind == SpineActorCommandKind.AddEmpty;
			SpineAnimationInfo? animation = empty ? null : Data.FindAnimation(name);
			// Rejects tracks outside 0–15, an unknown name for a non-empty kind, a negative or
			// non-finite mix, a non-finite delay, and the case where 128 handles are already
			// tracked.
			if (!ValidTrack(track) || (!empty && animation == null) || mix < 0 || !SpineActorLimits.Finite(delay) || !SpineActorLimits.Finite(mix)
				|| handles.Count >= 128)
				return false;
			if (!Enqueue(new SpineActorCommand {
				Kind = kind, Track = track, Name = name, Loop = loop, Value = mix, Delay = delay, PlaybackId = id
			})) return false;
			Presentation.SupersedeInitialTrack(track);
			// Mirrors Set/replace-empty versus add/add-empty boundary without worker reads.
			if (kind == SpineActorCommandKind.Set || kind == SpineActorCommandKind.SetEmpty || !views[track].HasValue) {
				views[track] = new SpineTrackView(track, animation, loop, 0, delay, mix, float.MaxValue, id, generation, 0, Id);
				// Flagged so Commit keeps this prediction until the next Prepare clears the flags.
				pendingTrack[track] = true;
			}
			return true;
		}
		private static bool ValidTrack (int track) => track >= 0 && track < 16;

		internal bool EnqueueValue (SpineActorCommandKind kind, float value) => SpineActorLimits.Finite(value) && Enqueue(new SpineActorCommand {
			Kind = kind, Value = value
		});
		internal bool Enqueue (SpineActorCommand command) {
			// Off-thread, retired or failed calls return false without faulting.
			if (System.Threading.Thread.CurrentThread.ManagedThreadId != mainThread || retired || failed) return false;
			// With 128 slots, a 129th command between two Prepare calls faults the actor.
			if (pendingCount >= pending.Length) { Fail("Command capacity exceeded."); return false; }
			pending[pendingCount++] = command;
			return true;
		}
		internal void SetPlaybackValue (SpinePlaybackHandle handle, SpineActorCommandKind kind, float value) {
			// Ignores handles from an older generation, and handles that are not the exact
			// instance registered under their id.
			if (handle.Generation != generation || !SpineActorLimits.Finite(value)) return;
			if (handles.TryGetValue(handle.Id, out var current) && ReferenceEquals(current, handle)) Enqueue(new SpineActorCommand {
				Kind = kind, PlaybackId = handle.Id, Value = value
			});
		}
		/// <summary>
		/// Requires a live context.
		/// </summary>
		private void ReturnContextLease () { context!.ReturnLease(); Presentation?.ReleaseSnapshot(); }

		/// <summary>Invalidates pose-owned playback records. Contexts, physics, and clock state survive.</summary>
		internal void InvalidatePresentationSession () {
			// Drops queued commands and cancels handles. A Queued job is cancelled, and a
			// Completed or Cancelled one has its lease returned. A Running job is left alone, and
			// Prepare skips until it finishes.
			if (retired || failed) return;
			generation++; committed = false; pendingCount = 0;
			foreach (var handle in handles.Values) handle.Status = SpinePlaybackStatus.Cancelled;
			handles.Clear(); System.Array.Clear(views, 0, views.Length);
			if (context == null) return;
			if (context.JobState == SpineActorJobState.Queued) context.CancelUnstarted();
			if (context.JobState == SpineActorJobState.Completed || context.JobState == SpineActorJobState.Cancelled) ReturnContextLease();
		}
		internal void SetActive (bool value) {
			if (active == value) return;
			active = value;
			// Suspension happens before the generation bump, so presentation sees the
			// pre-deactivation state.
			if (!value) Presentation?.Suspend(renderer && renderer.clearStateOnDisable);
			if (!value) {
				generation++;
				foreach (var handle in handles.Values) handle.Status = SpinePlaybackStatus.Cancelled;
				handles.Clear();
				// Only a Completed context has its lease returned here; running or queued work is
				// rejected later by Commit's generation check.
				if (context != null && context.JobState == SpineActorJobState.Completed) ReturnContextLease();
				// Without clearStateOnDisable, queued commands and predicted views survive and run
				// after reactivation.
				if (renderer && renderer.clearStateOnDisable) { pendingCount = 0; System.Array.Clear(views, 0, views.Length); System.Array.Clear(pendingTrack, 0, pendingTrack.Length); }
				committed = false;
			}
		}

		internal void ResetPlayback () {
			if (failed || retired) return;
			// Changing the component's asset faults the actor rather than resetting it.
			if (!ReferenceEquals(component.SkeletonDataAsset, sourceAsset)) { Fail("Replace the actor when changing its sealed asset."); return; }
			// Resetting while a job is running or queued faults the actor.
			if (context!.JobState == SpineActorJobState.Running || context.JobState == SpineActorJobState.Queued) { Fail("Cannot reset an executing actor context."); return; }
			generation++; committed = false;
			foreach (var handle in handles.Values) handle.Status = SpinePlaybackStatus.Cancelled;
			handles.Clear(); pendingCount = 0;
			if (context.JobState == SpineActorJobState.Completed) ReturnContextLease();
			Presentation.ResetPlayback();
		}

		internal void Retire () {
			if (retired) return;
			retired = true; active = false; generation++; committed = false;
			Presentation?.EndSession();
			foreach (var handle in handles.Values) handle.Status = SpinePlaybackStatus.Cancelled;
			handles.Clear(); PoseCommitted = null; Event = null; Faulted = null;
			cachedPoseCallback = null; cachedEventCallback = null; poseSubscribers = null; eventSubscribers = null;
			// When the context is still running, the scheduler holds the retired actor; otherwise
			// it is removed as already released.
			if (!TryRelease()) SpineActorScheduler.Retire(this);
			else SpineActorScheduler.RemoveReleased(this);
		}
		internal bool TryRelease () {
			if (released) return true;
			// A running job cannot be interrupted, so release waits.
			if (context!.JobState == SpineActorJobState.Running) return false;
			if (context.JobState == SpineActorJobState.Queued && !context.CancelUnstarted()) return false;
			// Returns the byte estimate to the global budget. Quarantined actors also give their
			// bytes back to the quarantine count.
			released = true; SpineActorScheduler.ContextBytes -= asset!.EstimatedContextBytes;
			if (quarantined) SpineActorScheduler.QuarantinedBytes -= asset!.EstimatedContextBytes;
			context.ReleaseResources(); asset!.Release(); asset = null; context = null; return true;
		}

		internal bool Prepare (float? explicitDelta = null, bool ignoreActive = false) {
			using var scope = SpineRuntimeProfiler.Prepare.Auto();
			// Disabled, inactive, frozen or retired states return false without faulting; only
			// unsupported overrides, a stuck context or a bad delta cause a fault.
			if (!Presentation.CanExecute) return false;
			try {
				committed = false;
				if (retired || !active || failed || !component || (!ignoreActive && !component.isActiveAndEnabled)
					|| !renderer || renderer.Freeze || renderer.UpdateMode < UpdateMode.OnlyAnimation) return false;
				if (!component.SupportsActorExecution || !renderer.SupportsActorExecution) {
					Fail("Unclassified Spine callback or rendering override requires an actor adapter."); return false;
				}
				// A previous commit boundary produces completion for a superseded step.
				if (context!.Generation != generation && (context.JobState == SpineActorJobState.Completed || context.JobState == SpineActorJobState.Cancelled)) ReturnContextLease();
				// A job from an older generation that is still running is waited out, not faulted.
				if (context.Generation != generation && context.JobState == SpineActorJobState.Running) return false;
				// Any remaining state other than Ready means an earlier step still owns the
				// context.
				if (context.JobState != SpineActorJobState.Ready) { Fail("Actor context still owned by an earlier step."); return false; }
				// The base delta comes from the explicit value or Unity's clock, passes through
				// the override hook, then scales. For example, 0.016 with timeScale 0.5 gives
				// 0.008.
				float delta = explicitDelta ?? (component.unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
				if (component.DeltaTimeOverride != null) component.DeltaTimeOverride(component, ref delta);
				delta *= component.timeScale;
				if (!SpineActorLimits.Finite(delta) || delta < 0) { Fail("Invalid actor delta time."); return false; }
				Vector3 position = Vector3.zero; float rotation = 0;
				if (context.HasPhysics) renderer.CaptureActorPhysics(out position, out rotation);
				// After the swap, executing holds every command issued since the last Prepare. The
				// old array becomes the empty pending buffer.
				var command = executing; executing = pending; pending = command;
				// The pending flags are cleared because the context now carries these commands and
				// will report their resulting tracks.
				int queued = pendingCount; executingCount = queued; pendingCount = 0; System.Array.Clear(pendingTrack, 0, pendingTrack.Length);
				// step and lease are pre-incremented here so Commit can match them against the
				// context.
				return context.Queue(executing, queued, delta, position, rotation, renderer.UpdateMode,
					((Behaviour)renderer).enabled, generation, ++step, ++lease, Presentation.Capture());
			} catch (System.Exception e) { Fail("Actor preparation: " + e.Message); return false; }
		}

		internal bool Commit () {
			if (retired || failed || context == null) return false;
			// Any mismatch marks the result stale. Queued work is cancelled and finished work has
			// its lease returned. Running work is quarantined, its bytes counted until TryRelease
			// subtracts them, and the actor faults.
			if (!active || context.Generation != generation || context.AssetVersion != asset!.Version || context.Step != step || context.Lease != lease) {
				if (context.JobState == SpineActorJobState.Queued) context.CancelUnstarted();
				if (context.JobState == SpineActorJobState.Completed || context.JobState == SpineActorJobState.Cancelled) ReturnContextLease();
				else if (context.JobState == SpineActorJobState.Running) { quarantined = true; SpineActorScheduler.QuarantinedBytes += asset!.EstimatedContextBytes; Fail("Stale actor step deadline exceeded."); }
				return false;
			}
			if (context.JobState == SpineActorJobState.Cancelled) {
				Presentation.Unstarted();
				// For example, with executingCount 3 and pendingCount 2, the pending entries move
				// to slots 3–4, the executing commands fill slots 0–2, and pendingCount becomes 5.
				if (pendingCount + executingCount > pending.Length) { Fail("Deferred command capacity exceeded."); return false; }
				// Preserve commands issued while the unstarted pose was in flight.
				System.Array.Copy(pending, 0, pending, executingCount, pendingCount);
				System.Array.Copy(executing, pending, executingCount);
				pendingCount += executingCount; ReturnContextLease(); return false;
			}
			// Any other non-Completed state faults the actor, quarantining the bytes if the job is
			// still running.
			if (context.JobState != SpineActorJobState.Completed) {
				if (context.JobState == SpineActorJobState.Running) { quarantined = true; SpineActorScheduler.QuarantinedBytes += asset!.EstimatedContextBytes; }
				Fail(context.Failure == null ? "Actor step deadline exceeded." : context.Failure.ToString()); return false;
			}
			try {
				if (context.HasMesh) renderer.CommitActorMesh(context, asset!.Materials);
				Presentation.Commit();
				// Tracks with a local prediction keep it; all others take the context's view.
				for (int i = 0; i < views.Length; i++) if (!pendingTrack[i]) views[i] = context.Track(i);
				for (int i = 0; i < context.ChangeCount; i++) {
					var change = context.Change(i);
					if (handles.TryGetValue(change.Id, out var handle)) {
						// A Completed status is never overwritten. A Cancelled change also drops
						// the handle from tracking.
						if (handle.Status != SpinePlaybackStatus.Completed) handle.Status = change.Status;
						if (change.Status == SpinePlaybackStatus.Cancelled) handles.Remove(change.Id);
					}
				}
				// Accepted handles whose id appears in a committed view advance to Playing.
				foreach (var view in views) if (view.HasValue && handles.TryGetValue(view.Value.PlaybackId, out var handle) && handle.Status == SpinePlaybackStatus.Accepted) handle.Status = SpinePlaybackStatus.Playing;
				for (int i = 0; i < context.ObservedBoneCount; i++) boneViews[context.ObservedBoneIndex(i)] = context.BoneView(i);
				GraphEntries = context.GraphEntries; CommittedStep = step; committed = true; return true;
			} catch (System.Exception e) { Fail(e.ToString()); return false; }
		}

		internal void DeliverNotifications () {
			// Runs only after a successful Commit; committed is cleared at the end, so each commit
			// delivers once.
			if (!committed) return;
			if (Event != cachedEventCallback) {
				cachedEventCallback = Event;
				eventSubscribers = Event?.GetInvocationList();
			}
			var current = context!; int deliveryGeneration = generation;
			if (current.HasMesh) renderer.DeliverActorMeshNotification();
			var pose = PoseCommitted;
			if (pose != cachedPoseCallback) { cachedPoseCallback = pose; poseSubscribers = pose?.GetInvocationList(); }
			var invocations = poseSubscribers;
			if (invocations != null) foreach (System.Action invocation in invocations) {
				// Stops if a subscriber retired, deactivated or reset the actor, because each of
				// those changes the generation or flags.
				if (retired || !active || generation != deliveryGeneration) break;
				// Subscriber exceptions are reported to the scheduler and do not stop the
				// remaining subscribers.
				try { invocation(); } catch (System.Exception e) { SpineActorScheduler.ReportFault(e.Message); }
			}
			using (SpineRuntimeProfiler.Notifications.Auto())
			for (int count = current.EventCount, i = 0; i < count && !retired && active && generation == deliveryGeneration; i++) {
				var value = current.Event(i);
				// Events the presentation rejects are skipped and not counted.
				if (!Presentation.AcceptNotification(value.Track)) continue;
				DeliveredEvents++;
				var callback = Event;
				if (callback != null) {
					// Refreshes the list when subscribers changed during delivery.
					if (callback != cachedEventCallback) {
						cachedEventCallback = callback;
						eventSubscribers = callback.GetInvocationList();
					}
					foreach (System.Action<SpineTrackView, SpineActorEvent> invocation in eventSubscribers!) {
						if (retired || !active || generation != deliveryGeneration) break;
						try { invocation(value.Track, value); } catch (System.Exception e) { SpineActorScheduler.ReportFault("Notification subscriber failed: " + e.Message); }
					}
				}
			}
			// The lease is returned only if the context was not replaced or released during
			// callbacks.
			if (context == current && current.JobState == SpineActorJobState.Completed) { current.ReturnLease(); Presentation.ReleaseSnapshot(); }
			committed = false;
		}

		private void Fail (string failure) {
			// Only the first failure is recorded; later calls do nothing.
			if (failed) return;
			// The message is truncated to 4096 characters before the diagnostic prefix is added,
			// so the stored text can be longer.
			if (failure.Length > 4096) failure = failure.Substring(0, 4096);
			failure = "actor=" + Id + ", name=" + diagnosticName + ", generation=" + generation + ", step=" + step + ", lease=" + lease +
				", asset=" + (asset == null ? 0 : asset.Version) + ", state=" + (context == null ? "None" : context.JobState.ToString()) +
				", executor=" + (context == null ? 0 : context.ExecutingThreadId) + ", build=" + buildGuid + ": " + failure;
			SpineActorScheduler.RecordActorFault();
			failed = true; Failure = failure; pendingCount = 0; generation++;
			Presentation?.Fault();
			foreach (var handle in handles.Values) handle.Status = SpinePlaybackStatus.Faulted;
			handles.Clear();
			SpineActorScheduler.Retire(this); SpineActorScheduler.ReportFault(failure);
			// Exceptions from Faulted subscribers are only logged as warnings.
			try { Faulted?.Invoke(failure); } catch (System.Exception e) { Debug.LogWarning(e.Message); }
		}
	}
}
