/*
 * A deposit-conversion relic with the fixed tag "CancelGetFam". It sets the deposited count to
 * zero for any item whose catalyst ID maps to a fam type in ALL_CHARACTER_FAM, and leaves the
 * count of every other item unchanged.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Fams;
using Items.Delivery;
using System.Diagnostics.Contracts;


namespace Buff.Debuffs
{
    public class DebuffRelicCancelGetFam : RelicOnDepositConvertItemCountBase
    {
        public DebuffRelicCancelGetFam(OnDepositConvertItemExecutor executor, BuffTagsRecorder recorder) : base(executor, "CancelGetFam", recorder)
        {
        }

        public override int GetNewCount(string itemID, int currentCount)
        {
            //家畜の交換を受領しない
            if(!FamTypes.ALL_CHARACTER_FAM.Contains(FamTypes.GetFamTypeFromCatalystID(itemID)))
            {
                return currentCount;
            }

            return 0;
        }
    }
}
