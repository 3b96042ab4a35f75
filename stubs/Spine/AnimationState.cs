// Stand-in for the Spine runtime (spine-csharp): animation state with tracks, queued entries, mixing and Start/Interrupt/End/Dispose/Complete/Event notifications.
using System;
using System.Collections.Generic;

namespace Spine
{
	public partial class AnimationStateData
	{
		readonly Dictionary<(Animation, Animation), float> mixes = new Dictionary<(Animation, Animation), float>();
		public SkeletonData SkeletonData { get; }
		public float DefaultMix { get; set; }
		public AnimationStateData (SkeletonData skeletonData) { SkeletonData = skeletonData ?? throw new ArgumentNullException(nameof(skeletonData)); }
		public void SetMix (string fromName, string toName, float duration) {
			var from = SkeletonData.FindAnimation(fromName) ?? throw new ArgumentException("Animation not found: " + fromName);
			var to = SkeletonData.FindAnimation(toName) ?? throw new ArgumentException("Animation not found: " + toName);
			SetMix(from, to, duration);
		}
		public void SetMix (Animation from, Animation to, float duration) { mixes[(from, to)] = duration; }
		public float GetMix (Animation from, Animation to) { return mixes.TryGetValue((from, to), out var d) ? d : DefaultMix; }
	}

	public partial class TrackEntry
	{
		public delegate void TrackEntryDelegate (TrackEntry trackEntry);
		public delegate void TrackEntryEventDelegate (TrackEntry trackEntry, Event e);
		public event TrackEntryDelegate Start, Interrupt, End, Dispose, Complete;
		public event TrackEntryEventDelegate Event;

		internal AnimationState state;
		internal bool updated;
		internal float appliedTime = -1;
		public int TrackIndex { get; internal set; }
		public Animation Animation { get; internal set; }
		public bool Loop { get; set; }
		public float Delay { get; set; }
		public float TrackTime { get; set; }
		public float TrackEnd { get; set; } = float.MaxValue;
		public float TimeScale { get; set; } = 1;
		public float MixDuration { get; set; }
		public float MixTime { get; set; }
		public float Alpha { get; set; } = 1;
		public TrackEntry Next { get; internal set; }
		public TrackEntry Previous { get; internal set; }
		public TrackEntry MixingFrom { get; internal set; }
		public TrackEntry MixingTo { get; internal set; }
		/// <summary>True once the track time has reached the animation's duration (one full cycle for loops).</summary>
		public bool IsComplete => TrackTime >= Animation.Duration;

		internal void Raise (AnimationState.EventType type, Event e) {
			switch (type) {
			case AnimationState.EventType.Start: Start?.Invoke(this); break;
			case AnimationState.EventType.Interrupt: Interrupt?.Invoke(this); break;
			case AnimationState.EventType.End: End?.Invoke(this); break;
			case AnimationState.EventType.Dispose: Dispose?.Invoke(this); break;
			case AnimationState.EventType.Complete: Complete?.Invoke(this); break;
			case AnimationState.EventType.Event: Event?.Invoke(this, e); break;
			}
		}
		public override string ToString () { return Animation == null ? "<none>" : Animation.Name; }
	}

	public partial class AnimationState
	{
		internal enum EventType { Start, Interrupt, End, Dispose, Complete, Event }
		static readonly Animation EmptyAnimation = new Animation("<empty>", new ExposedList<Timeline>(), 0);

		readonly ExposedList<TrackEntry> tracks = new ExposedList<TrackEntry>();
		readonly List<(EventType type, TrackEntry entry, Event e)> queue = new List<(EventType, TrackEntry, Event)>();
		readonly ExposedList<Event> collected = new ExposedList<Event>();
		bool draining;
		int liveEntries;

		public AnimationStateData Data { get; }
		public ExposedList<TrackEntry> Tracks => tracks;
		public float TimeScale { get; set; } = 1;
		public event TrackEntry.TrackEntryDelegate Start, Interrupt, End, Dispose, Complete;
		public event TrackEntry.TrackEntryEventDelegate Event;

