// The game's own Spine actor types: command kinds and records, job and playback states, animation metadata.
namespace Spine.Unity
{
	/// <summary>Commands queued by an actor for its context. Set..ClearNext reshape the track graph (the context relies on this order).</summary>
	public enum SpineActorCommandKind
	{
		ObserveBone,
		TimeScale,
		ScaleX,
		ScaleY,
		Skin,
		SetupPose,
		SetupSlots,
		Color,
		Set,
		Add,
		SetEmpty,
		AddEmpty,
		Clear,
		ClearAll,
		RebuildDirection,
		ClearNext,
		MixDuration,
		TrackTime,
		TrackEnd,
		Delay,
	}

	/// <summary>State of an actor context's job; fits in three bits. A context that is Ready is available for a new step.</summary>
	public enum SpineActorJobState
	{
		Ready = 0,
		Queued = 1,
		Running = 2,
		Completed = 3,
		Cancelled = 4,
		Faulted = 5,
	}

	public enum SpinePlaybackStatus
	{
		Accepted,
		Playing,
		Completed,
		Cancelled,
		Faulted,
	}

	/// <summary>One queued actor command. Track holds a bone index for ObserveBone; Value holds the mix or the scalar.</summary>
	public struct SpineActorCommand
	{
		public SpineActorCommandKind Kind { get; init; }
		public int Track { get; init; }
		public string Name { get; init; }
		public bool Loop { get; init; }
		public float Value { get; init; }
		public float Delay { get; init; }
		public long PlaybackId { get; init; }
		public UnityEngine.Color Color { get; init; }
	}

	/// <summary>Budget-relevant facts of one animation, read from the actor's metadata.</summary>
	public sealed class SpineAnimationMetadata
	{
		public int EventKeyCount { get; }
		SpineAnimationMetadata (SpineAnimationInfo info) { EventKeyCount = info.EventKeyCount; }
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SpineAnimationInfo, SpineAnimationMetadata> cache =
			new System.Runtime.CompilerServices.ConditionalWeakTable<SpineAnimationInfo, SpineAnimationMetadata>();
		/// <summary>One metadata object per animation info (null stays null).</summary>
		public static implicit operator SpineAnimationMetadata (SpineAnimationInfo info) { return info == null ? null : cache.GetValue(info, i => new SpineAnimationMetadata(i)); }
	}
}
