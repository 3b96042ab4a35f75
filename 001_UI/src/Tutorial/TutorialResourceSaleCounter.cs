/*
 * Counts tutorial shipments of blocks containing chemical or fuel toward one shared target. Each
 * count stops at the target, and a single sale containing both advances both counts.
 */
#nullable enable

using System;

namespace Tutorial
{
    /// <summary>
    /// チュートリアルで任意状態のブロック出荷回数を数える。
    /// </summary>
    internal sealed class TutorialResourceSaleCounter
    {
        private readonly int _requiredCount;

        internal int ChemicalCount { get; private set; }

        internal int FuelCount { get; private set; }

        internal bool IsChemicalComplete => ChemicalCount >= _requiredCount;

        internal bool IsFuelComplete => FuelCount >= _requiredCount;

        internal TutorialResourceSaleCounter(int requiredCount)
        {
            // A target of zero or less would make both goals complete from the start, so it is
            // rejected.
            if (requiredCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(requiredCount));
            }

            _requiredCount = requiredCount;
        }

        internal void ApplySale(bool containsChemical, bool containsFuel, int delta)
        {
            // Zero or negative deltas are ignored, so the counts only go down through Reset.
            if (delta <= 0)
            {
                return;
            }

            if (containsChemical)
            {
                // Clamped to the target: with a target of 3, a count of 2 and a delta of 5, the
                // count becomes 3.
                ChemicalCount = Math.Min(_requiredCount, ChemicalCount + delta);
            }

            if (containsFuel)
            {
                FuelCount = Math.Min(_requiredCount, FuelCount + delta);
            }
        }

        internal void Reset()
        {
            ChemicalCount = 0;
            FuelCount = 0;
        }
    }
}
