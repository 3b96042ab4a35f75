/*
 * Builds the list of fams the encyclopedia may show and picks the one to select by default.
 * Entries follow the patron order of Patrons.ALL_PATRONS and must pass every filter. The patron
 * must be included in the build and have both a summon catalyst and a fam. Its catalyst ID must be
 * in the saved registered set, and the fam must be a displayable character fam. The default is the
 * first selected patron that has an entry, else the first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Fams;
using GameState;
using Utility.SaveData;

namespace UI.Encyclopedia
{
    public readonly struct FamEncyclopediaEntry
    {
        public FamEncyclopediaEntry(
            string catalystItemID,
            EditIfFamAdd.FamType famType,
            Patron patron)
        {
            // Only the catalyst ID is null-checked, since it is the key used for lookup and
            // selection.
            CatalystItemID = catalystItemID ?? throw new ArgumentNullException(nameof(catalystItemID));
            FamType = famType;
            Patron = patron;
        }

        public string CatalystItemID { get; }

        public EditIfFamAdd.FamType FamType { get; }

        public Patron Patron { get; }
    }

    public static class FamEncyclopediaDataSource
    {
        public static IReadOnlyList<FamEncyclopediaEntry> LoadRegisteredEntries()
        {
            // Missing encyclopedia data yields a null ID list, and so no entries.
            return CreateEntries(ZalraliaSaveDataAccessor.GetEncyclopediaData()?.famCatalystItemIDs);
        }

        public static IReadOnlyList<FamEncyclopediaEntry> CreateEntries(
            IEnumerable<string> registeredCatalystItemIDs)
        {
            // Ordinal set, so duplicates collapse and a null input counts as nothing registered.
            HashSet<string> registered = new HashSet<string>(
                registeredCatalystItemIDs ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            List<FamEncyclopediaEntry> result = new List<FamEncyclopediaEntry>();

            // Output order is patron order, not registration order.
            foreach (Patron patron in Patrons.ALL_PATRONS)
            {
                if (!BuildContentPolicy.IsPatronIncluded(patron))
                {
                    continue;
                }
                if (!Patrons.SUMMON_CATALYST.TryGetValue(patron, out string catalystItemID))
                {
                    continue;
                }
                if (!Patrons.FAM.TryGetValue(patron, out EditIfFamAdd.FamType famType))
                {
                    continue;
                }
                if (!registered.Contains(catalystItemID) || !IsDisplayableCharacterFam(catalystItemID, famType))
                {
                    continue;
                }

                result.Add(new FamEncyclopediaEntry(catalystItemID, famType, patron));
            }

            return result;
        }

        public static string ResolveDefaultCatalystItemID(
            IReadOnlyList<FamEncyclopediaEntry> entries,
            EncyclopediaSceneContext context)
        {
            // In game, the patrons of the current mode are used; otherwise the saved ones.
            Patron[] selectedPatrons = context == EncyclopediaSceneContext.InGame
                ? StaticStateHolders.CurrentPatrons.Get(StaticStateHolders.CurrentGameMode.Get)
                : ZalraliaSaveDataAccessor.GetPatrons();

            return ResolveDefaultCatalystItemID(entries, selectedPatrons);
        }

        /// <summary>
        /// Selected patrons are tried in their own order. For example, selected [A, B] with entries
        /// for B and C returns B's catalyst ID. No match falls back to the first entry, and null or
        /// empty entries return null.
        /// </summary>
        public static string ResolveDefaultCatalystItemID(
            IReadOnlyList<FamEncyclopediaEntry> entries,
            IEnumerable<Patron> selectedPatrons)
        {
            if (entries is null || entries.Count == 0)
            {
                return null;
            }

            IEnumerable<Patron> selected = selectedPatrons ?? Array.Empty<Patron>();
            foreach (Patron patron in selected)
            {
                for (int i = 0; i < entries.Count; ++i)
                {
                    if (entries[i].Patron == patron)
                    {
                        return entries[i].CatalystItemID;
                    }
                }
            }

            return entries[0].CatalystItemID;
        }

        /// <summary>
        /// Rejects TransporterExit and conveyor fams and requires a character fam. The catalyst's
        /// own fam mapping must also equal the patron's fam, so a catalyst mapped to another fam is
        /// dropped.
        /// </summary>
        private static bool IsDisplayableCharacterFam(
            string catalystItemID,
            EditIfFamAdd.FamType famType)
        {
            return famType != EditIfFamAdd.FamType.TransporterExit
                && !FamTypes.CONVEYOR_FAM_TYPES.Contains(famType)
                && FamTypes.ALL_CHARACTER_FAM.Contains(famType)
                && FamTypes.CATALYST_FAM.TryGetValue(catalystItemID, out EditIfFamAdd.FamType catalystFamType)
                && catalystFamType == famType;
        }
    }
}
