using System.Runtime.CompilerServices;
using UnityEngine;

namespace Spine.Unity {
	/// <summary>A playback status change.</summary>
	internal readonly struct SpinePlaybackChange {
		/// <summary>Playback instance the change belongs to.</summary>
		internal readonly long Id;
		/// <summary>New playback status.</summary>
		internal readonly SpinePlaybackStatus Status;
		/// <summary>
		/// Id is the playback instance the change belongs to; Status is the new status.
		/// </summary>
		internal SpinePlaybackChange (long id, SpinePlaybackStatus status) { Id = id; Status = status; }
	}
}
