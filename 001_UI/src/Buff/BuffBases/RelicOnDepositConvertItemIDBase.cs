/*
 * Base for relics that map a deposited item's ID to a new ID, registering itself with the given
 * OnDepositConvertItemExecutor on construction.
 */
using Buff.Interface;
using Items.Delivery;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public abstract class RelicOnDepositConvertItemIDBase : BuffOverZeroActivateBase, IRelic, IOnDepositConvertItemID
	{
		protected RelicOnDepositConvertItemIDBase(OnDepositConvertItemExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
		{
			executor.AddBuff(this);
		}

		public abstract string GetNewID(string itemID);
	}
}
