/*
 * Finds perks whose Office entry notices have not been shown yet, and records them as shown in
 * save data. There are two independent lists, each with its own stored set of shown IDs. One holds
 * perks already unlocked, taken from the full repository; the other holds perks not yet unlocked
 * but currency-visible, taken from PerkVisibilityService. Both lists keep only perks whose patron
 * is in the saved unlocked-patron list. The Mark methods must be called with what was displayed,
 * or the same perks keep coming back.
 */
using System.Collections.Generic;
using System.Linq;
using Utility.SaveData;

namespace Unlocks.Perks
{
    public static class PerkUnlockNoticeService
    {
        private static readonly PerkRepository Repository;

        static PerkUnlockNoticeService()
        {
            Repository = new PerkRepository();
        }

        public static IReadOnlyList<PerkProperty> GetPendingUnlockedNotices()
        {
            // IDs are loaded into a set once per call, so each perk's shown check is a set lookup.
            var shownIDs = new HashSet<string>(ZalraliaSaveDataAccessor.GetShownOfficeEntryPerkNoticeIDs());
            var unlockedPatrons = GetUnlockedPatrons();

            return Repository.GetAll()
                .Where(perk => unlockedPatrons.Contains(perk.Patron))
                .Where(perk => perk.IsUnlocked)
                .Where(perk => !shownIDs.Contains(perk.PerkID))
                .ToArray();
        }

        public static IReadOnlyList<PerkProperty> GetPendingNextNotices()
        {
            var shownIDs = new HashSet<string>(ZalraliaSaveDataAccessor.GetShownOfficeEntryPerkNextNoticeIDs());
            var unlockedPatrons = GetUnlockedPatrons();

            return PerkVisibilityService.GetAllCurrencyVisiblePerks()
                .Where(perk => unlockedPatrons.Contains(perk.Patron))
                .Where(perk => !perk.IsUnlocked)
                .Where(perk => !shownIDs.Contains(perk.PerkID))
                .ToArray();
        }

        private static HashSet<BaseSystem.Patron> GetUnlockedPatrons()
        {
            return new HashSet<BaseSystem.Patron>(ZalraliaSaveDataAccessor.GetUnlockedPatrons());
        }

        /// <summary>
        /// Both this method and GetPendingOfficeEntryNotices return only the unlocked-perk list,
        /// never the next-perk list.
        /// </summary>
        public static IReadOnlyList<PerkProperty> GetPendingNotices()
        {
            return GetPendingUnlockedNotices();
        }

        public static IReadOnlyList<PerkProperty> GetPendingOfficeEntryNotices()
        {
            return GetPendingUnlockedNotices();
        }

        public static void MarkNoticesShown(IEnumerable<PerkProperty> perks)
        {
            if (perks == null)
            {
                return;
            }

            // Null entries are skipped and only the IDs are passed on. They go to the
            // unlocked-notice set, which GetPendingNextNotices does not read.
            ZalraliaSaveDataAccessor.AddShownOfficeEntryPerkNoticeIDs(
                perks
                    .Where(perk => perk != null)
                    .Select(perk => perk.PerkID));
        }

        public static void MarkOfficeEntryNoticesShown(IEnumerable<PerkProperty> perks)
        {
            MarkNoticesShown(perks);
        }

        public static void MarkNextNoticesShown(IEnumerable<PerkProperty> perks)
        {
            if (perks == null)
            {
                return;
            }

            ZalraliaSaveDataAccessor.AddShownOfficeEntryPerkNextNoticeIDs(
                perks
                    .Where(perk => perk != null)
                    .Select(perk => perk.PerkID));
        }
    }
}
