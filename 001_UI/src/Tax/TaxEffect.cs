/*
 * Implements the individual tax effects behind the shared ITaxEffect shape. Apply(context, slot)
 * switches an effect on with the strength for that slot, and Remove switches it off. GetValueText
 * and CaptureResultSnapshot feed the display. The recipe effects register a modifier keyed by
 * EffectID on context.RecipeModifiers, and Remove uses that key to take it out again. The other
 * effects push their number into static services (craft time, harvest toughness, record cuts,
 * delivery cancellation), which gameplay code queries later. SlowConveyor is the only effect here
 * with per-instance state: the IDs of the temporary parameter modifiers it must hand back on
 * Remove.
 */
using System.Collections.Generic;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using GameState;
using Items.Craft;
using Items.Delivery;
using Items.Inventory;
using Items.ValueCountSettings;
using UnityEngine;
using Utility.ZALRALIAApp;
using Utility.Localization;

namespace Tax
{
    /// <summary>
    /// レシピの必要時間や完成品枚数を補正する効果の共通基盤。
    /// </summary>
    public abstract class RecipeTaxEffectBase : ITaxEffect
    {
        public abstract string EffectID { get; }

        public abstract string GetValueText(int slotIndex);

        /// <summary>
        /// Registers, under EffectID, a predicate and a count-delta callback that both capture
        /// slotIndex. The slot is therefore fixed at apply time, while the recipe-dependent parts
        /// run later for each recipe. The time multiplier, by contrast, is read once here. A null
        /// context or missing RecipeModifiers makes the call do nothing.
        /// </summary>
        public virtual void Apply(TaxEffectContext context, int slotIndex)
        {
            if (context?.RecipeModifiers == null) return;

            context.RecipeModifiers.AddOrReplaceModifier(
                EffectID,
                (recipe, baseRequireTime, baseResultCount) =>
                    IsTargetRecipe(recipe, baseRequireTime, baseResultCount, slotIndex),
                GetRequireTimeMultiplier(slotIndex),
                (recipe, baseResultCount) => GetResultCountDelta(recipe, baseResultCount, slotIndex));
        }

        /// <summary>
        /// Removes by the same EffectID used in Apply, so a subclass must return a constant ID or
        /// its modifier is never found again. A null context or a null RecipeModifiers is
        /// tolerated.
        /// </summary>
        public virtual void Remove(TaxEffectContext context)
        {
            context?.RecipeModifiers?.RemoveModifier(EffectID);
        }

        public virtual TaxEffectResultSnapshot CaptureResultSnapshot(
            int slotIndex,
            GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        /// <summary>
        /// The simplest targeting hook, for subclasses that only need the recipe. The default
        /// accepts every recipe.
        /// </summary>
        protected virtual bool IsTargetRecipe(Recipe recipe)
        {
            return true;
        }

        /// <summary>
        /// This is the wider hook called by the predicate registered in Apply. By default it
        /// ignores the base time, count and slot and defers to the single-argument overload.
        /// </summary>
        protected virtual bool IsTargetRecipe(
            Recipe recipe,
            float baseRequireTime,
            int baseResultCount,
            int slotIndex)
        {
            return IsTargetRecipe(recipe);
        }

        /// <summary>
        /// The neutral multiplier 1 leaves require time unchanged. No recipe effect in this file
        /// overrides it; LongerCraft bypasses it by overriding Apply.
        /// </summary>
        protected virtual float GetRequireTimeMultiplier(int slotIndex)
        {
            return 1f;
        }

        /// <summary>
        /// The default delta of 0 leaves the result count unchanged. The Reduce* effects return a
        /// per-slot value from their parameter tables.
        /// </summary>
        protected virtual int GetResultCountDelta(int slotIndex)
        {
            return 0;
        }

        /// <summary>
        /// Returns a long for the modifier callback. The default discards the recipe and base count
        /// and returns the slot-only delta.
        /// </summary>
        protected virtual long GetResultCountDelta(
            Recipe recipe,
            int baseResultCount,
            int slotIndex)
        {
            return GetResultCountDelta(slotIndex);
        }

        /// <summary>
        /// Keeps indexes in 0–2: slot 5 reads entry 2 and slot -1 reads entry 0. Every per-slot
        /// table read through this method therefore needs at least three entries.
        /// </summary>
        protected static int ClampSlotIndex(int slotIndex)
        {
            return Mathf.Clamp(slotIndex, 0, 2);
        }
    }

