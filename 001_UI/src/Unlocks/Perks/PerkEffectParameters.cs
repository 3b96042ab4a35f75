using Map;

namespace Unlocks.Perks
{
    /// <summary>
    /// Stores fixed numeric constants used by perk effects.
    /// </summary>
    public static class PerkEffectParameters
    {
        /// <summary>
        /// Represents the initial effect count for worker items.
        /// </summary>
        public const int AddInitialWorkerCount = 2; // 初期付与の作員数
        /// <summary>
        /// Represents the initial effect count for transporter items.
        /// </summary>
        public const int AddInitialTransporterCount = 3; // 初期付与の運搬員数
        /// <summary>
        /// Represents the initial effect count for splitter items.
        /// </summary>
        public const int AddInitialSplitterCount = 10; // 初期付与の分流員数
        /// <summary>
        /// Represents the initial effect count for conveyor supply assets.
        /// </summary>
        public const int AddInitialConveyorSupplyCount = 3; // 初期付与の搬送機資材数
        /// <summary>
        /// Represents the initial effect count for land supplies.
        /// </summary>
        public const int AddInitialLandSuppliesCount = 1; // 初期付与の土地権利書数
        /// <summary>
        /// Represents the initial effect count for worker interval items.
        /// </summary>
        public const int AddInitialIntervalWorkerCount = 1; // 初期付与の自律起動用伝承灯数
        /// <summary>
        /// Represents the initial effect count for chemical interval items.
        /// </summary>
        public const int AddInitialIntervalChemicalCount = 1; // 初期付与の自律起動用本草数
        /// <summary>
        /// Represents the initial effect count for magic interval items.
        /// </summary>
        public const int AddInitialIntervalMagicCount = 1; // 初期付与の自律起動用法書数
        /// <summary>
        /// Represents the initial effect count for fuel interval items.
        /// </summary>
        public const int AddInitialIntervalFuelCount = 1; // 初期付与の自律起動用風車鏡数
        /// <summary>
        /// Represents the initial effect count for skill cost reduction items.
        /// </summary>
        public const int AddInitialReduceSkillCostCount = 2; // 初期付与のコスト軽減符数
        /// <summary>
        /// Represents the initial effect count for all base resources.
        /// </summary>
        public const int AddInitialResourcesAllCount = 20; // 初期付与の基礎資源数
        /// <summary>
        /// Stores the biome ids initially dispatched by patron 0.
        /// </summary>
        public static readonly Biome.BiomeType[] PROCEED_REPAYMENT0_INITIAL_BIOMES =
        {
            Biome.BiomeType.Cliff,
            Biome.BiomeType.Taiga,
        };

        /// <summary>
        /// Stores the biome ids initially dispatched by patron 2.
        /// </summary>
        public static readonly Biome.BiomeType[] PROCEED_REPAYMENT2_INITIAL_BIOMES =
        {
            Biome.BiomeType.Resort,
            Biome.BiomeType.Grassland,
        };

        /// <summary>
        /// Stores additional initial dispatch units provided by patron 0.
        /// </summary>
        public const int ProceedRepayment0AdditionalInitialPointCount = 2; // 災厄0の追加派遣書数
        /// <summary>
        /// Stores additional initial biome points provided by patron 2.
        /// </summary>
        public const int ProceedRepayment2AdditionalInitialPointCount = 0; // 災厄2の追加派遣書数
        /// <summary>
        /// Stores additional initial biome points provided by patron 7.
        /// </summary>
        public const int ProceedRepayment7AdditionalInitialPointCount = 4; // 災厄7の追加派遣書数

        /// <summary>
        /// Lottery rate for pact ignored bonus (default).
        /// </summary>
        public const float UnlockPactIgnoredBonusDefaultLotteryRate = 0.20f; // 契約未行使ボーナスの通常抽選率
        /// <summary>
        /// Lottery rate for pact ignored bonus (free land).
        /// </summary>
        public const float UnlockPactIgnoredBonusFreeLandLotteryRate = 0.08f; // 契約未行使ボーナスの無料土地権利書抽選率
        /// <summary>
        /// Stores the unlock mode mission list for the special mission perk.
        /// </summary>
        public static readonly GameRule.SpecialMission.MissionType[] UNLOCK_SPECIAL_MISSION_MODE_MISSION_TYPES =
        {
            GameRule.SpecialMission.MissionType.SoManyOrders,
            GameRule.SpecialMission.MissionType.SoManyCalls,
            GameRule.SpecialMission.MissionType.SlowTransport,
            GameRule.SpecialMission.MissionType.SoManyFams,
            GameRule.SpecialMission.MissionType.LineMaster,
        };

        /// <summary>
        /// Represents the rock critical rate bonus value.
        /// </summary>
        public const float UnlockRockCriticalRateBonus = 0.2f; // 採掘クリティカル率の基礎値
        /// <summary>
        /// Represents the transporter modifier speed work speed increase rate.
        /// </summary>
        public const float UnlockTransporterModifierSpeedWorkSpeedIncreaseRate = 1.0f; // 加速性改変法の搬送員速度上昇率
        /// <summary>
        /// Represents the smelter modifier initial recipe chemical consume multiplier.
        /// </summary>
        public const int UnlockSmelterModifierInitialRecipeChemicalConsumeMultiplier = 2; // 製錬最大効率化演算モデルの薬液消費倍率
        /// <summary>
        /// Represents the smelter modifier initial recipe result multiplier.
        /// </summary>
        public const int UnlockSmelterModifierInitialRecipeResultMultiplier = 2; // 製錬最大効率化演算モデルの生成結果倍率
        /// <summary>
        /// Represents the crafter modifier initial recipe wood consume multiplier.
        /// </summary>
        public const int UnlockCrafterModifierInitialRecipeWoodConsumeMultiplier = 2; // 加工品設計図負荷変換モデルの木材消費倍率
        /// <summary>
        /// Represents the crafter modifier initial recipe result multiplier.
        /// </summary>
        public const int UnlockCrafterModifierInitialRecipeResultMultiplier = 3; // 加工品設計図負荷変換モデルの生成結果倍率
    }
}
