/*
 * Cuts the resources of a randomly chosen current patron by a per-slot percent through the
 * resource-cut service. It keeps the returned patron so Remove ends the cut for that same patron.
 */
using GameState;
using BaseSystem;
using UnityEngine;

namespace Tax
{
    public sealed class NoTagRandomPatronTaxEffect : ITaxEffect
    {
        public string EffectID => "NoTagRandomPatron";

        private Patron _targetPatron = Patron.Undefined;

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            _targetPatron = TaxPatronResourceCutService.ApplyRandomFromCurrentPatrons(GetCutPercent(slotIndex));
        }

        public void Remove(TaxEffectContext context)
        {
            TaxPatronResourceCutService.EndEffect(_targetPatron);
        }

        public string GetValueText(int slotIndex)
        {
            // The whole percent is printed with a sign, so 20 becomes 20%.
            return $"{GetCutPercent(slotIndex)}%";
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode, null);
        }

        private static int GetCutPercent(int slotIndex)
        {
            var values = TaxEffectParameters.NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS;
            // Indices outside the table clamp to its first or last entry.
            return values[Mathf.Clamp(slotIndex, 0, values.Length - 1)];
        }
    }
}
