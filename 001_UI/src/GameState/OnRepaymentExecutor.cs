/*
 * Runs every registered repayment-success effect in registration order and exposes the requirement
 * just met through CurrentRequirement only while they run. Effects are added with RegisterBuff and
 * dropped when GameStateManager.Instance signals OnDestroyed.
 */
using System.Collections.Generic;
using Items.Delivery;
using Items.ValueCountSettings;
using R3;

namespace GameState
{
    /// <summary>
    /// 返済に成功した時に行う処理の管理クラス
    /// </summary>
    public class OnRepaymentExecutor
    {
        private readonly List<Buff.Interface.IOnRepayment> _buffs = new();
        public ValueCount CurrentRequirement { get; private set; }

        public OnRepaymentExecutor()
        {
            // The constructor reads GameStateManager.Instance, so that instance must exist before
            // this executor is created.
            GameStateManager.Instance.OnDestroyed.Subscribe(
                _ =>
                {
                    _buffs.Clear();
                });
        }

        public void RegisterBuff(Buff.Interface.IOnRepayment buff)
        {
            _buffs.Add(buff);
        }

        public void Execute()
        {
            // With no requirement given, CurrentRequirement stays null while the effects run.
            Execute(null);
        }

        public void Execute(ValueCount requirement)
        {
            try
            {
                CurrentRequirement = requirement;
                foreach (var buff in _buffs)
                {
                    if (buff is Buff.Interface.IBuff penaltyBuff)
                    {
                        // Effects that are also IBuff run inside a DebuffPenaltyExpense
                        // stats-reason scope tagged with their tag ID; the scope ends when this
                        // block exits, so it never covers the next effect.
                        using var _ = ResourceTagsRecorder.BeginStatsReason(
                            StatsCashReason.DebuffPenaltyExpense,
                            penaltyBuff.GetTagID());
                        buff.Execute();
                        continue;
                    }

                    buff.Execute();
                }
            }
            finally
            {
                // Reset in finally so a throwing effect cannot leave the last requirement visible
                // afterwards.
                CurrentRequirement = null;
            }
        }
    }
}
