/*
 * Base for relics that rewrite an item's count on deposit; the constructor registers with the
 * OnDepositConvertItemExecutor, and subclasses map an item ID and current count to a new count.
 */
using Buff.Interface;
using Items.Delivery;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public abstract class RelicOnDepositConvertItemCountBase : BuffOverZeroActivateBase, IRelic, IOnDepositConvertItemCount
	{
		protected RelicOnDepositConvertItemCountBase(
			OnDepositConvertItemExecutor executor,
			string tagID,
			BuffTagsRecorder recorder
		) : base(tagID, recorder)
		{
			executor.AddBuff(this);
		}

		public abstract int GetNewCount(string itemID, int currentCount);
	}
}
