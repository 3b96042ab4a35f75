/*
 * Locks a randomly chosen current patron and multiplies the work speed of the fam type mapped to
 * that patron by a per-slot factor, using a temporary modifier. Apply first undoes any modifier it
 * added earlier and then asks the lock service for a patron. Remove undoes the modifier and ends
 * the lock. The modifier ID, the target fam type and the flag are kept together, so removal
 * targets exactly the modifier that was added.
 */
using GameState;
using BaseSystem;
using Fams.ParamModification;
using UnityEngine;
using Utility.ZALRALIAApp;
using System.Globalization;
using Fams.EditIfFamAdd;

namespace Tax
{
    public sealed class LockRandomPatronTaxEffect : ITaxEffect
    {
        public string EffectID => "LockRandomPatron";

        private Patron _lockedPatron = Patron.Undefined;
        private FamType _targetFamType = FamType.None;
        /// <summary>
        /// This ID is returned by ApplyTemporaryModifier and means something only while
        /// _hasWorkSpeedModifier is true, which is why removal checks the flag and not the ID.
        /// </summary>
        private int _workSpeedModifierID;
        private bool _hasWorkSpeedModifier;

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            // Clearing first stops a repeated Apply from stacking a second multiplier on top of
            // the first.
            RemoveWorkSpeedModifier(context);
            _lockedPatron = TaxPatronLockService.ApplyRandomFromCurrentPatrons();

            // Undefined means no patron was locked, so no modifier is added.
            if (_lockedPatron == Patron.Undefined)
                return;

            // The manager from the context wins, and the singleton is used when the context or its
            // manager is null.
            var famParamsManager = context?.FamParamsManager ?? FamParamsManager.Instance;
            if (famParamsManager is null)
                return;

            if (Patrons.FAM.TryGetValue(_lockedPatron, out _targetFamType) == false)
            {
                Debug.LogError($"[{EffectID}] Fam mapping was not found for patron '{_lockedPatron}'.");
                return;
            }

            // The fam type must have a WorkSpeed parameter before a modifier is added. On failure
            // the target is reset so no stale type remains, but the patron lock taken above stays
            // in place.
            if (famParamsManager.TryGetParam(_targetFamType, FamParamName.WorkSpeed, out FamRuntimeParam _) == false)
            {
                Debug.LogError($"[{EffectID}] WorkSpeed was not found for FamType '{_targetFamType}'.");
                _targetFamType = FamType.None;
                return;
            }

            var modifier = new FamParamModifierStruct(
                FamParamName.WorkSpeed,
                MathType.Multiply,
                GetWorkSpeedMultiplier(slotIndex));

            _workSpeedModifierID = famParamsManager.ApplyTemporaryModifier(_targetFamType, modifier);
            // The flag is set only after a modifier ID exists.
            _hasWorkSpeedModifier = true;
        }

        public void Remove(TaxEffectContext context)
        {
            RemoveWorkSpeedModifier(context);
            TaxPatronLockService.EndEffect(_lockedPatron);
        }

        public string GetValueText(int slotIndex)
        {
            // A factor of 0.75 shows as x0.75. The invariant culture keeps the decimal separator a
            // dot in every locale.
            return "x" + GetWorkSpeedMultiplier(slotIndex).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode, null);
        }

        public static float GetWorkSpeedMultiplier(int slotIndex)
        {
            var values = TaxEffectParameters.LOCK_RANDOM_PATRON_WORK_SPEED_MULTIPLIERS;
            // A slot index below 0 reads the first entry, and one past the end reads the last.
            return values[Mathf.Clamp(slotIndex, 0, values.Length - 1)];
        }

        /// <summary>
        /// Does nothing unless a modifier was added. It resets all three fields, so a second call
        /// is a no-op.
        /// </summary>
        private void RemoveWorkSpeedModifier(TaxEffectContext context)
        {
            if (_hasWorkSpeedModifier == false)
                return;

            var famParamsManager = context?.FamParamsManager ?? FamParamsManager.Instance;
            famParamsManager?.RemoveTemporaryModifier(_targetFamType, FamParamName.WorkSpeed, _workSpeedModifierID);
            _targetFamType = FamType.None;
            _workSpeedModifierID = 0;
            _hasWorkSpeedModifier = false;
        }
    }
}
