/*
 * Registered with the harvest executor, it grants common resources for mined items while the buff
 * is active. Each HarvestCount items yield ResourceCount, and leftover items are carried in a
 * remainder.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Pact;
using Player;

namespace Buff.Buffs
{
    public sealed class BuffWorkerIncome : BuffLoseCountBase, IOnMinedItem
    {
        public const int HarvestCount = 1;
        public const int ResourceCount = 2;

        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        private int _harvestedRemainder;

        public BuffWorkerIncome(OnHarvestExecutor executor, ResourceTagsRecorder resourceTagsRecorder,
            BuffTagsRecorder recorder) : base("WorkerIncome", recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            executor.Register(this);
        }

        public override void Activate()
        {
            // The remainder is zeroed only when switching from inactive, so calling Activate on a
            // buff that is already active keeps it.
            if (!IsActive())
                _harvestedRemainder = 0;
            base.Activate();
        }

        public override void Inactivate()
        {
            _harvestedRemainder = 0;
            base.Inactivate();
        }

        public void OnMinedItem(int itemCount)
        {
            if (!IsActive() || itemCount <= 0)
                return;

            // The sum is taken as long to avoid overflow. With HarvestCount at 1, every item
            // triggers and the remainder stays 0, so mining 5 items gives 10, which is clamped to
            // RECORD_MAX and passed to GrantCommon.
            var totalHarvested = (long)_harvestedRemainder + itemCount;
            var triggerCount = totalHarvested / HarvestCount;
            _harvestedRemainder = (int)(totalHarvested % HarvestCount);

            var rewardCount = ZALRALIAParamLimits.ClampInt(triggerCount * ResourceCount, 0, ZALRALIAParamLimits.RECORD_MAX);
            ResourceGrant.GrantCommon(_resourceTagsRecorder, rewardCount, "WorkerIncome");
        }
    }
}
