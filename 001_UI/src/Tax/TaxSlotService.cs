/*
 * Keeps the three tax slots' effect IDs in save data and raises OnSlotsChanged after each save and
 * each notifying reset. GetOrCreateSlots returns the saved slots when they are valid. Otherwise,
 * once tax is unlocked, it draws three distinct random effects, saves them, and adds them to the
 * encyclopedia in one batched save-data change. TryInsert and TryMove reorder the saved slots only
 * while both affected slots are still editable.
 */
using System.Collections.Generic;
using R3;
using Utility.SaveData;
using Unit = R3.Unit;

namespace Tax
{
    public static class TaxSlotService
    {
        private static readonly Subject<Unit> SlotsChangedSubject = new Subject<Unit>();
        /// <summary>
        /// Used when no remaining time is given. 1800 is above slot 0's 1500-second start, so every
        /// slot counts as editable.
        /// </summary>
        private const float OfficeEditRemainingTime = 1800f;

        public static Observable<Unit> OnSlotsChanged => SlotsChangedSubject;

        /// <summary>
        /// Calling this can write save data as a side effect. Before unlock, with no valid saved
        /// slots, it returns an empty array and saves nothing.
        /// </summary>
        public static TaxSlotData[] GetOrCreateSlots()
        {
            var savedSlots = GetSavedSlots();
            if (IsValidSavedSlots(savedSlots)) return savedSlots;
            if (!TaxUnlockPolicy.IsUnlocked) return global::System.Array.Empty<TaxSlotData>();

            var randomSlots = CreateRandomSlots();
            ZalraliaSaveDataAccessor.BatchProgressChanges(() =>
            {
                SaveSlots(randomSlots);
                ZalraliaSaveDataAccessor.TryMergeEncyclopediaData(new Utility.SaveData.EncyclopediaSaveDataV1
                {
                    taxEffectIDs = global::System.Linq.Enumerable.ToArray(
                        global::System.Linq.Enumerable.Select(randomSlots, slot => slot.EffectID)),
                });
            });
            return randomSlots;
        }

        /// <summary>
        /// Wraps the saved IDs exactly as stored, without checking count, duplicates or whether
        /// each ID is known.
        /// </summary>
        public static TaxSlotData[] GetSavedSlots()
        {
            var effectIDs = ZalraliaSaveDataAccessor.GetOfficeTaxEffectIDs();
            if (effectIDs == null) return global::System.Array.Empty<TaxSlotData>();

            var slots = new TaxSlotData[effectIDs.Length];
            for (var i = 0; i < slots.Length; i++)
            {
                slots[i] = new TaxSlotData(effectIDs[i]);
            }
            return slots;
        }

        public static bool TryMove(int slotIndex, int delta, float? remainingTime = null)
        {
            return TryInsert(slotIndex, slotIndex + delta, remainingTime);
        }

        /// <summary>
        /// Removes the slot and reinserts it at the target index, shifting the slots in between.
        /// Example: [A, B, C] moving 0 to 2 gives [B, C, A]. Moving a slot onto itself returns true
        /// before any editability check.
        /// </summary>
        public static bool TryInsert(int fromSlotIndex, int toSlotIndex, float? remainingTime = null)
        {
            var slots = GetOrCreateSlots();
            if (!IsValidSavedSlots(slots)) return false;
            if (!TaxSlotConstants.IsValidSlotIndex(fromSlotIndex)) return false;
            if (!TaxSlotConstants.IsValidSlotIndex(toSlotIndex)) return false;
            if (fromSlotIndex == toSlotIndex) return true;
            if (!CanEditSlot(fromSlotIndex, remainingTime)) return false;
            if (!CanEditSlot(toSlotIndex, remainingTime)) return false;

            var fixedSlots = new List<TaxSlotData>(slots);
            var moving = fixedSlots[fromSlotIndex];
            fixedSlots.RemoveAt(fromSlotIndex);
            fixedSlots.Insert(toSlotIndex, moving);
            SaveSlots(fixedSlots.ToArray());
            return true;
        }

        public static bool CanEditSlot(int slotIndex, float? remainingTime = null)
        {
            return TaxSlotConstants.IsEditable(slotIndex, ResolveRemainingTime(remainingTime));
        }

        /// <summary>
        /// Unlike SaveSlots, the notification here can be turned off.
        /// </summary>
        public static void ResetSlots(bool notify = true)
        {
            ZalraliaSaveDataAccessor.ResetOfficeTaxSlots();
            if (notify) SlotsChangedSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Valid means exactly three slots, each holding a registered effect ID, with none
        /// repeated.
        /// </summary>
        private static bool IsValidSavedSlots(IReadOnlyList<TaxSlotData> slots)
        {
            if (slots == null || slots.Count != TaxSlotConstants.SlotCount) return false;
            var effectIds = new HashSet<string>();
            foreach (var slot in slots)
            {
                if (!TaxEffectRegistry.IsKnownEffectID(slot.EffectID)) return false;
                if (!effectIds.Add(slot.EffectID)) return false;
            }
            return true;
        }

        /// <summary>
        /// Shuffles by sorting on a random key and takes the first three. The picks are distinct
        /// because EFFECT_IDS holds no duplicates.
        /// </summary>
        private static TaxSlotData[] CreateRandomSlots()
        {
            var candidates = global::System.Linq.Enumerable.ToArray(
                global::System.Linq.Enumerable.Take(
                    global::System.Linq.Enumerable.OrderBy(
                        TaxEffectRegistry.EffectIDs,
                        _ => UnityEngine.Random.value),
                    TaxSlotConstants.SlotCount));
            var slots = new TaxSlotData[candidates.Length];
            for (var i = 0; i < candidates.Length; i++)
            {
                slots[i] = new TaxSlotData(candidates[i]);
            }
            return slots;
        }

        /// <summary>
        /// Every slot is saved with its lock state set to true.
        /// </summary>
        private static void SaveSlots(IReadOnlyList<TaxSlotData> slots)
        {
            var effectIDs = global::System.Linq.Enumerable.ToArray(
                global::System.Linq.Enumerable.Select(slots, slot => slot.EffectID));
            var lockStates = global::System.Linq.Enumerable.ToArray(
                global::System.Linq.Enumerable.Repeat(true, effectIDs.Length));
            ZalraliaSaveDataAccessor.SetOfficeTaxSlots(effectIDs, lockStates);
            SlotsChangedSubject.OnNext(Unit.Default);
        }

        private static float ResolveRemainingTime(float? remainingTime)
        {
            return remainingTime ?? OfficeEditRemainingTime;
        }
    }

}
