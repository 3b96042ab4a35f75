/*
 * Defines a pact that grants 30 random fams and records 100 of the "RepaymentLoseCash" buff tag as
 * its cost. Fams whose summon catalyst belongs to one of the current patrons are left out of the
 * draw. The patron list is held by reference, so its contents at execution time are what count.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Items.Inventory;
using Buff.BuffManagerHelpers;
using Items;
using Items.ValueCountSettings;
using Utility.Localization;
namespace Pact.Pacts.GetItemPacts
{
    public class BuyFamsPact : PactBase
    {
        /// <summary>
        /// This value sets both the number of draws and the &lt;fam_count&gt; text.
        /// </summary>
        public const int FamCount = 30;
        /// <summary>
        /// This value sets both the penalty tag count and the &lt;penalty_count&gt; text.
        /// </summary>
        public const int PenaltyCount = 100;
        
        readonly BuffTagsRecorder _buffTagsRecorder;

        readonly List<BaseSystem.Patron> _currentPatrons;

        /// <summary>
        /// Created once per pact, so each execution records the same tag and count.
        /// </summary>
        readonly TagCount PENALTY_TAG = new("RepaymentLoseCash", PenaltyCount);
        
        public BuyFamsPact(List<BaseSystem.Patron> currentPatrons, BuffTagsRecorder buffTagsRecorder, PactProperty property) : base(property)
        {
            _buffTagsRecorder = buffTagsRecorder;
            _currentPatrons = currentPatrons;
        }
        
        protected override string GenerateDescription() =>
            LocalizedTextGetter.GetPactData("BuyFamsD").Replace("<fam_count>", FamCount.ToString()).Replace(
                "<penalty_count>", PenaltyCount.ToString());
        
        public override UniTask ExecuteEffect()
        {
            InventoryDepositor depositor = InventoryManager.playerInventory.GetDepositor();

            // The copy keeps the removals below from touching the shared ItemIDs.FAM list.
            var itemListTemp = new List<string>(ItemIDs.FAM);
            
            // 現在の Patron の Catalyst を除いた Fam をランダムに付与
            foreach (var patron in _currentPatrons)
            {
                // Remove drops only the first matching entry. The Contains check skips catalysts
                // that are not in the list.
                if (itemListTemp.Contains(BaseSystem.Patrons.SUMMON_CATALYST[patron]))
                {
                    itemListTemp.Remove(BaseSystem.Patrons.SUMMON_CATALYST[patron]);
                }
            }
            
            for (int i = 0; i < FamCount; i++)
            {
                // Unity's integer Random.Range excludes its upper bound, so the index stays valid.
                // Draws are with replacement, so the same fam can come up several times.
                int index = Random.Range(0, itemListTemp.Count);
                string randomItemID = itemListTemp[index];
                depositor.Deposit(randomItemID, 1);
            }

            // The penalty is recorded after all 30 deposits.
            _buffTagsRecorder.AddRecord(PENALTY_TAG);
            return UniTask.CompletedTask;
        }
    }
}
