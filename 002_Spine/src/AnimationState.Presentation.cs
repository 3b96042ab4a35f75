// The game's own additions to Spine's AnimationState: entry/event budgets, presentation reservations and direction variants.
using System;
using System.Collections.Generic;

namespace Spine
{
	public partial class AnimationState
	{
		/// <summary>Rough retained size of one track entry, charged when a presentation reserves new entries.</summary>
		const long EntryBytes = 256;

		/// <summary>Most notifications that may wait in the queue at once; one more throws.</summary>
		public int MaximumQueuedEvents { get; set; } = int.MaxValue;
		/// <summary>Most live track entries (current, queued and mixing); creating one more throws.</summary>
		public int MaximumTrackEntries { get; set; } = int.MaxValue;

		partial void OnEntryCreating (int live) {
			if (live >= MaximumTrackEntries) throw new InvalidOperationException("Spine track entry budget exceeded.");
		}

		partial void OnEventQueuing (int queued) {
			if (queued >= MaximumQueuedEvents) throw new InvalidOperationException("Spine event queue budget exceeded.");
		}

		/// <summary>
		/// Checks that a plan adding entryCount entries (with up to notificationCapacity notifications, on tracks below trackCount) fits the
		/// entry and queue limits and the current execution budget, charging retainedBytes plus the growth this state needs. On success the
		/// track list and notification queue are grown now, so applying the plan does not allocate; on failure nothing changes.
		/// </summary>
		public bool TryReservePresentation (int entryCount, int notificationCapacity, long retainedBytes, int trackCount, List<TrackEntry> liveEntries) {
			if (entryCount < 0 || notificationCapacity < 0 || retainedBytes < 0 || trackCount < 0) return false;
			int live = liveEntries != null ? liveEntries.Count : this.liveEntries;
			if ((long)live + entryCount > MaximumTrackEntries || notificationCapacity > MaximumQueuedEvents) return false;
			if (!SpineExecutionBudget.CanAllocateCount(trackCount) || !SpineExecutionBudget.CanAllocateCount(notificationCapacity)) return false;
			long trackBytes = trackCount > tracks.Capacity ? (long)(trackCount - tracks.Capacity) * IntPtr.Size : 0;
			long queueBytes = SpineExecutionBudget.ListReservationBytes(queue, notificationCapacity);
			if (!SpineExecutionBudget.TryCheckAllocationBytes(retainedBytes + trackBytes + queueBytes + entryCount * EntryBytes)) return false;
			tracks.EnsureCapacity(trackCount);
			if (queue.Capacity < notificationCapacity) queue.Capacity = notificationCapacity;
			return true;
		}

		/// <summary>Swaps an entry's animation for a direction variant of equal duration, keeping its times, mix and queue position.</summary>
		public void SetPresentationVariant (TrackEntry entry, Animation variant) {
			if (entry == null) throw new ArgumentNullException(nameof(entry));
			if (variant == null) throw new ArgumentNullException(nameof(variant));
			if (entry.state != this) throw new ArgumentException("The track entry belongs to another animation state.", nameof(entry));
			if (variant.Duration != entry.Animation.Duration) throw new ArgumentException("A presentation variant must keep the animation's duration.", nameof(variant));
			entry.Animation = variant;
		}
	}
}
