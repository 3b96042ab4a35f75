/*
 * Defines the three tax slots as windows of remaining game time that count down: slot 0 runs from
 * 1500 to 900 seconds, slot 1 from 900 to 300, and slot 2 from 300 to 0. Each time check first
 * floors remaining time to whole display seconds, so slot state changes exactly when the shown
 * clock does. TaxUnlockPolicy decides from save-data unlock, game mode and difficulty whether tax
 * applies at all. TaxEffectRegistry maps each effect ID to a factory for its ITaxEffect.
 */
using System.Collections.Generic;
using Utility;
using Utility.Localization;
using Utility.SaveData;
using Utility.StringFormatter;
using Random = UnityEngine.Random;
using GameState;

namespace Tax
{
    public static class TaxSlotConstants
    {
        public const int SlotCount = 3;

        /// <summary>
        /// Indexed by slot. EndSeconds[i] equals StartSeconds[i + 1], so the windows meet with no
        /// gap. GetEndSeconds replaces every end with 0 in Reckoning.
        /// </summary>
        public static readonly float[] StartSeconds = new[] { 1500f, 900f, 300f };
        public static readonly float[] EndSeconds = new[] { 900f, 300f, 0f };

        public static bool IsValidSlotIndex(int index)
        {
            return index >= 0 && index < SlotCount;
        }

        /// <summary>
        /// An invalid index counts as started. The start is inclusive: with 900.9 seconds left the
        /// display reads 900, which already counts as inside slot 1.
        /// </summary>
        public static bool HasStarted(int slotIndex, float remainingTime)
        {
            if (!IsValidSlotIndex(slotIndex)) return true;
            return ToDisplaySeconds(remainingTime) <= UnityEngine.Mathf.FloorToInt(StartSeconds[slotIndex]);
        }

        /// <summary>
        /// Converts a slot start from remaining time into elapsed gameplay seconds. Example: with a
        /// limit of 1800, slot 0 gives 1800 - (1500 + 1) = 299. A limit shorter than the start plus
        /// one gives 0.
        /// </summary>
        internal static double GetStartBoundaryElapsedGameplaySeconds(int slotIndex, double timeLimitSeconds)
        {
            if (!IsValidSlotIndex(slotIndex))
            {
                throw new global::System.ArgumentOutOfRangeException(nameof(slotIndex), slotIndex, null);
            }
            if (timeLimitSeconds < 0.0 || double.IsNaN(timeLimitSeconds) || double.IsInfinity(timeLimitSeconds))
            {
                throw new global::System.ArgumentOutOfRangeException(nameof(timeLimitSeconds), timeLimitSeconds, null);
            }
            // 表示上のスロット開始は同じゲームプレイ秒数内で最初に表示される秒である。
            // 書き込み境界はその1秒前に置き、小数の消費終了秒をまたいでも表示開始時に一致するようにする。
            var strictFloorStartSeconds = global::System.Math.Floor(StartSeconds[slotIndex]) + 1.0;
            return global::System.Math.Max(0.0, timeLimitSeconds - strictFloorStartSeconds);
        }

        public static bool IsExpired(int slotIndex, float remainingTime)
        {
            return IsExpired(slotIndex, remainingTime, GameMode.NormalGame);
        }

        /// <summary>
        /// The end is inclusive, so a slot is expired once the display reaches its end second. In
        /// Reckoning the end is 0, so a slot expires only when the display hits 0. Invalid indices
        /// count as expired.
        /// </summary>
        public static bool IsExpired(int slotIndex, float remainingTime, GameMode gameMode)
        {
            if (!IsValidSlotIndex(slotIndex)) return true;
            return ToDisplaySeconds(remainingTime) <= UnityEngine.Mathf.FloorToInt(GetEndSeconds(slotIndex, gameMode));
        }

        /// <summary>
        /// A slot can be edited only before it starts, and an invalid index is never editable.
        /// </summary>
        public static bool IsEditable(int slotIndex, float remainingTime)
        {
            if (!IsValidSlotIndex(slotIndex)) return false;
            return !HasStarted(slotIndex, remainingTime);
        }

        public static int GetActiveSlotIndex(float remainingTime)
        {
            return GetActiveSlotIndex(remainingTime, GameMode.NormalGame);
        }

