/*
 * Captures name-keyed lookup tables from skeleton data once, at construction: animations with
 * their duration and event key count, events, skin names and bone indices. It also defines the
 * immutable values that callers read: track snapshots, events copied out of the runtime and copies
 * of bone state. The mutable wrappers, the playback handle and the pose, never change actor state
 * directly. They forward each change to their owning SpineActor, and the pose updates its cached
 * field only when the owner accepts the command.
 */
using System;
using System.Collections.Generic;

namespace Spine.Unity {
	/// <summary>Immutable animation metadata captured from skeleton data.</summary>
	public sealed class SpineAnimationInfo {
		public string Name { get; }
		public float Duration { get; }
		internal int EventKeyCount { get; }

		internal SpineAnimationInfo (string name, float duration, int eventKeyCount = 0) {
			Name = name;
			Duration = duration;
			EventKeyCount = eventKeyCount;
		}
	}

	/// <summary>Immutable event metadata owned by actor data.</summary>
	public sealed class SpineEventInfo {
		public string Name { get; }
		internal SpineEventInfo (string name) { Name = name; }
	}

	/// <summary>Immutable metadata captured from skeleton data.</summary>
	/// <remarks><see cref="SkeletonData"/> returns this same instance.</remarks>
	public sealed class SpineActorMetadata {
		/// <summary>
		/// Returns the metadata object itself, so code that reads a SkeletonData member still works
		/// against this type.
		/// </summary>
		public SpineActorMetadata SkeletonData { get { return this; } }
		readonly Dictionary<string, SpineAnimationInfo> animations = new Dictionary<string, SpineAnimationInfo>();
		readonly Dictionary<string, SpineEventInfo> events = new Dictionary<string, SpineEventInfo>();
		readonly System.Collections.Generic.HashSet<string> skins = new System.Collections.Generic.HashSet<string>();
		readonly Dictionary<string, int> bones = new Dictionary<string, int>();

		internal SpineActorMetadata (SkeletonData data) {
			// A null source leaves every table empty, so FindAnimation and FindEvent return null,
			// BoneIndex returns -1 and HasSkin returns false for any name.
			if (data == null) return;
			foreach (var animation in data.Animations) {
				int keys = 0;
				// Sums FrameCount over every EventTimeline of the animation, so event timelines
				// with 3 and 5 frames give 8; checked throws OverflowException instead of
				// wrapping.
				foreach (var timeline in animation.Timelines) if (timeline is EventTimeline evented) keys = checked(keys + evented.FrameCount);
				// Dictionary.Add throws on a duplicate or null name, so skeleton data with such
				// names makes construction fail rather than silently keep one entry.
				animations.Add(animation.Name, new SpineAnimationInfo(animation.Name, animation.Duration, keys));
			}
			foreach (var eventData in data.Events) events.Add(eventData.Name, new SpineEventInfo(eventData.Name));
			foreach (var skin in data.Skins) skins.Add(skin.Name);
			foreach (var bone in data.Bones) bones.Add(bone.Name, bone.Index);
		}

		/// <summary>
		/// The null test comes first because Dictionary.TryGetValue throws on a null key; unknown
		/// and null names both yield null.
		/// </summary>
		public SpineAnimationInfo FindAnimation (string name) { return name != null && animations.TryGetValue(name, out var value) ? value : null; }
		public SpineEventInfo FindEvent (string name) { return name != null && events.TryGetValue(name, out var value) ? value : null; }
		/// <summary>
		/// Returns -1 for a null or unknown bone name, so callers must test for it before using the
		/// value as an index.
		/// </summary>
		internal int BoneIndex (string name) { return name != null && bones.TryGetValue(name, out var index) ? index : -1; }
		internal bool HasSkin (string name) { return name != null && skins.Contains(name); }
	}

	/// <summary>Immutable snapshot of one ordered playback segment owned by an actor context.</summary>
	public readonly struct SpineTrackView {
		public int TrackIndex { get; }
		public int Generation { get; }
		public SpineAnimationInfo Animation { get; }
		public bool Loop { get; }
		public float TrackTime { get; }
		public float Delay { get; }
		public float MixDuration { get; }
		public float TrackEnd { get; }
		public long PlaybackId { get; }
		internal long Publication { get; }
		internal long ActorId { get; }

		internal SpineTrackView (int track, SpineAnimationInfo animation, bool loop, float time, float delay, float mix, float end, long playbackId, int generation, long publication = 0, long actorId = 0) {
			ActorId = actorId;
			Publication = publication;
			TrackIndex = track; Generation = generation; Animation = animation; Loop = loop; TrackTime = time; Delay = delay;
			MixDuration = mix; TrackEnd = end; PlaybackId = playbackId;
		}
	}

	public readonly struct SpineActorEvent {
		public SpineTrackView Track { get; }
		public SpineEventInfo Data { get; }
		public int TrackIndex { get; }
		public long Step { get; }
		public float Time { get; }
		public int Int { get; }
		public float Float { get; }
		public string String { get; }

		/// <summary>
		/// Copies Time, Int, Float and String out of the runtime event at construction, and
		/// TrackIndex out of the track snapshot.
		/// </summary>
		internal SpineActorEvent (SpineEventInfo data, SpineTrackView track, long step, Event e) {
			Data = data;
			Track = track;
			TrackIndex = track.TrackIndex;
			Step = step;
			Time = e.Time;
			Int = e.Int;
			Float = e.Float;
			String = e.String;
		}
	}

