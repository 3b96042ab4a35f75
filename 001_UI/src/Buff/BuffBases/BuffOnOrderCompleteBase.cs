/*
 * Base for buffs that react to a completed order; construction registers the buff with the given
 * OnOrderCompleteExecutor, and subclasses implement Execute, which receives the resource recorder
 * and the order.
 */
using Buff.Interface;
using Items.Delivery;
using Items.Orders;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public abstract class BuffOnOrderCompleteBase : BuffOverZeroActivateBase, IOnOrderComplete
	{
		protected BuffOnOrderCompleteBase(OnOrderCompleteExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
		{
			executor.RegisterBuff(this);
		}

		public abstract void Execute(ResourceTagsRecorder recorder, IOrder completedOrder);
	}
}
