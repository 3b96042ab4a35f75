/*
 * Base for active buffs that run OnExecute on an interval; construction registers the buff with
 * the given OnIntervalExecutor, and IsReady is true once accumulated time reaches IntervalSeconds
 * while active.
 */
using Buff.Interface;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public abstract class BuffOnOnIntervalExecuteBase : BuffOverZeroActivateBase, IOnInterval
	{
		public float IntervalSeconds { get; protected set; }

		public float ElapsedTime { get; protected set; }

		protected BuffOnOnIntervalExecuteBase(OnIntervalExecutor executor, float intervalSeconds, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
		{
			IntervalSeconds = intervalSeconds;
			ElapsedTime = 0;
			executor.AddBuff(this);
		}

		public void AddTime(float deltaTime)
		{
			ElapsedTime += deltaTime;
		}

		public bool IsReady()
		{
			if (!IsActive())
			{
				return false;
			}

			return ElapsedTime >= IntervalSeconds;
		}

		public void ResetTime()
		{
			// Subtracting instead of zeroing carries overshoot: with a 2s interval and 2.5s
			// elapsed, 0.5s carries over; negatives clamp to zero.
			ElapsedTime -= IntervalSeconds;
			if (ElapsedTime < 0)
			{
				ElapsedTime = 0;
			}
		}

		public abstract void OnExecute();
	}
}
