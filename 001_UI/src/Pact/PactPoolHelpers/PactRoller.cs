using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// 契約手牌の抽選。レアリティを確率（百分率）で選び、山札からそのレアリティの契約を引いて枠へ置く。
    /// </summary>
    public class PactRoller
    {
        /// <summary>
        /// Percent per rarity, indexed by Rarity (Common to Legendary), used when no rates are given.
        /// </summary>
        private static readonly int[] DefaultRates = { 55, 25, 12, 6, 2 };
        private static readonly int[] CommonOnlyRates = { 100, 0, 0, 0, 0 };
        private const int RarityCount = 5;

        private int[] _rates;
        private bool _isRollEnabled = true;
        private Rarity? _rarityOverride;

        /// <summary>
        /// Null rates mean the default rates.
        /// </summary>
        public PactRoller(int[] rates)
        {
            if (rates != null && rates.Length != RarityCount)
                throw new ArgumentException($"Rates need {RarityCount} entries.", nameof(rates));
            _rates = (int[])(rates ?? DefaultRates).Clone();
        }

        /// <summary>
        /// Turns player rolls on or off; system rolls (refills) are not affected.
        /// </summary>
        public void EnableRoll(bool enable)
        {
            _isRollEnabled = enable;
        }

        public bool CanRoll()
        {
            return _isRollEnabled;
        }

        /// <summary>
        /// The rates in effect: 100 for the debug override rarity while it is on.
        /// </summary>
        public int[] GetCurrentRates()
        {
            if (_rarityOverride.HasValue)
            {
                var overridden = new int[RarityCount];
                overridden[(int)_rarityOverride.Value] = 100;
                return overridden;
            }

            return (int[])_rates.Clone();
        }

        public void SetRollRateCommonOnly()
        {
            _rates = (int[])CommonOnlyRates.Clone();
        }

        /// <summary>
        /// Sets the override to the rarity, or clears it when that rarity is already set. Returns
        /// whether an override is on afterwards.
        /// </summary>
        public bool DebugToggleRollRarityOverride(Rarity rarity)
        {
            if ((int)rarity < 0 || (int)rarity >= RarityCount)
                throw new ArgumentOutOfRangeException(nameof(rarity), rarity, null);

            if (_rarityOverride == rarity)
            {
                _rarityOverride = null;
                return false;
            }

            _rarityOverride = rarity;
            return true;
        }

        /// <summary>
        /// Draws a pact from the deck into the slot. Pacts shown in other slots are not drawn. The
        /// rarity is rolled from the rates among the rarities the deck can still give; with none
        /// weighted, any drawable pact is taken with equal chance. The drawn pact leaves the deck;
        /// when the slot's previous pact was not used it goes back into the deck after the draw,
        /// so a reroll never gives the same pact back.
        /// </summary>
        public bool RollPact(int index, bool wasUsed, List<PactBase> deck, PactBase[] chosenPacts, bool isSystemRoll)
        {
            if (!isSystemRoll && !_isRollEnabled) return false;
            if (deck == null || chosenPacts == null || index < 0 || index >= chosenPacts.Length) return false;

            var shownIDs = new HashSet<string>();
            for (int i = 0; i < chosenPacts.Length; i++)
            {
                if (i != index && chosenPacts[i] != null) shownIDs.Add(chosenPacts[i].GetPactID());
            }

            PactBase previous = chosenPacts[index];
            List<PactBase> drawable = deck
                .Where(pact => pact != null && !shownIDs.Contains(pact.GetPactID())
                                            && (previous == null || pact.GetPactID() != previous.GetPactID()))
                .ToList();
            if (drawable.Count == 0) return false;

            PactBase drawn = Draw(drawable);
            deck.Remove(drawn);
            chosenPacts[index] = drawn;
            if (!wasUsed && previous != null) deck.Add(previous);
            return true;
        }

        private PactBase Draw(List<PactBase> drawable)
        {
            int[] rates = GetCurrentRates();
            int total = 0;
            foreach (var rarity in drawable.Select(pact => pact.GetRarity()).Distinct())
            {
                if ((int)rarity >= 0 && (int)rarity < RarityCount) total += rates[(int)rarity];
            }

            if (total > 0)
            {
                int point = UnityEngine.Random.Range(0, total);
                for (int r = 0; r < RarityCount; r++)
                {
                    var rarity = (Rarity)r;
                    if (rates[r] <= 0 || drawable.All(pact => pact.GetRarity() != rarity)) continue;
                    if (point < rates[r])
                    {
                        var ofRarity = drawable.Where(pact => pact.GetRarity() == rarity).ToList();
                        return ofRarity[UnityEngine.Random.Range(0, ofRarity.Count)];
                    }

                    point -= rates[r];
                }
            }

            return drawable[UnityEngine.Random.Range(0, drawable.Count)];
        }
    }
}