	public sealed class SpinePlaybackHandle {
		readonly SpineActor owner;
		public long Id { get; }
		public int Generation { get; }
		public SpinePlaybackStatus Status { get; internal set; }
		/// <summary>
		/// The setters below have no getters and cache nothing here; each value goes to the owner
		/// tagged with this handle, and the owner decides whether it applies.
		/// </summary>
		internal SpinePlaybackHandle (SpineActor owner, long id, int generation, SpinePlaybackStatus status) { this.owner = owner; Id = id; Generation = generation; Status = status; }

		public float MixDuration { set { owner.SetPlaybackValue(this, SpineActorCommandKind.MixDuration, value); } }
		public float TrackTime { set { owner.SetPlaybackValue(this, SpineActorCommandKind.TrackTime, value); } }
		public float TrackEnd { set { owner.SetPlaybackValue(this, SpineActorCommandKind.TrackEnd, value); } }
		public float Delay { set { owner.SetPlaybackValue(this, SpineActorCommandKind.Delay, value); } }
	}

	public sealed class SpineActorSkin { public string Name { get; } internal SpineActorSkin (string name) { Name = name; } }

	public sealed class SpineActorPose {
		readonly SpineActor owner;
		public SpineActorMetadata Data { get { return owner.Data; } }
		public SpineActorSkin Skin { get; private set; }
		float scaleX, scaleY; UnityEngine.Color color;

		internal SpineActorPose (SpineActor owner, string skin, float x, float y, UnityEngine.Color color) {
			this.owner = owner; Skin = new SpineActorSkin(skin); scaleX = x; scaleY = y; this.color = color;
		}

		public float ScaleX {
			get { return scaleX; }
			// The cached scale changes only when EnqueueValue returns true, so the getter reflects
			// the last value accepted into the queue, which may not have been applied yet.
			set { if (owner.EnqueueValue(SpineActorCommandKind.ScaleX, value)) scaleX = value; }
		}

		public float ScaleY {
			get { return scaleY; }
			set { if (owner.EnqueueValue(SpineActorCommandKind.ScaleY, value)) scaleY = value; }
		}

		public UnityEngine.Color GetColor () { return color; }

		public void SetColor (UnityEngine.Color value) {
			// Each channel is checked before enqueueing, so a color with a NaN or infinite
			// component is never queued and the cached color stays unchanged.
			if (SpineActorLimits.Finite(value.r) && SpineActorLimits.Finite(value.g) && SpineActorLimits.Finite(value.b)
				&& SpineActorLimits.Finite(value.a) && owner.Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.Color, Color = value })) color = value;
		}

		public void SetSkin (string name) {
			// HasSkin is false for null or unknown names, so such a call queues nothing and keeps
			// Skin; on success a new SpineActorSkin object replaces the old one.
			if (Data.HasSkin(name) && owner.Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.Skin, Name = name })) Skin = new SpineActorSkin(name);
		}

		/// <summary>
		/// The result of Enqueue is ignored here, so a rejected setup-pose request fails silently.
		/// </summary>
		public void SetupPose () { owner.Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.SetupPose }); }
		public void SetupPoseSlots () { owner.Enqueue(new SpineActorCommand { Kind = SpineActorCommandKind.SetupSlots }); }
	}

	/// <summary>Immutable main-thread copy of applied bone state.</summary>
	public readonly struct SpineBoneView {
		public readonly float X, Y, A, C, Rotation, ScaleX, ScaleY, ParentScaleX, ParentScaleY, ParentSignX, ParentSignY, SkeletonFlip, Z;
		public readonly bool HasParent;
		internal SpineBoneView (Bone bone, Skeleton skeleton, float zSpacing) {
			var pose = bone.AppliedPose; X = pose.WorldX; Y = pose.WorldY; A = pose.A; C = pose.C; Rotation = pose.WorldRotationX; ScaleX = pose.ScaleX; ScaleY = pose.ScaleY;
			// Mathf.Sign returns 1 for zero, so SkeletonFlip is -1 only when exactly one skeleton
			// scale axis is negative, for example ScaleX -1 and ScaleY 2.
			SkeletonFlip = UnityEngine.Mathf.Sign(skeleton.ScaleX * skeleton.ScaleY);
			// A root bone gets parent world scales of 1, so consumers can multiply by them without
			// testing HasParent.
			var parent = bone.Parent; HasParent = parent != null; ParentScaleX = parent == null ? 1 : parent.AppliedPose.WorldScaleX; ParentScaleY = parent == null ? 1 : parent.AppliedPose.WorldScaleY;
			float signX = 1, signY = 1; int depth = 0;
			// Multiplies the local scales of every ancestor and keeps only the sign; ancestors
			// with ScaleX 2 and -0.5 give -1, so ParentSignX is -1. The walk throws once it passes
			// 4096 ancestors, which stops a cyclic parent chain from looping forever.
			for (Bone ancestor = parent; ancestor != null; ancestor = ancestor.Parent) {
				if (++depth > SpineActorLimits.ChainDepth * 128) throw new InvalidOperationException("Cyclic Spine bone hierarchy.");
				signX *= ancestor.AppliedPose.ScaleX;
				signY *= ancestor.AppliedPose.ScaleY;
			}
			ParentSignX = UnityEngine.Mathf.Sign(signX); ParentSignY = UnityEngine.Mathf.Sign(signY);
			// Z stays 0 when no draw-order slot uses this bone; otherwise the first matching slot
			// sets it, so zSpacing -0.01 with the slot at index 3 gives -0.03.
			Z = 0;
			for (int drawIndex = 0; drawIndex < skeleton.DrawOrder.AppliedPose.Count; drawIndex++)
				if (skeleton.DrawOrder.AppliedPose.Items[drawIndex].Bone == bone) { Z = zSpacing * drawIndex; break; }
		}
	}
}
