/*
 * Answers display questions about tax effects by effect ID: which tag, sponsor, resource or
 * character an effect targets, and how large a count-based penalty would be. An unknown effect ID
 * falls through to "-" or false, so the UI can call every query for every effect. Sponsor and
 * character texts come from the static patron services, which show a placeholder message until a
 * patron has been rolled. Counts are read live from the grid and the player inventory.
 */
using BaseSystem;
using Fams;
using Fams.EditIfFamAdd;
using GameState;
using Items.Delivery;
using Items.Inventory;
using Items.Tag;
using Map;
using Map.Biome;
using Map.GridManagerHelpers;
using Map.Ownership;
using UnityEngine;
using Utility.Localization;

namespace Tax
{
    /// <summary>
    /// 対象タグ、対象柱、個数集計、土地保有数など、房税の表示用問い合わせをまとめる。
    /// </summary>
    public static class TaxEffectRuntimeQueries
    {
        /// <summary>
        /// "None" is the internal no-target marker and becomes "-"; any other tag ID is turned into
        /// a display name. CutBuffCash always targets Cash.
        /// </summary>
        public static string GetTargetTagText(string effectID, GameMode gameMode)
        {
            var tagID = effectID switch
            {
                "CutLocalTag" => GetCurrentLocalTargetTagID(gameMode),
                "CutBuffCash" => "Cash",
                _ => "None"
            };
            return tagID == "None" ? "-" : TagParamGetter.GetName(tagID);
        }

        public static string GetTargetSponsorText(string effectID)
        {
            return effectID switch
            {
                "LockRandomPatron" => TaxPatronLockService.GetDisplayText(),
                "NoTagRandomPatron" => TaxPatronResourceCutService.GetDisplayText(),
                _ => "-"
            };
        }

        public static string GetTargetResourceText(string effectID)
        {
            return effectID == "NoTagRandomPatron"
                ? TaxPatronResourceCutService.GetTargetResourceDisplayText()
                : "-";
        }

        public static string GetTargetFamText(string effectID)
        {
            return effectID == "LockRandomPatron"
                ? TaxPatronLockService.GetTargetFamDisplayText()
                : "-";
        }

        /// <summary>
        /// 現在の効果値だけを表示すべき効果かどうかを返す。
        /// </summary>
        public static bool ShouldUseActiveEffectValueOnly(string effectID)
        {
            // && binds tighter than ||, so SampleProvision always qualifies, and LockRandomPatron
            // qualifies only once a patron has been selected.
            return effectID == "SampleProvision" ||
                effectID == "LockRandomPatron" && TaxPatronLockService.HasSelectedPatron;
        }

        public static string GetDeliveryBoxName()
        {
            return LocalizedTextGetter.GetDeliveryBoxDisplayName();
        }

        /// <summary>
        /// 表示枠ごとの期待罰則数のテキストを返す。現ゲームの効果表示では "-" を返す。
        /// </summary>
        public static string GetExpectedCountText(string effectID, int slotIndex, TaxWindowContext windowContext)
        {
            // In-game windows never show an expected count, even for count-based effects. Numbers
            // use N0 grouping: 12345 becomes "12,345" in an English culture.
            if (windowContext == TaxWindowContext.InGame) return "-";
            if (!TryGetExpectedPenaltyCount(effectID, slotIndex, out var expected)) return "-";
            return expected.ToString("N0");
        }

        /// <summary>
        /// キャラクター数または土地数に比例する罰則効果について、
        /// 現在の数にそのスロットの罰則値を乗じた期待値を返す。他の効果では false を返す。
        /// </summary>
        public static bool TryGetExpectedPenaltyCount(string effectID, int slotIndex, out int count)
        {
            // Passing null makes both counters look up the current grid. For example, 8 characters
            // at a penalty value of 3 gives 24.
            count = 0;
            switch (effectID)
            {
                case "FamCountPenalty":
                    count = GetCurrentCharacterFamCount(null) * FamCountPenaltyTaxEffect.GetPenaltyValue(slotIndex);
                    return true;
                case "LandCountPenalty":
                    count = GetCurrentLandCount(null) * LandCountPenaltyTaxEffect.GetPenaltyValue(slotIndex);
                    return true;
                default:
                    return false;
            }
        }

        public static string GetCurrentLocalTargetTagID(GameMode gameMode)
        {
            // Missing initial point data counts as Undefined. Undefined and Num both map to
            // "None", and any other biome yields its primary tag.
            var initialPointData = StaticStateHolders.CurrentInitialPointData.Get(gameMode);
            var biomeType = initialPointData?.biomeType ?? BiomeType.Undefined;
            return biomeType is BiomeType.Undefined or BiomeType.Num
                ? "None"
                : BiomeTypes.GetPrimaryTag(biomeType);
        }

        /// <summary>
        /// マップ上の配置数とインベントリの保有数から、全キャラクターの現在数を集計する。
        /// </summary>
        public static int GetCurrentCharacterFamCount(MapObjectDictionary mapObjectDictionary)
        {
            // ??= fills in the lookup only when the caller passed null. A missing GridManager
            // leaves the value null for the counter.
            mapObjectDictionary ??= GameStateManager.Instance?.GetGridManager()?.GetMapObjectDictionary();
            return FamStockCounter.GetCurrentCount(
                FamTypes.ALL_CHARACTER_FAM,
                mapObjectDictionary,
                InventoryManager.playerInventory?.GetDB());
        }

        /// <summary>
        /// Grid 上の現在の土地購入数を返す。
        /// </summary>
        public static int GetCurrentLandCount(LandPurchaseManager landPurchaseManager)
        {
            // A missing manager counts as 0, and a negative count is raised to 0.
            landPurchaseManager ??= GameStateManager.Instance?.GetGridManager()?.LandPurchaseManager;
            return Mathf.Max(0, landPurchaseManager?.OwnCount ?? 0);
        }
    }
}