		public AnimationState (AnimationStateData data) { Data = data ?? throw new ArgumentNullException(nameof(data)); }

		/// <summary>Hooks for the game's own budget rules (see its partial part of this class).</summary>
		partial void OnEntryCreating (int live);
		partial void OnEventQueuing (int queued);

		public TrackEntry GetTrack (int trackIndex) { return trackIndex >= 0 && trackIndex < tracks.Count ? tracks.Items[trackIndex] : null; }

		public TrackEntry SetAnimation (int trackIndex, string animationName, bool loop) { return SetAnimation(trackIndex, Find(animationName), loop); }
		public TrackEntry SetAnimation (int trackIndex, Animation animation, bool loop) {
			if (animation == null) throw new ArgumentNullException(nameof(animation));
			var entry = SetEntry(trackIndex, animation, loop, null);
			Drain();
			return entry;
		}
		public TrackEntry AddAnimation (int trackIndex, string animationName, bool loop, float delay) { return AddAnimation(trackIndex, Find(animationName), loop, delay); }
		public TrackEntry AddAnimation (int trackIndex, Animation animation, bool loop, float delay) {
			if (animation == null) throw new ArgumentNullException(nameof(animation));
			var entry = AddEntry(trackIndex, animation, loop, delay, null);
			Drain();
			return entry;
		}
		public TrackEntry SetEmptyAnimation (int trackIndex, float mixDuration) {
			var entry = SetEntry(trackIndex, EmptyAnimation, false, mixDuration);
			entry.TrackEnd = mixDuration;
			Drain();
			return entry;
		}
		public TrackEntry AddEmptyAnimation (int trackIndex, float mixDuration, float delay) {
			var entry = AddEntry(trackIndex, EmptyAnimation, false, delay, mixDuration);
			entry.TrackEnd = mixDuration;
			Drain();
			return entry;
		}

		Animation Find (string name) {
			return Data.SkeletonData.FindAnimation(name) ?? throw new ArgumentException("Animation not found: " + name, nameof(name));
		}

		TrackEntry ExpandTo (int index) {
			if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
			if (index >= tracks.Count) tracks.Resize(index + 1);
			return tracks.Items[index];
		}

		TrackEntry NewEntry (int trackIndex, Animation animation, bool loop, TrackEntry last, float? mix) {
			OnEntryCreating(liveEntries);
			liveEntries++;
			return new TrackEntry {
				state = this, TrackIndex = trackIndex, Animation = animation, Loop = loop,
				MixDuration = mix ?? (last == null ? 0 : Data.GetMix(last.Animation, animation))
			};
		}

		TrackEntry SetEntry (int trackIndex, Animation animation, bool loop, float? mix) {
			var current = ExpandTo(trackIndex);
			bool interrupt = true;
			if (current != null) {
				DisposeNext(current);
				// Here the test is whether Update has reached the entry; spine-csharp instead
				// checks whether Apply has ever posed it, by its nextTrackLast still being -1.
				if (!current.updated) {
					// Never updated: it is replaced outright instead of being mixed from.
					tracks.Items[trackIndex] = current.MixingFrom;
					if (current.MixingFrom != null) current.MixingFrom.MixingTo = null;
					current.MixingFrom = null;
					Enqueue(EventType.Interrupt, current); Enqueue(EventType.End, current); DisposeEntry(current);
					current = tracks.Items[trackIndex];
					interrupt = false;
				}
			}
			var entry = NewEntry(trackIndex, animation, loop, current, mix);
			SetCurrent(trackIndex, entry, interrupt);
			return entry;
		}

		TrackEntry AddEntry (int trackIndex, Animation animation, bool loop, float delay, float? mix) {
			var last = ExpandTo(trackIndex);
			if (last != null) while (last.Next != null) last = last.Next;
			var entry = NewEntry(trackIndex, animation, loop, last, mix);
			if (last == null) {
				SetCurrent(trackIndex, entry, true);
				entry.Delay = Math.Max(delay, 0);
			} else {
				last.Next = entry; entry.Previous = last;
				// A delay <= 0 counts from the end of the previous entry's (first) cycle, less the mix.
				if (delay <= 0) delay = Math.Max(delay + last.Animation.Duration - entry.MixDuration, 0);
				entry.Delay = delay;
			}
			return entry;
		}

