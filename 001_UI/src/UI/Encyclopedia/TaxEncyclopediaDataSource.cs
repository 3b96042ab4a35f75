/*
 * Builds the tax encyclopedia entry list from the effect IDs recorded in save data, keeping only
 * IDs found in the registry catalog and ordering them as the catalog does.
 */
using System.Collections.Generic;
using System;
using Tax;
using Utility.SaveData;

namespace UI.Encyclopedia
{
    public readonly struct TaxEncyclopediaEntry
    {
        public TaxEncyclopediaEntry(string effectID)
        {
            EffectID = effectID;
        }

        public string EffectID { get; }
    }

    public static class TaxEncyclopediaDataSource
    {
        public static IReadOnlyList<TaxEncyclopediaEntry> LoadRegisteredEntries()
        {
            // Missing save data or a missing ID list becomes null here, and CreateEntries treats
            // that as empty, which yields no entries.
            var registeredIDs = ZalraliaSaveDataAccessor
                .GetEncyclopediaData()?.taxEffectIDs;
            return CreateEntries(registeredIDs);
        }

        public static IReadOnlyList<TaxEncyclopediaEntry> CreateEntries(
            IEnumerable<string> registeredEffectIDs)
        {
            // For example, saved IDs b, a, a, x with catalog a, b, c yield entries a then b. The
            // set removes the duplicate, x is dropped because it is not in the catalog, and the
            // order follows the catalog loop.
            var registered = new HashSet<string>(
                registeredEffectIDs ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            var entries = new List<TaxEncyclopediaEntry>();
            var catalog = TaxEffectRegistry.EffectIDs;
            for (var i = 0; i < catalog.Count; i++)
            {
                var effectID = catalog[i];
                if (registered.Contains(effectID))
                    entries.Add(new TaxEncyclopediaEntry(effectID));
            }

            return entries;
        }
    }
}
