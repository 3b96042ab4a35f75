/*
 * Sells every summon-catalyst item in the player's storage one unit at a time, skipping factory
 * Fams, and records one FamIncome tag per unit withdrawn. The effect yields after each processed
 * entry, spreading large inventories over several frames. The description preview counts the same
 * eligible items without consuming them.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items;
using Items.ValueCountSettings;
using Buff.BuffManagerHelpers;
using Items.Tag;
using Items.Inventory;
using Utility.Localization;

namespace Pact.Pacts.AllFamPact
{
    /// <summary>
    /// 所持している召喚触媒を1体ずつ消費し、1体ごとにFamIncome Tagを記録するPact。
    /// </summary>
    public class SellFamsPact : PactBase
    {
        private readonly BuffTagsRecorder _buffTagsRecorder;
        private CancellationTokenSource _ctx;

        /// <summary>
        /// Sets the Belphegor patron and Uncommon rarity, and derives both name fields as
        /// "SellFams".
        /// </summary>
        public SellFamsPact(BuffTagsRecorder buffTagsRecorder) : this(buffTagsRecorder, new PactProperty(
            nameof(SellFamsPact).Replace("Pact", "")
                , true
                , BaseSystem.Patron.Belphegor
                , nameof(SellFamsPact).Replace("Pact", "")
                , BaseSystem.Rarity.Uncommon))
        {
        }

        public SellFamsPact(BuffTagsRecorder buffTagsRecorder, PactProperty property) : base(property)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        private readonly TagCount _rewardTagCount = new TagCount("FamIncome", 1);

        protected override string GenerateDescription()
        {
            string desc = LocalizedTextGetter.GetPactData("SellFamsD");
            return desc.Replace("<get_count>", GetRuntimeDescriptionValue("<get_count>", () => GetCount().ToString()));
        }

        public override async UniTask ExecuteEffect()
        {
            InventoryManager inventory = InventoryManager.playerInventory;
            // The stored entries are copied first because the withdrawals below change the
            // inventory during the loop.
            List<KeyValuePair<int, ItemCount>> storagedItems = new List<KeyValuePair<int, ItemCount>>(inventory.GetDB().StoragedItems);
            foreach (var (_, item) in storagedItems)
            {
                string itemId = item.ItemID;
                if (ItemIDs.FACTORY_FAM.Contains(itemId)) continue;
                if (ItemParamGetter.GetType(itemId) != Item.Type.SummonCatalyst) continue;

                // Withdrawing one unit at a time ties each reward to a confirmed withdrawal. A
                // failed withdraw ends the loop for that item. For a stack of 7, seven tags of 1
                // are recorded.
                while (inventory.GetWithdrawer().CheckStock(itemId, 1))
                {
                    if (!inventory.GetWithdrawer().Withdraw(itemId, 1)) break;
                    Stats.StatsItemFlowRecorder.RecordConsumed(itemId, 1);
                    _buffTagsRecorder.AddRecord(_rewardTagCount);
                }
                // Only entries that reach this point yield; skipped entries continue to the next
                // one without yielding.
                await UniTask.Yield();
            }
        }

        private int GetCount()
        {
            int count = 0;
            List<KeyValuePair<int, ItemCount>> storagedItems = new List<KeyValuePair<int, ItemCount>>(InventoryManager.playerInventory.GetDB().StoragedItems);
            foreach (var (_, itemCount) in storagedItems)
            {
                if (ItemIDs.FACTORY_FAM.Contains(itemCount.ItemID)) continue;
                if (ItemParamGetter.GetType(itemCount.ItemID) != Item.Type.SummonCatalyst) continue;
                // Sums whole stack counts, so the preview equals the number of tags the effect
                // adds if every withdrawal succeeds.
                count += itemCount.Count;
            }
            return count;
        }
    }
}
