/*
 * Gathers the string identifiers and contracts of the perk system. PerkIDs names each perk, while
 * PerkFeatureKeys gives each feature a perk ID string; most keys repeat the perk's own name, but
 * two point at differently named repayment IDs. PerkSpriteAddresses builds most sprite keys from
 * the prefix in PerkConstants, and the rest are plain names. Unlock conditions report whether a
 * perk is unlocked and supply locked text and an optional currency requirement, while effects are
 * applied with a PerkEffectContext. The enums record whether a perk is enabled and the state of a
 * candidate biome effect.
 */
using R3;
using UI.Perks;
using UnityEngine;
using Utility.ZALRALIAApp;

namespace Unlocks.Perks
{
    /// <summary>
    /// Perk IDs are grouped under the repayment stage comments 0 to 7, and each value is spelled
    /// the same as its constant name. The eight ProceedRepayment IDs, 0 through 7, are the ones
    /// counted by PerkConstants.ProceedRepaymentCount.
    /// </summary>
    public static class PerkIDs
    {
        // repayment 0
        public const string ProceedRepayment0 = "ProceedRepayment0";

        // 神出鬼没の取引相手
        public const string UnlockPatron4 = "UnlockPatron4";
        /// <summary>
        /// UnlockPatron7 shares the group comment above with UnlockPatron4, so both sit in the
        /// stage 0 group.
        /// </summary>
        public const string UnlockPatron7 = "UnlockPatron7";

        // repayment 1
        public const string ProceedRepayment1 = "ProceedRepayment1";

        // repayment 2
        public const string ProceedRepayment2 = "ProceedRepayment2";

        // 神出鬼没の取引相手
        public const string UnlockPatron3 = "UnlockPatron3";
        /// <summary>
        /// UnlockPatron5 likewise joins UnlockPatron3 under the same group comment in the stage 2
        /// group.
        /// </summary>
        public const string UnlockPatron5 = "UnlockPatron5";

        // repayment 3
        public const string ProceedRepayment3 = "ProceedRepayment3";
        /// <summary> 机上猛火1 </summary>
        public const string PerkInferno1 = "PerkInferno1";
        /// <summary>机上猛火・特別ミッションルシフェル </summary>
        public const string PerkSpecialMissionInferno = "PerkSpecialMissionInferno";
        /// <summary> 特別ミッション10 </summary>
        public const string PerkSpecialMission10 = "PerkSpecialMission10";

        // repayment 4
        public const string ProceedRepayment4 = "ProceedRepayment4";

        // repayment 5
        public const string ProceedRepayment5 = "ProceedRepayment5";

        // repayment 6
        public const string ProceedRepayment6 = "ProceedRepayment6";

        // repayment 7
        public const string ProceedRepayment7 = "ProceedRepayment7";

        // 自己完結型悪魔出張サービス
        public const string UnlockLease = "UnlockLease";

        // 漏れてませんか
        public const string AddInitialConveyorSupply = "AddInitialConveyorSupply";

        // ゲヘナの鍛冶場
        public const string MaxOutGehenna = "MaxOutGehenna";

        // ゲヘナの住宅街
        public const string AddInitialWorker = "AddInitialWorker";

        // 夜が明けたゲヘナ
        public const string AddInitialIntervalWorker = "AddInitialIntervalWorker";

        // お得な契約
        public const string UnlockPactBonusWorker = "UnlockPactBonusWorker";

        // ピアックキラー
        public const string UnlockIsCritRateRock = "UnlockIsCritRateRock";

        // 物々交換
        public const string UnlockTradePact = "UnlockTradePact";

        // 開拓とは？戦争とは？
        public const string MaxOut2 = "MaxOut2";

        // インフラを整えろ
        public const string AddInitialTransporter = "AddInitialTransporter";

        // 人の住んだあとの未開拓地
        public const string AddInitialLandSupplies = "AddInitialLandSupplies";

        // 賃貸契約
        public const string UnlockPactBonusFreeLand = "UnlockPactBonusFreeLand";

        // リニアモーターバイク
        public const string UnlockTransporterModifierSpeed = "UnlockTransporterModifierSpeed";

        // 地獄直通電話
        public const string UnlockTelephone = "UnlockTelephone";

        // 開拓が始まった
        public const string MaxOut4 = "MaxOut4";

        // 暗号化されたファイル
        public const string AddInitialResourcesAll = "AddInitialResourcesAll";

        // ゲヘナのロケットランチャー
        public const string AddInitialIntervalChemical = "AddInitialIntervalChemical";

