// The game's own Spine presentation types: results, channels, transitions, operation policy/status, segment kinds, and the request/result records passed between the presentation and the actor context.
namespace Spine.Unity
{
	/// <summary>Outcome of a presentation request. Values are contiguous from 0 (they index the rejection counters).</summary>
	public enum SpinePresentationResult
	{
		Accepted = 0,
		Unchanged = 1,
		Applied = 2,
		Invalid = 3,
		RejectedStale = 4,
		RejectedInactive = 5,
		RejectedBusy = 6,
		DeferredCapacity = 7,
		RejectedCapacity = 8,
		RejectedCapacityPermanent = 9,
	}

	/// <summary>Writer channels of a presentation; a channel index addresses one of the five writer slots.</summary>
	public enum SpinePresentationChannel
	{
		/// <summary>Owns body animation tracks.</summary>
		Body = 0,
		/// <summary>Owns facial animation tracks.</summary>
		Face = 1,
		/// <summary>Skin, scale and direction.</summary>
		Appearance = 2,
		Color = 3,
		Alpha = 4,
	}

	/// <summary>How a track state takes over from what is playing.</summary>
	public enum SpineStateTransition
	{
		/// <summary>Replace the track's current entry (mixing from it).</summary>
		Replace = 0,
		Immediate = 1,
		ForceImmediate = 2,
		Reset = 3,
		Interrupt = 4,
		/// <summary>Keep the current entry when it already plays the plan's first animation with the same loop flag.</summary>
		PreserveCurrent = 5,
		/// <summary>Let the current entry finish, then play the plan after it.</summary>
		AfterCurrent = 6,
	}

	/// <summary>How a one-shot operation treats one already running on the track. Valid values are 0..2.</summary>
	public enum SpineOperationPolicy
	{
		Replace = 0,
		RejectWhileRunning = 1,
		FinishCurrentThen = 2,
	}

	/// <summary>Life of an operation handle; Completed and every value after it are terminal.</summary>
	public enum SpineOperationStatus
	{
		Accepted = 0,
		Playing = 1,
		Completed = 2,
		Cancelled = 3,
		Rejected = 4,
		Faulted = 5,
	}

	public enum SpineSegmentKind
	{
		Animation = 0,
		Empty = 1,
		Clear = 2,
	}

	/// <summary>One track's request in a presentation snapshot; Revision 0 means no request.</summary>
	public struct SpinePresentationRequest
	{
		public SpineTrackPlan Plan { get; init; }
		public long Revision { get; init; }
		/// <summary>Revision of the operation handle the plan belongs to, or 0 for a state plan.</summary>
		public long OperationId { get; init; }
		public SpineStateTransition Transition { get; init; }
		public bool FinishCurrent { get; init; }
	}

	/// <summary>The worker's answer for one track: the request result and the progress of the tracked operation.</summary>
	public struct SpinePresentationTrackResult
	{
		public long Revision { get; set; }
		public SpinePresentationResult Result { get; set; }
		public long OperationRevision { get; set; }
		public SpineOperationStatus OperationStatus { get; set; }
		/// <summary>The operation's looping last segment is now the track's lasting state.</summary>
		public bool Handoff { get; set; }
		public SpinePresentationSegment Terminal { get; set; }
		public bool Directional { get; set; }
	}
}
