/*
 * This rule acts only in its constructor. It swaps the win condition's repayment requirement
 * provider for one built from the "Chemical" tag and a factor of 10.
 */
using GameRule.Interface;
using GameState;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 返済要件を、Chemical タグの納品量を 10 倍換算で数える方式へ置き換える。
    /// </summary>
    public sealed class MissionRuleCulturePlant : IMissionRule
    {
        public MissionType Type => MissionType.CulturePlant;

        public MissionRuleCulturePlant(GameStateManager gameStateManager)
        {
            gameStateManager.GetWinCondition().SetRepaymentRequirementProvider(
                new MultipliedTagRepaymentRequirementProvider("Chemical", 10));
        }
    }
}
