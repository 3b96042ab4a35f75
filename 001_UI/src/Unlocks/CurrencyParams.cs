/*
 * Holds the currency constants and turns game state into reward factors: a difficulty multiplier
 * read from a fixed table, with the nearest defined difficulty used for any value the table lacks,
 * and a progress multiplier floored to whole percent. It also maps a currency to its inline sprite
 * text, going from a numeric currency ID through CurrencyRecord to a tag ID and then to the sprite
 * string table, which GetTagData in LocalizedTextGetter also consults when prefixing tag names. A
 * miss in the sprite lookups yields an empty string rather than an exception.
 */
using System;
using Player;
using UnityEngine;
using BaseSystem;

namespace Unlocks
{
    public static class CurrencyParams
    {
        // 壊れたデータ，refundgems等の基準
        public const int BaseGehenna = 10;
        public const int BaseCommon = 20;
        public const int BasePerDisabled = 2;

        //最高通貨獲得手数料
        public const float MostPactPatronCurrencyMultiplier = 1.5f;
        // ---------------------------------------------------------
        // Unlock Thresholds
        // ---------------------------------------------------------
        public const int GehennaUnlock0_Tutorial = 20;
        public const int GehennaUnlock1_Patrons0_0 = 100;
        public const int GehennaUnlock2_Patrons0_1 = 110;
        public const int GehennaUnlock3_SpecialMission = 200;
        public const int GehennaUnlock4_Patrons1_0 = 300;
        public const int GehennaUnlock5_Patrons1_1 = 310;
        public const int GehennaUnlock6_Inferno1 = 666;
        public const int GehennaUnlock_Inferno1Perks = 700;
        public const int GehennaUnlock_Conveyor2 = 1000;
        public const int GehennaUnlock7_Inferno2 = 2000;
        public const int GehennaUnlock8_Inferno3 = 5000;
        public const int GehennaUnlock9_Reckoning = 66666;
        
        public const int CostUnlock0 = 50;
        public const int CostUnlock1 = 200;
        public const int CostUnlock2 = 500;
        public const int CostUnlock3 = 600;
        public const int CostUnlock4 = 1000;

        public const int CostUnlock99 = 133332;

        /// <summary>
        /// Added only once progress reaches the target; at 0 a completed run gets exactly 1.0, the
        /// same as the plain ratio.
        /// </summary>
        private const float FullProgressBonusMultiplier = 0f;

        // 可変の見返りゲムの算出に使用する係数
        public static float GetDifficultyMultiplier(GameState.Difficulty difficulty)
        {
            // The build-content policy check runs before any lookup, so a difficulty it rejects
            // never reaches the table; an accepted difficulty missing from DIFFICULTY_MULTIPLIERS
            // falls back to the entry whose integer value is closest.
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(difficulty);

            if (DIFFICULTY_MULTIPLIERS.TryGetValue(difficulty, out var multiplier))
                return multiplier;

            var nearest = GetNearestDifficulty(difficulty);
            return DIFFICULTY_MULTIPLIERS[nearest];
        }

        // 0.01単位 (1%) で成績倍率を計算するためのアルゴリズム
        public static float GetProgressMultiplier(int currentProgress, int targetProgress)
        {
            // Zero or negative values on either side give 0, which also keeps the division below
            // from running with a zero target.
            if (currentProgress <= 0 || targetProgress <= 0)
            {
                return 0f;
            }

            // Progress above the target is clamped, so overshooting cannot push the ratio past 1,
            // and the ratio is floored, not rounded, to whole percent. Example: 37 of 120 is
            // 0.3083, floored to 30, giving 0.30; 150 of 100 clamps to 100 and gives 1.0.
            int clampedProgress = Math.Min(currentProgress, targetProgress);
            float progressRatio = (float)clampedProgress / targetProgress;
            float progressPercent = Mathf.Floor(progressRatio * 100f);
            float multiplier = progressPercent / 100f;

            if (clampedProgress >= targetProgress)
            {
                multiplier += FullProgressBonusMultiplier;
            }

            return multiplier;
        }

