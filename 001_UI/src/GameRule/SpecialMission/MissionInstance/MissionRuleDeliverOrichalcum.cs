/*
 * This rule acts only in its constructor. It replaces the repayment provider with a final-item
 * provider for one "Orichalcum", then registers every quest depositor as a repayment item
 * depositor.
 */
using GameRule.Interface;
using GameState;
using Items.Quests;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 返済要件を、資金ではなく指定最終アイテムの納品へ置き換える。
    /// </summary>
    public sealed class MissionRuleDeliverOrichalcum : IMissionRule
    {
        public MissionType Type => MissionType.DeliverOrichalcum;

        public MissionRuleDeliverOrichalcum(GameStateManager gameStateManager, QuestManager questManager)
        {
            gameStateManager.GetWinCondition().SetRepaymentRequirementProvider(
                new FinalItemRepaymentRequirementProvider("Orichalcum", 1));
            // When questManager is null, null is passed on as the depositor collection.
            gameStateManager.AddRepaymentItemDepositors(questManager?.AllQuestDepositors);
        }
    }
}