    /// <summary>
    /// スロットに応じた閾値と倍率でレシピのクラフト時間を延ばす。
    /// </summary>
    public sealed class LongerCraftTaxEffect : RecipeTaxEffectBase, ITaxDescriptionValueProvider
    {
        /// <summary>
        /// The placeholder keys accepted by GetDescriptionValueText; each one maps to one of the
        /// two per-slot tables.
        /// </summary>
        private static readonly IReadOnlyList<string> DESCRIPTION_VALUE_PLACEHOLDERS = new[]
        {
            "threshold_values",
            "multiplier_values"
        };

        public override string EffectID => "LongerCraft";

        public IReadOnlyList<string> DescriptionValuePlaceholders => DESCRIPTION_VALUE_PLACEHOLDERS;

        /// <summary>
        /// Does not use RecipeModifiers. It hands the slot's threshold and multiplier to
        /// TaxRecipeCraftTimeService, then tells every runtime recipe that its contents changed so
        /// that displayed times refresh.
        /// </summary>
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            var clampedSlotIndex = ClampSlotIndex(slotIndex);
            TaxRecipeCraftTimeService.Apply(
                TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS[clampedSlotIndex],
                TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[clampedSlotIndex]);
            NotifyRecipeDisplays(context);
        }

        /// <summary>
        /// Clears the static craft-time state whatever slot was applied, then refreshes recipe
        /// displays the same way Apply does.
        /// </summary>
        public override void Remove(TaxEffectContext context)
        {
            TaxRecipeCraftTimeService.Clear();
            NotifyRecipeDisplays(context);
        }

        /// <summary>
        /// Shows only the multiplier, formatted with the "0" pattern, so it is rounded to a whole
        /// number; for example, 1.5 would display as "2".
        /// </summary>
        public override string GetValueText(int slotIndex)
        {
            return TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[ClampSlotIndex(slotIndex)]
                .ToString("0");
        }

