/*
 * Relic that rewrites converted item IDs. Any ID in ItemIDs.FAM becomes "Summon-Smelter", and
 * every other ID is returned unchanged.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Fams.EditIfFamAdd;
using Items;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Buff.Relics
{
    public class RelicAllSmelter : RelicOnDepositConvertItemIDBase, ISlimePlanSmelterConversion
    {
        public RelicAllSmelter(OnDepositConvertItemExecutor executor, string tagID, BuffTagsRecorder recorder)
            : base(executor, tagID, recorder)
        {
        }

        public override string GetNewID(string itemID)
        {
            if (!ItemIDs.FAM.Contains(itemID)) { return itemID; }

            return "Summon-Smelter";
        }
    }
}