        /// <summary>
        /// Resolves the numeric ID to a tag ID first; an ID with no tag returns an empty string
        /// without reaching the warning in the string overload.
        /// </summary>
        public static string GetSpriteString(int currencyID)
        {
            if (!CurrencyRecord.TryGetTagID(currencyID, out var currencyTagID))
                return string.Empty;

            return GetSpriteString(currencyTagID);
        }

        public static string GetSpriteString(string currencyTagID)
        {
            if (TryGetSpriteString(currencyTagID, out var spriteString))
                return spriteString;

            Debug.LogWarning($"Currency tag '{currencyTagID}' has no sprite string.");
            return string.Empty;
        }

        /// <summary>
        /// Lookup without logging; on a miss the out value is set to an empty string, not null, so
        /// callers can concatenate it directly.
        /// </summary>
        public static bool TryGetSpriteString(string currencyTagID, out string spriteString)
        {
            if (SPRITE_STRINGS.TryGetValue(currencyTagID, out spriteString))
                return true;

            spriteString = string.Empty;
            return false;
        }

        /// <summary>
        /// Linear scan over the table keys by absolute distance between integer values; only a
        /// strictly smaller distance replaces the current pick, so a tie keeps the key enumerated
        /// first.
        /// </summary>
        private static GameState.Difficulty GetNearestDifficulty(GameState.Difficulty difficulty)
        {
            var nearestDifficulty = GameState.Difficulty.NewCustomer;
            var nearestDistance = int.MaxValue;
            var difficultyValue = (int)difficulty;

            foreach (var definedDifficulty in DIFFICULTY_MULTIPLIERS.Keys)
            {
                var definedDifficultyValue = (int)definedDifficulty;
                var distance = Math.Abs(definedDifficultyValue - difficultyValue);
                if (distance >= nearestDistance)
                    continue;

                nearestDifficulty = definedDifficulty;
                nearestDistance = distance;
            }

            return nearestDifficulty;
        }

        /// <summary>
        /// Keys are the same tag IDs that CurrencyRecord maps patrons to, so a tag renamed in one
        /// table must be renamed in the other for the sprite to appear.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SPRITE_STRINGS =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "CurrencyGehenna", "<sprite=1>" },
                { "CurrencyLucifer", "<sprite=2>" },
                { "CurrencyBeelzebub", "<sprite=3>" },
                { "CurrencyMammon", "<sprite=4>" },
                { "CurrencyAsmodeus", "<sprite=5>" },
                { "CurrencyLeviathan", "<sprite=6>" },
                { "CurrencyBelphegor", "<sprite=7>" },
                { "CurrencySatan", "<sprite=8>" },
            };

        /// <summary>
        /// Multipliers rise in declaration order from 1.0 to 6.0; a difficulty absent here is
        /// resolved through GetNearestDifficulty.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GameState.Difficulty, float>
            DIFFICULTY_MULTIPLIERS =
                new System.Collections.Generic.Dictionary<GameState.Difficulty, float>
                {
                    { GameState.Difficulty.NewCustomer, 1.0f },
                    { GameState.Difficulty.Associate, 1.2f },
                    { GameState.Difficulty.BusinessPartner, 1.3f },
                    { GameState.Difficulty.Invested, 1.4f },
                    { GameState.Difficulty.Takeover, 1.5f },
                    { GameState.Difficulty.Hell1, 2.0f },
                    { GameState.Difficulty.Hell2, 2.5f },
                    { GameState.Difficulty.Hell3, 3.0f },
                    { GameState.Difficulty.Inferno1, 4.0f },
                    { GameState.Difficulty.Inferno2, 5.0f },
                    { GameState.Difficulty.Inferno3, 6.0f }
                };
    }
}
