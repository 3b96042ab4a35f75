/*
 * Runs before initial resources are granted. For every Resource-type item in the item database, it
 * sets each of tag slots 1 to 3 to a count of zero, except slots whose kind is "None" or "Cash".
 * Raw resources therefore keep only their Cash value.
 */
using GameRule.Interface;
using Items;
using UnityEngine;

namespace GameRule.SpecialMission.MissionInstance
{
    public sealed class MissionRuleBlackMonday : IMissionRule, IOnBeforeInitialResources
    {
        public MissionType Type => MissionType.BlackMonday;

        public void ExecuteBeforeInitialResources()
        {
            foreach (var item in ItemDB.GetAll())
            {
                if (item == null) continue;
                if (item.type != Item.Type.Resource) continue;
                // Tag slots are 1-based, and indices 1, 2 and 3 are each checked.
                for (var i = 1; i <= 3; i++)
                {
                    var tagKind = item.GetTagKind(i);
                    if (tagKind == "None" || tagKind == "Cash") continue;
                    item.MultiplyTagCount(i, 0f);
                }
            }
        }
    }
}
