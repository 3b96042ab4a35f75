/*
 * Base for buffs that decay one tag count per tick while active: LoseCount consumes
 * OnTickLoseCount, the buff's own tag with count 1, and deactivates the buff once the available
 * count reaches zero or below.
 */
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.ValueCountSettings;

namespace Buff.BuffBases
{
	public abstract class BuffLoseCountBase : BuffOverZeroActivateBase, ILoseCount
	{
		public TagCount OnTickLoseCount { get; }

		protected BuffLoseCountBase(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
		{
			OnTickLoseCount = new TagCount(tagID, 1);
		}

		public virtual void LoseCount()
		{
			if (!IsActive())
			{
				return;
			}

			GetTagRecorder().TryConsume(OnTickLoseCount);

			if (GetTagRecorder().GetCount(GetTagID()) <= 0)
			{
				Inactivate();
			}
		}
	}
}
