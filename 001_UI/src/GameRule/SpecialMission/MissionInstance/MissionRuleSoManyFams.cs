/*
 * Orders are disabled as soon as the rule is constructed, and the two Fam-selling pacts are
 * removed by ID at game start. Either step is skipped when its manager is null.
 */
using GameRule.Interface;
using Items.Orders;
using Pact;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 妖精大量売買ミッションの通常ルール。
    /// OrderManager の内部配列を直接クリアせず、公開のライフサイクルAPIへ委譲する。
    /// </summary>
    public sealed class MissionRuleSoManyFams : IMissionRule, IOnStartGame
    {
        /// <summary>
        /// IDs removed from every pool in ExecuteOnStart.
        /// </summary>
        private const string SellFamsPactID = "SellFams";
        private const string FixSellFamsPactID = "FixSellFams";

        private readonly PactManager _pactManager;

        public MissionType Type => MissionType.SoManyFams;

        public MissionRuleSoManyFams(OrderManager orderManager, PactManager pactManager)
        {
            _pactManager = pactManager;

            // 注文機能を無効化する。
            orderManager?.DisableOrders();
        }

        public void ExecuteOnStart()
        {
            // 妖精売却契約を全プールから外す。
            _pactManager?.RemovePactByIDFromAllPools(SellFamsPactID);
            // Each ID needs its own call, and each call covers all pools.
            _pactManager?.RemovePactByIDFromAllPools(FixSellFamsPactID);
        }
    }
}