        // ゲヘナの炭鉱
        public const string UnlockPactBonusResource = "UnlockPactBonusResource";

        // 破壊活動の痕跡
        public const string UnlockSmelterModifierInitialRecipe = "UnlockSmelterModifierInitialRecipe";

        // 取引記録
        public const string UnlockTradeTag = "UnlockTradeTag";

        // 未来を見据えろ
        public const string MaxOut6 = "MaxOut6";

        // 契約拡充
        public const string UnlockTargetLandCanPurchase = "UnlockTargetLandCanPurchase";

        // ゲヘナのエルフの里
        public const string AddInitialIntervalMagic = "AddInitialIntervalMagic";

        // 配慮のある契約
        public const string UnlockPactBonusFam = "UnlockPactBonusFam";

        // コストカットのヒント
        public const string AddInitialReduceSkillCost = "AddInitialReduceSkillCost";

        // 能力記録
        public const string UnlockTradeFam = "UnlockTradeFam";

        // ゲヘナの消防署
        public const string MaxOut7 = "MaxOut7";

        // なかよし二人
        public const string AddInitialSplitter = "AddInitialSplitter";

        // ゲヘナの満月
        public const string AddInitialIntervalFuel = "AddInitialIntervalFuel";

        // コンベアベルト契約
        public const string UnlockPactBonusConveyor = "UnlockPactBonusConveyor";

        // 探求の手引き
        public const string UnlockCrafterModifierInitialRecipe = "UnlockCrafterModifierInitialRecipe";

        // 規定事項
        public const string UnlockTradeRecipe = "UnlockTradeRecipe";

        // 諦めろ、現実を見ろ。
        public const string MaxOut8 = "MaxOut8";
    }

    /// <summary>
    /// Feature keys are perk ID strings, not new names. UnlockSpecialMission holds
    /// "ProceedRepayment1" and UnlockReckoning holds "ProceedRepayment6", so those two keys equal
    /// PerkIDs.ProceedRepayment1 and PerkIDs.ProceedRepayment6. Every other key has the same string
    /// as the PerkIDs constant of the same name. The strings are duplicated literals, not
    /// references, so changing a value in PerkIDs without changing the matching key here would make
    /// the two disagree.
    /// </summary>
    public static class PerkFeatureKeys
    {
        /// <summary> 特別ミッションの仕事解放 </summary>
        public const string UnlockSpecialMission = "ProceedRepayment1";

        /// <summary>RC帰還ミッション解放</summary>
        public const string UnlockReckoning = "ProceedRepayment6";

        /// <summary> リース解放 </summary>
        public const string UnlockLease = "UnlockLease";

        /// <summary> 初期コンベア供給 </summary>
        public const string AddInitialConveyorSupply = "AddInitialConveyorSupply";

        /// <summary> 所定の同胞の昇進可能数増加 </summary>
        public const string UnlockPactBonusWorker = "UnlockPactBonusWorker";

        /// <summary> アウルファイバー掘削.クリティカル上昇 </summary>
        public const string UnlockIsCritRateRock = "UnlockIsCritRateRock";

        /// <summary> 取引.取引できる契約可能数増加 </summary>
        public const string UnlockTradePact = "UnlockTradePact";

        /// <summary> 所定の解放地の負債取得成長上昇 </summary>
        public const string UnlockPactBonusFreeLand = "UnlockPactBonusFreeLand";

        /// <summary> 回収隊車輌.速度上昇 </summary>
        public const string UnlockTransporterModifierSpeed = "UnlockTransporterModifierSpeed";

        /// <summary> 電話解放 </summary>
        public const string UnlockTelephone = "UnlockTelephone";

        /// <summary> 所定の資源の供給成長上昇 </summary>
        public const string UnlockPactBonusResource = "UnlockPactBonusResource";

        /// <summary> 溶解炉.初期生成レシピ解放 </summary>
        public const string UnlockSmelterModifierInitialRecipe = "UnlockSmelterModifierInitialRecipe";

        /// <summary> 取引.タグストック解放 </summary>
        public const string UnlockTradeTag = "UnlockTradeTag";

        /// <summary> 精製契約で取得できる解放地出現数増加 </summary>
        public const string UnlockTargetLandCanPurchase = "UnlockTargetLandCanPurchase";

        /// <summary> 所定の使徒の昇進可能数増加 </summary>
        public const string UnlockPactBonusFam = "UnlockPactBonusFam";

        /// <summary> ？？？.？？？ </summary>
        public const string UnlockTradeFam = "UnlockTradeFam";

