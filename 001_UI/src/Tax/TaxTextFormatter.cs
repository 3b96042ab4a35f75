/*
 * Builds the localized description and status texts for tax effects. A description is made in two
 * steps. CaptureDescriptionSnapshot fills a map from placeholder name to formatted value, taken
 * from runtime queries or, for the encyclopedia, fixed catalog text. GetEffectDescription then
 * substitutes each value into the effect's localized template. Values for all three slots appear
 * side by side in color, with the active slot highlighted. OfficeTaxRerollScheduler resets the
 * saved slots after a win or loss outside the tutorial.
 */
using System.Collections.Generic;
using System.Linq;
using GameState;
using Items.Tag;
using R3;
using Unit = R3.Unit;
using UnityEngine;
using Utility.Localization;

namespace Tax
{
    public static class TaxTextFormatter
    {
        private static readonly Subject<Unit> DynamicTextChangedSubject = new Subject<Unit>();

        /// <summary>
        /// This class never raises the event itself; callers raise it through
        /// NotifyDynamicTextChanged.
        /// </summary>
        public static Observable<Unit> OnDynamicTextChanged => DynamicTextChangedSubject;

        public static void NotifyDynamicTextChanged()
        {
            DynamicTextChangedSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// An unknown ID makes Create return null, so the capture yields a default snapshot.
        /// </summary>
        public static string GetEffectDescription(string effectID, int activeSlotIndex, TaxWindowContext windowContext, GameMode gameMode)
        {
            return GetEffectDescription(CaptureDescriptionSnapshot(
                TaxEffectRegistry.Create(effectID),
                activeSlotIndex,
                windowContext,
                gameMode,
                null));
        }

        public static string GetEncyclopediaEffectDescription(string effectID)
        {
            return GetEffectDescription(CaptureEncyclopediaSnapshot(effectID));
        }

        /// <summary>
        /// Uses slot 0, the office context and normal mode, and highlights all three values. Target
        /// texts come from the catalog helpers, and expected_count is fixed to "-".
        /// </summary>
        public static TaxEffectResultSnapshot CaptureEncyclopediaSnapshot(string effectID)
        {
            return CaptureDescriptionSnapshot(
                TaxEffectRegistry.Create(effectID),
                0,
                TaxWindowContext.Office,
                GameMode.NormalGame,
                null,
                TaxDescriptionValueHighlightMode.AllValues,
                true);
        }

        /// <summary>
        /// Override pairs are applied last, so each one replaces any computed value with the same
        /// key.
        /// </summary>
        public static TaxEffectResultSnapshot CaptureResultSnapshot(
            ITaxEffect effect,
            int activeSlotIndex,
            GameMode gameMode,
            IEnumerable<KeyValuePair<string, string>> descriptionValueOverrides = null)
        {
            return CaptureDescriptionSnapshot(
                effect,
                activeSlotIndex,
                TaxWindowContext.InGame,
                gameMode,
                descriptionValueOverrides);
        }

        /// <summary>
        /// Each "&lt;key&gt;" in the template is replaced by its value. A placeholder with no entry
        /// stays in the text as written.
        /// </summary>
        public static string GetEffectDescription(TaxEffectResultSnapshot snapshot)
        {
            if (!snapshot.IsValid) return string.Empty;
            var description = LocalizedTextGetter.GetTaxData(snapshot.EffectID + "_desc");
            foreach (var pair in snapshot.DescriptionValues)
            {
                description = description.Replace("<" + pair.Key + ">", pair.Value);
            }
            return description;
        }

        private static TaxEffectResultSnapshot CaptureDescriptionSnapshot(
            ITaxEffect effect,
            int activeSlotIndex,
            TaxWindowContext windowContext,
            GameMode gameMode,
            IEnumerable<KeyValuePair<string, string>> descriptionValueOverrides,
            TaxDescriptionValueHighlightMode highlightMode = TaxDescriptionValueHighlightMode.ActiveSlot,
            bool useCatalogContext = false)
        {
            if (effect == null) return default;
            var effectID = effect.EffectID;
            var values = new Dictionary<string, string>(global::System.StringComparer.Ordinal);
            // In catalog context only SampleProvision shows a single value; otherwise the runtime
            // queries decide.
            var useActiveValueOnly = useCatalogContext
                ? effectID == "SampleProvision"
                : TaxEffectRuntimeQueries.ShouldUseActiveEffectValueOnly(effectID);
            var effectValues = useActiveValueOnly
                ? FormatSingleEffectValue(effect, activeSlotIndex)
                : FormatEffectValues(effect, activeSlotIndex, highlightMode);
            values["effect_values"] = effectValues;

            // Each extra placeholder an effect supplies is formatted across all three slots in the
            // same way as effect_values.
            if (effect is ITaxDescriptionValueProvider descriptionValueProvider)
            {
                foreach (var placeholder in descriptionValueProvider.DescriptionValuePlaceholders)
                {
                    values[placeholder] = FormatSlotValues(
                        slotIndex => descriptionValueProvider.GetDescriptionValueText(placeholder, slotIndex),
                        activeSlotIndex,
                        highlightMode);
                }
            }

            values["target_tag"] = useCatalogContext
                ? GetCatalogTargetTagText(effectID)
                : TaxEffectRuntimeQueries.GetTargetTagText(effectID, gameMode);
            values["target_resource"] = useCatalogContext
                ? GetCatalogTargetResourceText(effectID)
                : TaxEffectRuntimeQueries.GetTargetResourceText(effectID);
            // penalty_name and delivery_box_name ignore catalog context and are always looked up
            // the same way.
            values["penalty_name"] = TagParamGetter.GetName("RepaymentLoseCash");
            values["expected_count"] = useCatalogContext
                ? "-"
                : TaxEffectRuntimeQueries.GetExpectedCountText(effectID, activeSlotIndex, windowContext);
            values["target_sponsor"] = useCatalogContext
                ? GetCatalogTargetSponsorText(effectID)
                : TaxEffectRuntimeQueries.GetTargetSponsorText(effectID);
            values["target_fam"] = useCatalogContext
                ? GetCatalogTargetFamText(effectID)
                : TaxEffectRuntimeQueries.GetTargetFamText(effectID);
            values["delivery_box_name"] = TaxEffectRuntimeQueries.GetDeliveryBoxName();
            // Blank keys are skipped and null values become empty strings.
            if (descriptionValueOverrides != null)
            {
                foreach (var pair in descriptionValueOverrides)
                {
                    if (string.IsNullOrWhiteSpace(pair.Key)) continue;
                    values[pair.Key] = pair.Value ?? string.Empty;
                }
            }

            return new TaxEffectResultSnapshot(effectID, values);
        }

        public static string FormatEffectValues(ITaxEffect effect, int activeSlotIndex)
        {
            return FormatEffectValues(effect, activeSlotIndex, TaxDescriptionValueHighlightMode.ActiveSlot);
        }

        public static string FormatEffectValues(
            ITaxEffect effect,
            int activeSlotIndex,
            TaxDescriptionValueHighlightMode highlightMode)
        {
            if (effect == null) return string.Empty;
            return FormatSlotValues(effect.GetValueText, activeSlotIndex, highlightMode);
        }

        /// <summary>
        /// Wraps the value in both colors, matching how FormatSlotValues marks a highlighted entry
        /// inside its base color.
        /// </summary>
        private static string FormatSingleEffectValue(ITaxEffect effect, int activeSlotIndex)
        {
            var activeValue = effect.GetValueText(activeSlotIndex);
            return "<color=#917A5C><color=#FF8E0B>" + activeValue + "</color></color>";
        }

        /// <summary>
        /// Example: values 2, 3 and 5 with slot 1 active join as "2 / 3 / 5". Only 3 gets the
        /// highlight color, and the whole string is wrapped in the base color. An active index of
        /// -1 highlights nothing unless all values are requested.
        /// </summary>
        private static string FormatSlotValues(
            global::System.Func<int, string> valueGetter,
            int activeSlotIndex,
            TaxDescriptionValueHighlightMode highlightMode)
        {
            var values = new string[TaxSlotConstants.SlotCount];
            for (var i = 0; i < values.Length; i++)
            {
                var value = valueGetter(i);
                values[i] = highlightMode == TaxDescriptionValueHighlightMode.AllValues || i == activeSlotIndex
                    ? "<color=#FF8E0B>" + value + "</color>"
                    : value;
            }
            return "<color=#917A5C>" + string.Join(" / ", values) + "</color>";
        }

        /// <summary>
        /// Each catalog helper gives fixed text for the effects that use its placeholder and "-"
        /// for any other effect.
        /// </summary>
        private static string GetCatalogTargetTagText(string effectID)
        {
            return effectID == "CutBuffCash" ? TagParamGetter.GetName("Cash") : "-";
        }

        private static string GetCatalogTargetResourceText(string effectID)
        {
            return effectID == "NoTagRandomPatron"
                ? LocalizedTextGetter.GetMessageData("RandomSponsorResourceOnExecuteEffect")
                : "-";
        }

        private static string GetCatalogTargetSponsorText(string effectID)
        {
            return effectID == "LockRandomPatron" || effectID == "NoTagRandomPatron"
                ? LocalizedTextGetter.GetMessageData("RandomSponsorOnExecuteEffect")
                : "-";
        }

        private static string GetCatalogTargetFamText(string effectID)
        {
            return effectID == "LockRandomPatron"
                ? LocalizedTextGetter.GetMessageData("ArrestedSponsorFamOnExecuteEffect")
                : "-";
        }

        /// <summary>
        /// Before the slot starts the text counts down to its start; afterwards it counts down to
        /// its end. Example: with 1000 seconds left, slot 1 has not started, so 1000 - 900 = 100 to
        /// its start. Slot 0 has started, so 1000 - 900 = 100 to its end. An invalid index counts
        /// as started, so only GetEndSeconds, which returns 0 for it, is used.
        /// </summary>
        public static string GetStatusText(int slotIndex, float remainingTime, GameMode gameMode)
        {
            var key = GetStatusKey(slotIndex, remainingTime, gameMode);
            var statusText = LocalizedTextGetter.GetMessageData(key);
            var displaySeconds = TaxSlotConstants.HasStarted(slotIndex, remainingTime)
                ? Mathf.Max(0f, remainingTime - TaxSlotConstants.GetEndSeconds(slotIndex, gameMode))
                : Mathf.Max(0f, remainingTime - TaxSlotConstants.StartSeconds[slotIndex]);
            var remainText = TaxSlotConstants.FormatTime(displaySeconds);
            return statusText.Replace("<remain_time>", remainText);
        }

        /// <summary>
        /// Expiry is checked first because an expired slot has also started.
        /// </summary>
        private static string GetStatusKey(int slotIndex, float remainingTime, GameMode gameMode)
        {
            if (TaxSlotConstants.IsExpired(slotIndex, remainingTime, gameMode)) return "TaxExpired";
            if (!TaxSlotConstants.HasStarted(slotIndex, remainingTime)) return "TaxEffectWillEnable";
            return "TaxEffectEnabled";
        }
    }

    /// <summary>
    /// Resets the saved tax slots after a win or a loss, except in the tutorial, without raising
    /// OnSlotsChanged.
    /// </summary>
    public sealed class OfficeTaxRerollScheduler : IOnWin, IOnLose
    {
        public void OnWin()
        {
            ResetIfNeeded();
        }

        public void OnLose()
        {
            ResetIfNeeded();
        }

        private static void ResetIfNeeded()
        {
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame) return;
            TaxSlotService.ResetSlots(false);
        }
    }

}
