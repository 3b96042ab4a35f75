/*
 * Tracks which encyclopedia ids have been discovered, one set per category, and accepts only ids
 * the catalog lists for that category. Both the catalog and the current discoveries are
 * canonicalized into parallel arrays of sets. New ids arrive one at a time through TryAdd or as a
 * batch through Add. Snapshot turns the known sets back into sorted save data and caches the
 * result until the next successful add clears it.
 */
using System;
using System.Collections.Generic;

namespace Utility.SaveData
{
    internal sealed class EncyclopediaDiscoveryIndex
    {
        /// <summary>
        /// Per category slot, the ids the catalog permits; never changed after construction.
        /// </summary>
        private readonly HashSet<string>[] _allowed;
        private readonly HashSet<string>[] _known;
        /// <summary>
        /// Cached Snapshot result; null means it must be rebuilt on the next call.
        /// </summary>
        private EncyclopediaSaveDataV1 _snapshot;

        internal EncyclopediaDiscoveryIndex(EncyclopediaSaveDataV1 catalog, EncyclopediaSaveDataV1 current)
        {
            _allowed = CreateSets(catalog);
            _known = CreateSets(current);
        }

        /// <summary>
        /// Trims the id and accepts it only if the catalog slot holds it and it is not already
        /// known, e.g. " x " is stored as "x"; blank ids, repeats and unlisted ids return false and
        /// keep the cache. The category's integer value indexes the sets, so it must match the slot
        /// order built by CreateSets.
        /// </summary>
        internal bool TryAdd(EncyclopediaCategory category, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            id = id.Trim(); int slot = (int)category;
            if (_known[slot].Contains(id) || !_allowed[slot].Contains(id)) return false;
            _known[slot].Add(id); _snapshot = null;
            return true;
        }

        internal bool Add(EncyclopediaSaveDataV1 batch)
        {
            if (batch == null) return false;
            // The non-short-circuit | keeps every category processed even after one has reported a
            // change.
            var changed = Add(EncyclopediaCategory.Pact, batch.pactIDs);
            changed |= Add(EncyclopediaCategory.Fam, batch.famCatalystItemIDs);
            changed |= Add(EncyclopediaCategory.Item, batch.itemIDs);
            changed |= Add(EncyclopediaCategory.Buff, batch.buffTagIDs);
            changed |= Add(EncyclopediaCategory.Biome, batch.biomeIDs);
            changed |= Add(EncyclopediaCategory.UniqueObject, batch.uniqueObjectIDs);
            changed |= Add(EncyclopediaCategory.Harvestable, batch.harvestableTypeIDs);
            // Tax is added first and combined afterwards, so it still runs when changed is already
            // true.
            return Add(EncyclopediaCategory.Tax, batch.taxEffectIDs) | changed;
        }

        private bool Add(EncyclopediaCategory category, string[] ids)
        {
            bool changed = false;
            if (ids != null) foreach (var id in ids) changed |= TryAdd(category, id);
            return changed;
        }

        internal EncyclopediaSaveDataV1 Snapshot()
        {
            if (_snapshot == null)
                _snapshot = new EncyclopediaSaveDataV1
                {
                    pactIDs = Sorted(_known[0]), famCatalystItemIDs = Sorted(_known[1]), itemIDs = Sorted(_known[2]),
                    buffTagIDs = Sorted(_known[3]), biomeIDs = Sorted(_known[4]), uniqueObjectIDs = Sorted(_known[5]),
                    harvestableTypeIDs = Sorted(_known[6]), taxEffectIDs = Sorted(_known[7])
                };
            // A clone is returned so callers cannot alter the cached snapshot.
            return _snapshot.Clone();
        }

        private static string[] Sorted(HashSet<string> values)
        {
            if (values.Count == 0) return Array.Empty<string>();
            var result = new string[values.Count]; values.CopyTo(result);
            // Ordinal sorting makes the output independent of set order, e.g. {"b","A"} gives
            // ["A","b"].
            Array.Sort(result, StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// Slot order here, pact through tax, is the order Snapshot reads back by index.
        /// </summary>
        private static HashSet<string>[] CreateSets(EncyclopediaSaveDataV1 value)
        {
            value = EncyclopediaSaveDataV1.Canonicalize(value);
            return new[]
            {
                new HashSet<string>(value.pactIDs, StringComparer.Ordinal), new HashSet<string>(value.famCatalystItemIDs, StringComparer.Ordinal),
                new HashSet<string>(value.itemIDs, StringComparer.Ordinal), new HashSet<string>(value.buffTagIDs, StringComparer.Ordinal),
                new HashSet<string>(value.biomeIDs, StringComparer.Ordinal), new HashSet<string>(value.uniqueObjectIDs, StringComparer.Ordinal),
                new HashSet<string>(value.harvestableTypeIDs, StringComparer.Ordinal), new HashSet<string>(value.taxEffectIDs, StringComparer.Ordinal)
            };
        }
    }
}
