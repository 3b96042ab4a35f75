/*
 * Bridges recorder notifications to buffs and the buff view: each count change switches an
 * active-over-zero buff on when the new count is positive and off otherwise, even if its state is
 * unchanged, and positive grants reach buffs that implement IOnGrant.
 */
using Buff.Interface;

namespace Buff.BuffManagerHelpers
{
	public class OnBuffCountChangeHandler
	{
		private readonly BuffDict _buffDict;
		private readonly UI.ViewWithCells.BuffView _buffView;

		public OnBuffCountChangeHandler(BuffDict buffDict, UI.ViewWithCells.BuffView buffView)
		{
			_buffDict = buffDict;
			_buffView = buffView;
		}

		public void OnCountChange(string tagID, int newValue, int oldValue)
		{
			IBuff buff = _buffDict.TryGetBuffInstance(tagID);
			if (buff is IActivateOverZero activateOverZero)
			{
				if (newValue <= 0)
				{
					activateOverZero.Inactivate();
					// With no view, only the buff's own state changes.
					if (_buffView)
					{
						_buffView.InactivateBuff(buff);
					}
				}
				else
				{
					activateOverZero.Activate();
					if (_buffView)
					{
						_buffView.ActivateBuff(buff);
					}
				}
			}
		}

		public void OnGrant(string tagID, int grantCount)
		{
			if (grantCount <= 0)
			{
				return;
			}

			if (_buffDict.TryGetBuffInstance(tagID) is IOnGrant onGrant)
			{
				onGrant.OnGrant(grantCount);
			}
		}
	}
}