        /// <summary>
        /// An unknown placeholder yields an empty string instead of throwing.
        /// </summary>
        public string GetDescriptionValueText(string placeholder, int slotIndex)
        {
            var clampedSlotIndex = ClampSlotIndex(slotIndex);
            return placeholder switch
            {
                "threshold_values" =>
                    TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS[clampedSlotIndex].ToString("0"),
                "multiplier_values" =>
                    TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[clampedSlotIndex].ToString("0"),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Walks the recipes returned for CrafterKind.Undefined and skips null entries. Without
        /// RecipeManagers, no refresh happens.
        /// </summary>
        private static void NotifyRecipeDisplays(TaxEffectContext context)
        {
            if (context?.RecipeManagers == null) return;

            foreach (var recipe in context.RecipeManagers.GetAllRuntimeRecipes(CrafterKind.Undefined))
            {
                recipe?.NotifyContentsChanged();
            }
        }
    }

    /// <summary>
    /// 完成品枚数が閾値以上のレシピについて、完成品枚数を 1 に置き換える。
    /// </summary>
    public sealed class SampleProvisionTaxEffect : RecipeTaxEffectBase, ITaxDescriptionValueProvider
    {
        private static readonly IReadOnlyList<string> DESCRIPTION_VALUE_PLACEHOLDERS = new[]
        {
            "threshold_values"
        };

        public override string EffectID => "SampleProvision";

        public IReadOnlyList<string> DescriptionValuePlaceholders => DESCRIPTION_VALUE_PLACEHOLDERS;

        /// <summary>
        /// Always shows 1, the fixed count that matching recipes are overridden to.
        /// </summary>
        public override string GetValueText(int slotIndex)
        {
            return 1.ToString();
        }

        /// <summary>
        /// Does not call base.Apply, so it registers a snapshot result-count override instead of a
        /// modifier. The threshold is captured once. For example, with a threshold of 10, a base
        /// count of 12 becomes 1 and a base count of 9 is left as is.
        /// </summary>
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            if (context?.RecipeModifiers == null) return;

            var threshold = TaxEffectParameters.SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS[
                ClampSlotIndex(slotIndex)];
            context.RecipeModifiers.AddOrReplaceSnapshotResultCountOverride(
                EffectID,
                (_, _, baseResultCount) => baseResultCount >= threshold,
                1);
        }

        public string GetDescriptionValueText(string placeholder, int slotIndex)
        {
            var clampedSlotIndex = ClampSlotIndex(slotIndex);
            return placeholder switch
            {
                "threshold_values" => TaxEffectParameters.SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS[
                    clampedSlotIndex].ToString(),
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// 一般資源のみを材料とするレシピの完成品枚数だけを減らす。
    /// </summary>
    public sealed class ReduceTagCraftResultTaxEffect : RecipeTaxEffectBase
    {
        public override string EffectID => "ReduceTagCraftResult";

        public override string GetValueText(int slotIndex)
        {
            return TaxEffectParameters.REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS[ClampSlotIndex(slotIndex)]
                .ToString("0");
        }

        /// <summary>
        /// Only recipes that pass HasOnlyResourceIngredients receive this effect's count delta.
        /// </summary>
        protected override bool IsTargetRecipe(Recipe recipe)
        {
            return RecipeIngredientPolicy.HasOnlyResourceIngredients(recipe);
        }

        /// <summary>
        /// The per-slot delta is handed to the base class's count callback; the same table feeds
        /// GetValueText.
        /// </summary>
        protected override int GetResultCountDelta(int slotIndex)
        {
            return TaxEffectParameters.REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS[ClampSlotIndex(slotIndex)];
        }
    }

    /// <summary>
    /// いずれかの材料に品目を含むレシピの完成品枚数だけを減らす。
    /// </summary>
    public sealed class ReduceItemCraftResultTaxEffect : RecipeTaxEffectBase
    {
        public override string EffectID => "ReduceItemCraftResult";

        public override string GetValueText(int slotIndex)
        {
            return TaxEffectParameters.REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS[ClampSlotIndex(slotIndex)]
                .ToString("0");
        }

        /// <summary>
        /// A recipe is a target if any ingredient is an ItemCount. A null recipe or a null
        /// ingredient list is never a target.
        /// </summary>
        protected override bool IsTargetRecipe(Recipe recipe)
        {
            return recipe?.Ingredients != null &&
                System.Linq.Enumerable.Any(recipe.Ingredients, ingredient => ingredient is ItemCount);
        }

        /// <summary>
        /// The per-slot delta comes from this effect's own table, which GetValueText also reads.
        /// </summary>
        protected override int GetResultCountDelta(int slotIndex)
        {
            return TaxEffectParameters.REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS[ClampSlotIndex(slotIndex)];
        }
    }

    /// <summary>
    /// コンベア系設備の搬送速度に倍率を一時適用して低速化する。
    /// </summary>
    public sealed class SlowConveyorTaxEffect : ITaxEffect
    {
        /// <summary>
        /// Holds the ID returned by ApplyTemporaryModifier for each conveyor type actually
        /// modified. Removal works by ID, so Remove cannot undo the speed change without these.
        /// </summary>
        private readonly List<AppliedModifier> _appliedModifiers = new();

        public string EffectID => "SlowConveyor";

        /// <summary>
        /// Calls Remove first so that modifiers from an earlier Apply are taken out before new ones
        /// are added. It then multiplies TransportCountPerSec for each conveyor type that has that
        /// parameter and skips the rest. When the context has no FamParamsManager, the global
        /// instance is used.
        /// </summary>
        public void Apply(TaxEffectContext context, int slotIndex)
        {
            Remove(context);
            var paramsManager = context?.FamParamsManager ?? FamParamsManager.Instance;
            if (paramsManager == null) return;

            var speedMultiplier = GetSpeedMultiplier(slotIndex);
            foreach (var famType in FamTypes.CONVEYOR_FAM_TYPES)
            {
                if (!paramsManager.TryGetParam(
                        famType,
                        FamParamName.TransportCountPerSec,
                        out _)) continue;

                var modifier = new FamParamModifierStruct(
                    FamParamName.TransportCountPerSec,
                    MathType.Multiply,
                    speedMultiplier);
                var modifierID = paramsManager.ApplyTemporaryModifier(famType, modifier);
                _appliedModifiers.Add(new AppliedModifier(famType, modifierID));
            }
        }

        /// <summary>
        /// Returns early when nothing was applied. Otherwise it removes each stored ID from its
        /// type. The list is cleared even when no manager is found, so in that case the IDs are
        /// dropped without removal.
        /// </summary>
        public void Remove(TaxEffectContext context)
        {
            if (_appliedModifiers.Count <= 0) return;
            var paramsManager = context?.FamParamsManager ?? FamParamsManager.Instance;
            if (paramsManager != null)
            {
                foreach (var appliedModifier in _appliedModifiers)
                {
                    paramsManager.RemoveTemporaryModifier(
                        appliedModifier.FamType,
                        FamParamName.TransportCountPerSec,
                        appliedModifier.ModifierID);
                }
            }

            _appliedModifiers.Clear();
        }

        /// <summary>
        /// Prefixes "x" and formats with invariant culture so the decimal mark is always a dot:
        /// 0.75 shows "x0.75" and 0.5 shows "x0.5".
        /// </summary>
        public string GetValueText(int slotIndex)
        {
            return "x" + GetSpeedMultiplier(slotIndex).ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a reduction rate into a speed multiplier: a rate of 0.25 gives 0.75. The result is
        /// clamped to 0–1, so a rate above 1 gives 0 and a negative rate gives 1. The slot is
        /// clamped to the table's own length, not to 0–2.
        /// </summary>
        public static float GetSpeedMultiplier(int slotIndex)
        {
            var reductionRates = TaxEffectParameters.SLOW_CONVEYOR_REDUCTION_RATES;
            var reductionRate = reductionRates[Mathf.Clamp(slotIndex, 0, reductionRates.Length - 1)];
            return Mathf.Clamp01(1f - reductionRate);
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        /// <summary>
        /// Pairs a conveyor type with its modifier ID so that Remove can target the right parameter
        /// entry.
        /// </summary>
        private readonly struct AppliedModifier
        {
            public AppliedModifier(FamType famType, int modifierID)
            {
                FamType = famType;
                ModifierID = modifierID;
            }

            public FamType FamType { get; }

            public int ModifierID { get; }
        }
    }

    /// <summary>
    /// Pushes the slot's rock toughness multiplier into TaxHarvestPenaltyService on Apply and
    /// clears it on Remove; it keeps no state of its own.
    /// </summary>
    public sealed class HarvestRockPenaltyTaxEffect : ITaxEffect
    {
        public string EffectID => "HarvestRockPenalty";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            TaxHarvestPenaltyService.ApplyRockToughnessMultiplier(GetMultiplier(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxHarvestPenaltyService.ClearRockToughnessMultiplier();
        }

        public string GetValueText(int slotIndex)
        {
            return GetMultiplier(slotIndex).ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        /// <summary>
        /// The slot is clamped to the table length, so an out-of-range slot uses the first or last
        /// entry.
        /// </summary>
        private static float GetMultiplier(int slotIndex)
        {
            var multipliers = TaxEffectParameters.HARVEST_ROCK_TOUGHNESS_MULTIPLIERS;
            return multipliers[Mathf.Clamp(slotIndex, 0, multipliers.Length - 1)];
        }
    }

    /// <summary>
    /// Mirrors the rock effect for trees and uses its own multiplier table and clear method.
    /// </summary>
    public sealed class HarvestTreePenaltyTaxEffect : ITaxEffect
    {
        public string EffectID => "HarvestTreePenalty";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            TaxHarvestPenaltyService.ApplyTreeToughnessMultiplier(GetMultiplier(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxHarvestPenaltyService.ClearTreeToughnessMultiplier();
        }

        public string GetValueText(int slotIndex)
        {
            return GetMultiplier(slotIndex).ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        private static float GetMultiplier(int slotIndex)
        {
            var multipliers = TaxEffectParameters.HARVEST_TREE_TOUGHNESS_MULTIPLIERS;
            return multipliers[Mathf.Clamp(slotIndex, 0, multipliers.Length - 1)];
        }
    }

    /// <summary>
    /// Targets the primary tag of the starting biome for the current game mode. The target is
    /// resolved once at Apply time, so it does not follow later changes until Apply runs again.
    /// </summary>
    public sealed class CutLocalTagTaxEffect : ITaxEffect
    {
        public string EffectID => "CutLocalTag";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            TaxResourceRecordCutService.ApplyLocalTagCut(
                TaxEffectRuntimeQueries.GetCurrentLocalTargetTagID(StaticStateHolders.CurrentGameMode.Get),
                GetCutPercent(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxResourceRecordCutService.ClearLocalTagCut();
        }

        public string GetValueText(int slotIndex)
        {
            // Shows the clamped slot's chance as a percentage; for example, 30 becomes "30%".
            return $"{GetCutPercent(slotIndex)}%";
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        private static int GetCutPercent(int slotIndex)
        {
            var percents = TaxEffectParameters.CUT_LOCAL_TAG_CHANCE_PERCENTS;
            return percents[Mathf.Clamp(slotIndex, 0, percents.Length - 1)];
        }
    }

    /// <summary>
    /// Sets the chance that cash from buff-relic income is cut (see
    /// TaxResourceRecordCutService.ShouldCancelResourceAdd).
    /// </summary>
    public sealed class CutBuffCashTaxEffect : ITaxEffect
    {
        public string EffectID => "CutBuffCash";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            TaxResourceRecordCutService.ApplyBuffCashCut(GetCutPercent(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxResourceRecordCutService.ClearBuffCashCut();
        }

        public string GetValueText(int slotIndex)
        {
            return $"{GetCutPercent(slotIndex)}%";
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        private static int GetCutPercent(int slotIndex)
        {
            var percents = TaxEffectParameters.CUT_BUFF_CASH_CHANCE_PERCENTS;
            return percents[Mathf.Clamp(slotIndex, 0, percents.Length - 1)];
        }
    }

    /// <summary>
    /// Sets the chance that a delivery that is not a direct delivery-box sale is cancelled.
    /// </summary>
    public sealed class CentralizationTaxEffect : ITaxEffect
    {
        public string EffectID => "Centralization";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            TaxDeliveryCancellationService.ApplyCentralization(GetCancellationPercent(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxDeliveryCancellationService.ClearCentralization();
        }

        public string GetValueText(int slotIndex)
        {
            return $"{GetCancellationPercent(slotIndex)}%";
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode);
        }

        private static int GetCancellationPercent(int slotIndex)
        {
            var percents = TaxEffectParameters.CENTRALIZATION_DELIVERY_CANCELLATION_CHANCE_PERCENTS;
            return percents[Mathf.Clamp(slotIndex, 0, percents.Length - 1)];
        }
    }
}