        /// <summary>
        /// Returns the first slot whose window (end, start] holds the display second, or -1 if none
        /// does. Example: 905.7 shows 905, inside slot 0. 900.4 shows 900, which is not above slot
        /// 0's end, so slot 1 is returned. In Reckoning every end is 0, so slot 0 matches any
        /// display from 1 to 1500.
        /// </summary>
        public static int GetActiveSlotIndex(float remainingTime, GameMode gameMode)
        {
            var displayTime = ToDisplaySeconds(remainingTime);
            for (var i = 0; i < SlotCount; i++)
            {
                if (displayTime <= UnityEngine.Mathf.FloorToInt(StartSeconds[i]) &&
                    displayTime > UnityEngine.Mathf.FloorToInt(GetEndSeconds(i, gameMode)))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first slot whose start is still ahead. Example: with 1000 left, slot 0
        /// (1500) has started but slot 1 (900) has not, so 1 is returned. At 300 or less every slot
        /// has started and -1 is returned.
        /// </summary>
        public static int GetNextSlotIndex(float remainingTime)
        {
            var displayTime = ToDisplaySeconds(remainingTime);
            for (var i = 0; i < SlotCount; i++)
            {
                if (displayTime > UnityEngine.Mathf.FloorToInt(StartSeconds[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// When the formatted text has its colon at index 1, a zero is prefixed, so a result
        /// beginning "5:" becomes "05:".
        /// </summary>
        public static string FormatTime(float seconds)
        {
            var formatted = NumberFormatter.FormatTime(seconds, true);
            return formatted.IndexOf(':') == 1 ? "0" + formatted : formatted;
        }

        public static string FormatRange(int slotIndex)
        {
            return FormatRange(slotIndex, GameMode.NormalGame);
        }

        /// <summary>
        /// Invalid indices give "-". The end shown follows the game mode, so in Reckoning every
        /// range ends at 0.
        /// </summary>
        public static string FormatRange(int slotIndex, GameMode gameMode)
        {
            if (!IsValidSlotIndex(slotIndex)) return "-";
            return FormatTime(StartSeconds[slotIndex]) + " - " + FormatTime(GetEndSeconds(slotIndex, gameMode));
        }

        /// <summary>
        /// Floors to whole seconds and clamps negatives to 0, so both -0.5 and 0.9 give 0.
        /// </summary>
        public static int ToDisplaySeconds(float remainingTime)
        {
            return UnityEngine.Mathf.Max(0, UnityEngine.Mathf.FloorToInt(remainingTime));
        }

        public static float GetEndSeconds(int slotIndex, GameMode gameMode)
        {
            if (!IsValidSlotIndex(slotIndex)) return 0f;
            if (gameMode == GameMode.Reckoning)
            {
                return 0f;
            }
            return EndSeconds[slotIndex];
        }
    }

    public static class TaxUnlockPolicy
    {
        /// <summary>
        /// Read from save data on every access rather than cached.
        /// </summary>
        public static bool IsUnlocked => ZalraliaSaveDataAccessor.IsInfernoDifficultyUnlocked(Difficulty.Inferno1);

        public static bool CanShowOfficeButton()
        {
            return IsUnlocked;
        }

        public static bool CanShowWindow(GameMode gameMode)
        {
            return CanShowWindow(gameMode, StaticStateHolders.CurrentDifficulty.Get);
        }

        /// <summary>
        /// All three conditions must hold: Inferno1 unlocked in save data, a tax game mode, and an
        /// Inferno difficulty.
        /// </summary>
        public static bool CanShowWindow(GameMode gameMode, Difficulty difficulty)
        {
            return IsUnlocked &&
                  IsTaxGameMode(gameMode) &&
                  DifficultyRules.IsInferno(difficulty);
        }

        /// <summary>
        /// Runtime effects follow exactly the same rule as showing the window, using the current
        /// difficulty.
        /// </summary>
        public static bool CanApplyRuntimeEffects(GameMode gameMode)
        {
            return CanShowWindow(gameMode, StaticStateHolders.CurrentDifficulty.Get);
        }

        public static bool IsTaxGameMode(GameMode gameMode)
        {
            switch (gameMode)
            {
                case GameMode.NormalGame:
                case GameMode.SpecialMission:
                case GameMode.Reckoning:
                    return true;
                default:
                    return false;
            }
        }
    }

    public static class TaxEffectRegistry
    {
        /// <summary>
        /// Order used when drawing random slots. IsKnownEffectID checks EFFECT_FACTORIES instead,
        /// so an ID must be in both to be both drawn and accepted.
        /// </summary>
        private static readonly IReadOnlyList<string> EFFECT_IDS = new[]
        {
            "LongerCraft",
            "SampleProvision",
            "SlowConveyor",
            "HarvestRockPenalty",
            "HarvestTreePenalty",
            "ReduceTagCraftResult",
            "ReduceItemCraftResult",
            "CutLocalTag",
            "CutBuffCash",
            "Centralization",
            "FamCountPenalty",
            "LandCountPenalty",
            "LockRandomPatron",
            "NoTagRandomPatron",
            "OrderExecutePenalty",
        };

        private static readonly Dictionary<string, global::System.Func<ITaxEffect>> EFFECT_FACTORIES =
            new Dictionary<string, global::System.Func<ITaxEffect>>
            {
                { "LongerCraft", () => new LongerCraftTaxEffect() },
                { "SampleProvision", () => new SampleProvisionTaxEffect() },
                { "SlowConveyor", () => new SlowConveyorTaxEffect() },
                { "HarvestRockPenalty", () => new HarvestRockPenaltyTaxEffect() },
                { "HarvestTreePenalty", () => new HarvestTreePenaltyTaxEffect() },
                { "ReduceTagCraftResult", () => new ReduceTagCraftResultTaxEffect() },
                { "ReduceItemCraftResult", () => new ReduceItemCraftResultTaxEffect() },
                { "CutLocalTag", () => new CutLocalTagTaxEffect() },
                { "CutBuffCash", () => new CutBuffCashTaxEffect() },
                { "Centralization", () => new CentralizationTaxEffect() },
                { "FamCountPenalty", () => new FamCountPenaltyTaxEffect() },
                { "LandCountPenalty", () => new LandCountPenaltyTaxEffect() },
                { "LockRandomPatron", () => new LockRandomPatronTaxEffect() },
                { "NoTagRandomPatron", () => new NoTagRandomPatronTaxEffect() },
                { "OrderExecutePenalty", () => new OrderExecutePenaltyTaxEffect() },
            };

        public static IReadOnlyList<string> EffectIDs => EFFECT_IDS;

        public static bool IsKnownEffectID(string effectID)
        {
            return !string.IsNullOrEmpty(effectID) && EFFECT_FACTORIES.ContainsKey(effectID);
        }

        /// <summary>
        /// Builds a new instance on every call and returns null for unknown IDs. A null ID makes
        /// the dictionary lookup throw.
        /// </summary>
        public static ITaxEffect Create(string effectID)
        {
            return EFFECT_FACTORIES.TryGetValue(effectID, out var factory) ? factory() : null;
        }

        public static string GetName(string effectID)
        {
            return LocalizedTextGetter.GetTaxData(effectID);
        }
    }
}
