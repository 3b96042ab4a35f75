/*
 * Turns every summon catalyst in the player inventory, except IDs in ItemIDs.FACTORY_FAM, into the
 * item produced by the "Summon-Smelter" conversion. ExecuteEffect withdraws each matching stack,
 * converts its count and deposits the result without a second conversion. It passes the deposited
 * amount, worked out by CalculateDepositedSmelterCount, to the Steam stats recorder and yields one
 * step after each matching stack. After the loop it records one "RelicAllSmelter" buff tag,
 * whether or not anything was converted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Item = Items.Item;
using TagParamGetter = Items.Tag.TagParamGetter;
using LocalizedTextGetter = Utility.Localization.LocalizedTextGetter;

namespace Pact.Pacts.AllFamPact
{
    public class AllSlimePact : PactBase
    {
        private readonly BuffTagsRecorder _buffTagsRecorder;
        private CancellationTokenSource _ctx;

        /// <summary>
        /// Default setup: a non-reusable Legendary pact under the Leviathan patron.
        /// </summary>
        public AllSlimePact(BuffTagsRecorder buffTagsRecorder)
            : this(buffTagsRecorder, new PactProperty("AllSlime", false,
                BaseSystem.Patron.Leviathan, "AllSlime", BaseSystem.Rarity.Legendary))
        {
        }

        public AllSlimePact(BuffTagsRecorder buffTagsRecorder, PactProperty property)
            : base(property)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData("AllSlimeD").Replace(
                "<CharacterTable/Smelter>", LocalizedTextGetter.GetCharacterData(Fams.EditIfFamAdd.FamType.Smelter));
        }

        public override async UniTask ExecuteEffect()
        {
            var inventory = Items.Inventory.InventoryManager.playerInventory;
            var depositor = inventory.GetDepositor();
            // The stored entries are copied into a new list, so the withdrawals and deposits below
            // do not change the sequence being enumerated.
            List<KeyValuePair<int, ItemCount>> items = new(inventory.GetDB().StoragedItems);
            foreach (var (_, itemCount) in items)
            {
                if (!ItemIDs.FACTORY_FAM.Contains(itemCount.ItemID)
                    && Items.ItemParamGetter.GetType(itemCount.ItemID) == Item.Type.SummonCatalyst)
                {
                    // The stack size is kept before the withdrawal and is the amount converted; a
                    // failed withdrawal converts nothing but still yields.
                    var count = itemCount.Count;
                    if (inventory.GetWithdrawer().Withdraw(itemCount))
                    {
                        // The target ID comes from the conversion executor and may differ from
                        // "Summon-Smelter", in which case nothing is reported.
                        var id = depositor.ConvertItemExecutor.ExecuteConvertID("Summon-Smelter");
                        var smelterCount = depositor.ConvertItemExecutor.ExecuteConvertCount(id, count);
                        var (_, remainingCount) = depositor.DepositWithoutConvert(new ItemCount(id, smelterCount));
                        Telemetry.SteamStatsRecorder.RecordSlimePlanSmelters(
                            CalculateDepositedSmelterCount(id, smelterCount, remainingCount));
                    }

                    await UniTask.Yield();
                }
            }

            _buffTagsRecorder.AddRecord(new TagCount("RelicAllSmelter", 1));
        }

        /// <summary>
        /// Counts only deposits of "Summon-Smelter". For example, 10 converted with 3 left over
        /// gives 7, and with 0 left over gives 10. Ten or more left over gives 0, as does a
        /// non-positive converted count or any other ID.
        /// </summary>
        internal static int CalculateDepositedSmelterCount(string depositedItemID, int convertedCount, int remainingCount)
        {
            if (depositedItemID != "Summon-Smelter" || convertedCount <= 0 || remainingCount >= convertedCount)
            {
                return 0;
            }

            return convertedCount - (remainingCount > 0 ? remainingCount : 0);
        }
    }
}