		void SetCurrent (int index, TrackEntry entry, bool interrupt) {
			var from = tracks.Items[index];
			tracks.Items[index] = entry;
			entry.Previous = null;
			if (from != null) {
				if (interrupt) Enqueue(EventType.Interrupt, from);
				from.Next = null;
				// With a zero mix, this stub ends and disposes the old entries at once;
				// spine-csharp always links the old entry as MixingFrom and ends it in a later
				// Update, even when the mix duration is zero.
				if (entry.MixDuration > 0) { entry.MixingFrom = from; from.MixingTo = entry; entry.MixTime = 0; }
				else EndChain(from);
			}
			Enqueue(EventType.Start, entry);
		}

		void EndChain (TrackEntry from) {
			while (from != null) {
				var older = from.MixingFrom;
				if (from.MixingTo != null && from.MixingTo.MixingFrom == from) from.MixingTo.MixingFrom = null;
				from.MixingTo = null; from.MixingFrom = null;
				Enqueue(EventType.End, from); DisposeEntry(from);
				from = older;
			}
		}

		void DisposeNext (TrackEntry entry) {
			for (var next = entry.Next; next != null; ) { var after = next.Next; DisposeEntry(next); next = after; }
			entry.Next = null;
		}

		/// <summary>
		/// Disposed entries are left to the garbage collector here; spine-csharp returns them to a
		/// pool and reuses them, so holding a TrackEntry after its Dispose event behaves
		/// differently between the two.
		/// </summary>
		void DisposeEntry (TrackEntry entry) {
			liveEntries--;
			entry.Next = null; entry.Previous = null;
			Enqueue(EventType.Dispose, entry);
		}

		public void ClearNext (TrackEntry entry) {
			if (entry == null) throw new ArgumentNullException(nameof(entry));
			DisposeNext(entry);
			Drain();
		}

		public void ClearTrack (int trackIndex) {
			var current = GetTrack(trackIndex);
			if (current == null) return;
			DisposeNext(current);
			tracks.Items[trackIndex] = null;
			var from = current.MixingFrom;
			current.MixingFrom = null;
			Enqueue(EventType.End, current); DisposeEntry(current);
			EndChain(from);
			Drain();
		}

		public void ClearTracks () {
			bool wasDraining = draining; draining = true;
			for (int i = 0; i < tracks.Count; i++) ClearTrack(i);
			tracks.Clear();
			draining = wasDraining;
			Drain();
		}

		/// <summary>Advances every track by delta (scaled): delays count down, queued entries start, mixes progress, ended tracks clear.</summary>
		public void Update (float delta) {
			delta *= TimeScale;
			for (int i = 0; i < tracks.Count; i++) {
				var current = tracks.Items[i];
				if (current == null) continue;
				current.updated = true;
				float d = delta * current.TimeScale;
				if (current.Delay > 0) {
					current.Delay -= d;
					if (current.Delay > 0) continue;
					d = -current.Delay; current.Delay = 0;
				}
				current.TrackTime += d;
				var next = current.Next;
				if (next != null) {
					if (current.TrackTime >= next.Delay) {
						float over = current.TrackTime - next.Delay;
						current.Next = null; next.Delay = 0; next.TrackTime = over * next.TimeScale; next.updated = true;
						SetCurrent(i, next, true);
						next.MixTime = over;
						current = next;
					}
				} else if (current.TrackTime >= current.TrackEnd && current.MixingFrom == null) {
					tracks.Items[i] = null;
					Enqueue(EventType.End, current); DisposeEntry(current);
					continue;
				}
				if (current.MixingFrom != null) {
					current.MixTime += d;
					for (var from = current.MixingFrom; from != null; from = from.MixingFrom) from.TrackTime += d * from.TimeScale;
					if (current.MixTime >= current.MixDuration) {
						// Completions crossed in this last step of the mix are still raised before the mixed-out entries end.
						for (var from = current.MixingFrom; from != null; from = from.MixingFrom) { QueueCompletions(from); from.appliedTime = from.TrackTime; }
						EndChain(current.MixingFrom);
					}
				}
			}
			Drain();
		}

