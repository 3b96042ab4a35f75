/*
 * Holds the on/off flag shared by count-driven buffs; it starts false and, being private, changes
 * only through the virtual Activate and Inactivate.
 */
using Buff.Interface;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public class BuffOverZeroActivateBase : BuffBase, IActivateOverZero
	{
		private bool _isActive;

		protected BuffOverZeroActivateBase(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
		{
		}

		public virtual void Activate()
		{
			_isActive = true;
		}

		public virtual void Inactivate()
		{
			_isActive = false;
		}

		public virtual bool IsActive()
		{
			return _isActive;
		}
	}
}