        /// <summary> 所定のコンベアベルトの供給成長上昇 </summary>
        public const string UnlockPactBonusConveyor = "UnlockPactBonusConveyor";

        /// <summary> 作業台.初期生成レシピ解放 </summary>
        public const string UnlockCrafterModifierInitialRecipe = "UnlockCrafterModifierInitialRecipe";

        /// <summary> 取引.取引するレシピ契約解放 </summary>
        public const string UnlockTradeRecipe = "UnlockTradeRecipe";

        /// <summary> おじさんを増やせるだけ増やした炉。 </summary>
        public const string MaxOutGehenna = "MaxOutGehenna";

        /// <summary> 軽技術に重きを置いた調合機。 </summary>
        public const string MaxOut2 = "MaxOut2";

        /// <summary> 技術化したメタ魔力の最大到達値拡充機構 </summary>
        public const string MaxOut4 = "MaxOut4";

        /// <summary> 魔力。 </summary>
        public const string MaxOut6 = "MaxOut6";

        /// <summary> 魔力に魔力を付与したアーク砲。 </summary>
        public const string MaxOut7 = "MaxOut7";

        /// <summary> 小回りの効く取引器。 </summary>
        public const string MaxOut8 = "MaxOut8";
    }

    /// <summary>
    /// Holds the sprite keys for perk images: the first eight are compile-time concatenations with
    /// PerkConstants.SpriteAddressPrefix, and the last four are plain names without it.
    /// </summary>
    public static class PerkSpriteAddresses
    {
        /// <summary>
        /// Works out to "perk_sprites_UnlockBiomes0", because const string concatenation is done at
        /// compile time.
        /// </summary>
        public const string UnlockBiomes0 = PerkConstants.SpriteAddressPrefix + "UnlockBiomes0";
        public const string UnlockBiomes1 = PerkConstants.SpriteAddressPrefix + "UnlockBiomes1";
        public const string UnlockSpecialMission = PerkConstants.SpriteAddressPrefix + "UnlockSpecialMission";
        public const string UnlockInferno1 = PerkConstants.SpriteAddressPrefix + "UnlockInferno1";
        public const string UnlockInferno2 = PerkConstants.SpriteAddressPrefix + "UnlockInferno2";
        public const string UnlockInferno3 = PerkConstants.SpriteAddressPrefix + "UnlockInferno3";
        public const string UnlockReckoning = PerkConstants.SpriteAddressPrefix + "UnlockReckoning";
        public const string AddInitialPoint = PerkConstants.SpriteAddressPrefix + "AddInitialPoint";
        /// <summary>
        /// Splitter and the three _large keys skip the prefix, so changing SpriteAddressPrefix
        /// leaves these four keys as they are.
        /// </summary>
        public const string Splitter = "Splitter";
        public const string WingPenLarge = "WingPen_large";
        public const string MonitoringLarge = "Monitoring_large";
        public const string HDAStampLarge = "HDAStamp_large";
    }

    /// <summary>
    /// Each condition answers three questions: whether the perk is unlocked, what text to show
    /// while it is locked, and, through a Try-style method, whether a currency requirement applies.
    /// </summary>
    public interface IPerkUnlockCondition
    {
        bool IsUnlocked();
        string GetLockedText();
        bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement);
    }

    /// <summary>
    /// Single-method contract: each perk effect is applied by passing it a PerkEffectContext.
    /// </summary>
    public interface IPerkEffect
    {
        void Apply(PerkEffectContext context);
    }

    public static class PerkConstants
    {
        /// <summary>
        /// Prepended to the first eight PerkSpriteAddresses entries; for example, "perk_sprites_" +
        /// "UnlockInferno1" gives "perk_sprites_UnlockInferno1".
        /// </summary>
        public const string SpriteAddressPrefix = "perk_sprites_";

        /// <summary>
        /// Eight matches ProceedRepayment0 through ProceedRepayment7 in PerkIDs, so adding or
        /// removing a repayment ID means updating this count as well.
        /// </summary>
        public const int ProceedRepaymentCount = 8;
    }

    /// <summary>
    /// Values start at 1, so default(PerkState) is 0 and an unset PerkState field matches neither
    /// Enabled nor Disabled.
    /// </summary>
    public enum PerkState
    {
        Enabled = 1,
        Disabled = 2
    }

    /// <summary>
    /// None is the zero value, so a candidate biome effect reads as None until it is set to Active
    /// or Released.
    /// </summary>
    public enum PerkUnlockCandidateBiomeEffectState
    {
        None,
        Active,
        Released
    }
}
