/*
 * The rule has two hooks that run at different points. ExecuteBeforeInitialResources edits item
 * data in the database before resources are granted. ExecuteOnStart edits the pact pools and is
 * skipped when no pact manager was given.
 */
using System.Collections.Generic;
using GameRule.Interface;
using Items;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// コール大量発注ミッションの通常ルール。
    /// 全アイテムの Cash タグ量をゼロにし、タグ追加契約を全プールから除外する。
    /// </summary>
    public sealed class MissionRuleSoManyCalls : IMissionRule, IOnBeforeInitialResources, IOnStartGame
    {
        private static readonly IReadOnlyList<string> EXCLUDED_PACT_IDS = new[] { "AddTag1" };

        private readonly Pact.PactManager _pactManager;

        public MissionType Type => MissionType.SoManyCalls;

        public MissionRuleSoManyCalls(Pact.PactManager pactManager)
        {
            _pactManager = pactManager;
        }

        public void ExecuteBeforeInitialResources()
        {
            foreach (var item in ItemDB.GetAll())
            {
                // Items of type None are skipped, and every other type is processed, not only
                // resources.
                if (item == null || item.type == Item.Type.None) continue;

                // Each of the three slots is checked separately, so an item with Cash in two slots
                // has both zeroed.
                for (var i = 1; i <= 3; i++)
                {
                    if (item.GetTagKind(i) != "Cash") continue;
                    item.MultiplyTagCount(i, 0f);
                }
            }
        }

        public void ExecuteOnStart()
        {
            _pactManager?.ExcludePactsFromAllPools(EXCLUDED_PACT_IDS);
        }
    }
}
