/*
 * This rule acts only in its constructor. It changes the roll rates of the "Main" pact pool and
 * does nothing when the pact manager or that pool is missing.
 */
using GameRule.Interface;
using Pact;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 大量受注ミッションの通常ルール。
    /// Main 契約プールの抽選をコモンのみに制限する。
    /// </summary>
    public sealed class MissionRuleSoManyOrders : IMissionRule
    {
        public MissionType Type => MissionType.SoManyOrders;

        public MissionRuleSoManyOrders(PactManager pactManager)
        {
            pactManager?.GetPactPool("Main")?.SetRollRateCommonOnly();
        }
    }
}
