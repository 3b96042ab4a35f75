// Stand-in for the Spine runtime (spine-csharp): animations, timelines (event and bone keys) and events.
using System;

namespace Spine
{
	public enum MixFrom { Setup, Current }

	public partial class Event
	{
		public EventData Data { get; }
		public float Time { get; }
		public int Int;
		public float Float;
		public string String;
		public Event (float time, EventData data) { Time = time; Data = data ?? throw new ArgumentNullException(nameof(data)); Int = data.Int; Float = data.Float; String = data.String; }
		public override string ToString () { return Data.Name; }
	}

	public abstract partial class Timeline
	{
		public float[] Frames { get; protected set; } = new float[0];
		public virtual int FrameCount => Frames.Length;
	}

	public partial class EventTimeline : Timeline
	{
		public Event[] Events { get; }
		public EventTimeline (Event[] events) {
			Events = events ?? new Event[0];
			Array.Sort(Events, (a, b) => a.Time.CompareTo(b.Time));
			var frames = new float[Events.Length];
			for (int i = 0; i < frames.Length; i++) frames[i] = Events[i].Time;
			Frames = frames;
		}
		/// <summary>Events whose time lies in (lastTime, time]; a looping animation wraps through every cycle crossed.</summary>
		internal void Collect (float lastTime, float time, float duration, bool loop, ExposedList<Event> events) {
			if (events == null || Events.Length == 0 || time <= lastTime) return;
			if (!loop || duration <= 0) {
				foreach (var e in Events) if (e.Time > lastTime && e.Time <= time && (loop || e.Time <= Math.Max(duration, e.Time))) events.Add(e);
				return;
			}
			long firstCycle = (long)Math.Floor(Math.Max(lastTime, 0) / duration);
			for (long cycle = firstCycle, n = 0; cycle * duration <= time && n < 10000; cycle++, n++)
				foreach (var e in Events) { float t = (float)(cycle * (double)duration + e.Time); if (t > lastTime && t <= time) events.Add(e); }
		}
	}

	public enum BoneProperty { Rotate, Translate, Scale }

	/// <summary>Keys (time, value1, value2) for one bone property, linearly interpolated.</summary>
	public partial class BoneTimeline : Timeline
	{
		public int BoneIndex { get; }
		public BoneProperty Property { get; }
		readonly float[] values1, values2;
		public BoneTimeline (int boneIndex, BoneProperty property, float[] times, float[] values1, float[] values2) {
			BoneIndex = boneIndex; Property = property; Frames = times; this.values1 = values1; this.values2 = values2;
		}
		/// <summary>
		/// Keys are always interpolated linearly here, whereas spine-csharp's curve timelines also
		/// support stepped and Bezier curves between keys.
		/// </summary>
		void Sample (float time, out float v1, out float v2) {
			var t = Frames;
			if (time <= t[0]) { v1 = values1[0]; v2 = values2[0]; return; }
			for (int i = 1; i < t.Length; i++) {
				if (time < t[i]) {
					float f = (time - t[i - 1]) / (t[i] - t[i - 1]);
					v1 = values1[i - 1] + (values1[i] - values1[i - 1]) * f; v2 = values2[i - 1] + (values2[i] - values2[i - 1]) * f; return;
				}
			}
			v1 = values1[t.Length - 1]; v2 = values2[t.Length - 1];
		}
		public void Apply (Skeleton skeleton, float time, float alpha, MixFrom from, bool add, bool mixingOut) {
			if (Frames.Length == 0 || BoneIndex >= skeleton.Bones.Count) return;
			var bone = skeleton.Bones.Items[BoneIndex]; var pose = bone.AppliedPose; var data = bone.Data;
			float s1, s2, c1, c2;
			switch (Property) {
			case BoneProperty.Rotate: s1 = data.Rotation; s2 = 0; c1 = pose.Rotation; c2 = 0; break;
			case BoneProperty.Translate: s1 = data.X; s2 = data.Y; c1 = pose.X; c2 = pose.Y; break;
			default: s1 = data.ScaleX; s2 = data.ScaleY; c1 = pose.ScaleX; c2 = pose.ScaleY; break;
			}
			float r1, r2;
			if (mixingOut) { r1 = s1 + (c1 - s1) * alpha; r2 = s2 + (c2 - s2) * alpha; }
			else {
				Sample(time, out float v1, out float v2);
				if (Property != BoneProperty.Scale) { v1 += s1; v2 += s2; } else { v1 *= s1; v2 *= s2; }
				if (add) { r1 = c1 + (v1 - s1) * alpha; r2 = c2 + (v2 - s2) * alpha; }
				else { float b1 = from == MixFrom.Setup ? s1 : c1, b2 = from == MixFrom.Setup ? s2 : c2; r1 = b1 + (v1 - b1) * alpha; r2 = b2 + (v2 - b2) * alpha; }
			}
			switch (Property) {
			case BoneProperty.Rotate: pose.Rotation = r1; break;
			case BoneProperty.Translate: pose.X = r1; pose.Y = r2; break;
			default: pose.ScaleX = r1; pose.ScaleY = r2; break;
			}
		}
	}

	public partial class Animation
	{
		public string Name { get; }
		public ExposedList<Timeline> Timelines { get; }
		public float Duration { get; set; }
		public Animation (string name, ExposedList<Timeline> timelines, float duration) {
			// A null timelines list becomes an empty one in this stub, whereas spine-csharp's
			// Animation constructor throws ArgumentNullException for it.
			Name = name ?? throw new ArgumentNullException(nameof(name)); Timelines = timelines ?? new ExposedList<Timeline>(); Duration = duration;
		}

		/// <summary>
		/// Poses the skeleton at time (wrapped for loops), blended by alpha; events keyed in (lastTime, time] go to events.
		/// With mixingOut the keyed bone properties return toward the setup pose as alpha falls to 0.
		/// </summary>
		public void Apply (Skeleton skeleton, float lastTime, float time, bool loop, ExposedList<Event> events, float alpha, MixFrom from,
			bool add, bool mixingOut, bool appliedPose) {
			if (skeleton == null) throw new ArgumentNullException(nameof(skeleton));
			float animationTime = loop && Duration > 0 ? time % Duration : Math.Min(time, Duration);
			for (int i = 0; i < Timelines.Count; i++) {
				var timeline = Timelines.Items[i];
				if (timeline is EventTimeline evented) evented.Collect(lastTime, time, Duration, loop, events);
				else if (timeline is BoneTimeline bone) bone.Apply(skeleton, animationTime, alpha, from, add, mixingOut);
			}
		}
		public override string ToString () { return Name; }
	}
}
