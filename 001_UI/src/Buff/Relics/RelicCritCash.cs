/*
 * Pays Cash on critical harvests. Registered with the harvest executor, OnCrit records Cash equal
 * to the relic count times the number of harvests.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items;
using Items.Delivery;
using Items.ValueCountSettings;
using Pact;

namespace Buff.Relics
{
    public class RelicCritCash : BuffOverZeroActivateBase, IRelic, IOnCritHarvest
    {
        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public const int Reward = 1;
        private readonly TagCount _reward = new TagCount("Cash", 0);

        public RelicCritCash(OnHarvestExecutor executor, ResourceTagsRecorder resourceTagsRecorder, string tagID, BuffTagsRecorder r)
            : base(tagID, r)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            executor.Register(this);
        }

        public void OnCrit(int harvestedTimes)
        {
            if (!IsActive()) { return; }

            // The single _reward object is overwritten on every call. For example, 2 relics and a
            // crit on 3 harvests set its count to 6 before it is recorded.
            _reward.SetCount(GetCurrentBuffCount() * harvestedTimes);
            _resourceTagsRecorder.AddRecord(_reward, Reward);
        }
    }
}
