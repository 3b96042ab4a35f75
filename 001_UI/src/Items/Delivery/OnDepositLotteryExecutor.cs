/*
 * Runs lottery buffs once for each deposit. Every active buff whose IsHitLottery passes runs
 * ExecuteHit, so several buffs can hit on the same deposit. Nothing runs before Start or after
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Items.Delivery
{
    public class OnDepositLotteryExecutor : MonoBehaviour
    {
        private readonly List<Buff.Interface.IOnDepositLottery> _buffs = new List<Buff.Interface.IOnDepositLottery>();

        private bool _isRunning;

        private void Start()
        {
            _isRunning = true;
        }

        private void OnDestroy()
        {
            _isRunning = false;
            _buffs?.Clear();
        }

        public void AddBuff(Buff.Interface.IOnDepositLottery buff)
        {
            _buffs.Add(buff);
        }

        public void TryExecuteProgress(string deliveredItemID, int deliveredCount)
        {
            if (!_isRunning) return;
            foreach (var buff in _buffs)
            {
                // The && order means IsHitLottery is only called for active buffs.
                if (buff.IsActive() && buff.IsHitLottery(deliveredItemID, deliveredCount))
                {
                    buff.ExecuteHit();
                }
            }
        }
    }
}