		/// <summary>Poses the skeleton from every track (mixing-out entries first) and raises the events and completions crossed since the last apply.</summary>
		public bool Apply (Skeleton skeleton) { return ApplyInternal(skeleton, true, true); }

		/// <summary>Raises event keys (if issueEvents) and completions without posing the skeleton.</summary>
		public void ApplyEventTimelinesOnly (Skeleton skeleton, bool issueEvents = true) { ApplyInternal(skeleton, false, issueEvents); }

		bool ApplyInternal (Skeleton skeleton, bool pose, bool issueEvents) {
			if (skeleton == null) throw new ArgumentNullException(nameof(skeleton));
			bool applied = false;
			for (int i = 0; i < tracks.Count; i++) {
				var current = tracks.Items[i];
				if (current == null || current.Delay > 0) continue;
				applied = true;
				int depth = 0; for (var f = current.MixingFrom; f != null; f = f.MixingFrom) depth++;
				var chain = new TrackEntry[depth + 1]; chain[depth] = current;
				for (var f = current.MixingFrom; f != null; f = f.MixingFrom) chain[--depth] = f;
				foreach (var entry in chain) {
					float alpha = entry == current && current.MixingFrom != null && current.MixDuration > 0 ? Math.Min(1, current.MixTime / current.MixDuration) : 1;
					collected.Clear();
					if (pose) entry.Animation.Apply(skeleton, entry.appliedTime, entry.TrackTime, entry.Loop, issueEvents ? collected : null, alpha * entry.Alpha,
						MixFrom.Current, false, entry != current, true);
					else if (issueEvents) foreach (var t in entry.Animation.Timelines) if (t is EventTimeline et) et.Collect(entry.appliedTime, entry.TrackTime, entry.Animation.Duration, entry.Loop, collected);
					for (int e = 0; e < collected.Count; e++) Enqueue(EventType.Event, entry, collected.Items[e]);
					QueueCompletions(entry);
					entry.appliedTime = entry.TrackTime;
				}
			}
			Drain();
			return applied;
		}

		void QueueCompletions (TrackEntry entry) {
			float duration = entry.Animation.Duration, last = entry.appliedTime, time = entry.TrackTime;
			if (duration <= 0) {
				if (last < 0 || entry.Loop) Enqueue(EventType.Complete, entry);
				return;
			}
			if (!entry.Loop) { if (last < duration && time >= duration) Enqueue(EventType.Complete, entry); return; }
			// Here each cycle crossed since the last apply raises its own Complete, up to 1000,
			// whereas spine-csharp raises at most one Complete per apply for a looping entry.
			long cycles = (long)Math.Floor(time / duration) - (last < 0 ? 0 : (long)Math.Floor(last / duration));
			for (long c = 0; c < Math.Min(cycles, 1000); c++) Enqueue(EventType.Complete, entry);
		}

		void Enqueue (EventType type, TrackEntry entry, Event e = null) {
			OnEventQueuing(queue.Count);
			queue.Add((type, entry, e));
		}

		void Drain () {
			if (draining) return;
			draining = true;
			try {
				for (int i = 0; i < queue.Count; i++) {
					var (type, entry, e) = queue[i];
					entry.Raise(type, e);
					switch (type) {
					case EventType.Start: Start?.Invoke(entry); break;
					case EventType.Interrupt: Interrupt?.Invoke(entry); break;
					case EventType.End: End?.Invoke(entry); break;
					case EventType.Dispose: Dispose?.Invoke(entry); break;
					case EventType.Complete: Complete?.Invoke(entry); break;
					case EventType.Event: Event?.Invoke(entry, e); break;
					}
				}
			} finally { queue.Clear(); draining = false; }
		}

	}
}
