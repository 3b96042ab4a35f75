/*
 * Builds the encyclopedia's list of registered pacts from saved pact IDs and the pact master
 * repository, then filters that list by patron and rarity. TryCreate reads the saved IDs and calls
 * Create. Create drops blank, duplicate, unknown or excluded-patron IDs, attaches each pact's
 * condition group from the "Main" pool and sorts the result once. After that, Filter and
 * ContainsRegisteredPact only read the sorted list. RarityDisplayOrder, GetRarityRank and
 * NormalizeRarity are shared with the filter UI, so every rarity outside the five named ones falls
 * into the single Skip bucket.
 */
namespace UI.Encyclopedia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BaseSystem;
    using Pact;
    using Pact.MasterData;
    using Utility.SaveData;

    public sealed class PactEncyclopediaEntry
    {
        public PactEncyclopediaEntry(string pactID, Patron patron, Rarity rarity, string conditionGroup)
        {
            this.PactID = pactID;
            this.Patron = patron;
            this.Rarity = rarity;
            // A null group becomes empty, which CompareEntries treats as an unconditional pact;
            // Create passes null for pacts that have no rows in the "Main" pool.
            this.ConditionGroup = conditionGroup ?? string.Empty;
        }

        public string PactID { get; }
        public Patron Patron { get; }
        public Rarity Rarity { get; }
        public string ConditionGroup { get; }
        public bool IsOtherRarity => this.Rarity is Rarity.Skip or Rarity.Num;
    }

    public sealed class PactEncyclopediaDataSource
    {
        /// <summary>
        /// An entry's index here is both its sort rank and the order of the rarity toggles; Skip is
        /// last and stands for every rarity NormalizeRarity does not keep.
        /// </summary>
        private static readonly Rarity[] RARITY_DISPLAY_ORDER =
        {
            Rarity.Common,
            Rarity.Uncommon,
            Rarity.Rare,
            Rarity.Epic,
            Rarity.Legendary,
            Rarity.Skip
        };
        private readonly PactMasterRepository _repository;
        private readonly List<PactEncyclopediaEntry> _registeredEntries;

        private PactEncyclopediaDataSource(PactMasterRepository repository, List<PactEncyclopediaEntry> registeredEntries)
        {
            this._repository = repository;
            this._registeredEntries = registeredEntries;
        }

        public IReadOnlyList<PactEncyclopediaEntry> RegisteredEntries
        {
            get { return this._registeredEntries; }
        }

        public static IReadOnlyList<Rarity> RarityDisplayOrder
        {
            get { return RARITY_DISPLAY_ORDER; }
        }

        /// <summary>
        /// Returns false with a null data source while PactMaster is not initialized; a missing
        /// save record or a null ID array yields a data source with no entries rather than a
        /// failure.
        /// </summary>
        public static bool TryCreate(out PactEncyclopediaDataSource dataSource)
        {
            dataSource = null;
            if (!PactMaster.IsInitialized)
            {
                return false;
            }

            var repository = PactMaster.GetRepository();
            var registeredIDs = new HashSet<string>(
                ZalraliaSaveDataAccessor.GetEncyclopediaData()?.pactIDs ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            dataSource = Create(repository, registeredIDs);
            return true;
        }

        public static PactEncyclopediaDataSource Create(PactMasterRepository repository, IEnumerable<string> registeredPactIDs)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            var conditionGroups = CreateConditionGroups(repository);
            var entries = new List<PactEncyclopediaEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pactID in registeredPactIDs ?? Array.Empty<string>())
            {
                // Skips, in order, blank IDs, IDs already taken (callers of the public Create may
                // pass duplicates), IDs the repository does not know and pacts whose patron
                // BuildContentPolicy excludes.
                if (string.IsNullOrWhiteSpace(pactID) || !seen.Add(pactID) ||
                    !repository.TryGetProperty(pactID, out var property) ||
                    !BuildContentPolicy.IsPatronIncluded(property.Patron))
                {
                    continue;
                }

                conditionGroups.TryGetValue(property.PactID, out var conditionGroup);
                entries.Add(new PactEncyclopediaEntry(property.PactID, property.Patron, property.Rarity, conditionGroup));
            }

            // Sorting once here is enough, because Filter's Where keeps the source order.
            entries.Sort(CompareEntries);
            return new PactEncyclopediaDataSource(repository, entries);
        }

        public IReadOnlyList<PactEncyclopediaEntry> Filter(IReadOnlyCollection<Patron> patrons, IReadOnlyCollection<Rarity> rarities)
        {
            // A null or empty selection on either axis matches nothing, so deselecting every
            // patron empties the list.
            if (patrons == null || rarities == null || patrons.Count == 0 || rarities.Count == 0)
            {
                return Array.Empty<PactEncyclopediaEntry>();
            }

            // A caller that passes a set has it reused; any other collection is copied once, so
            // each Contains below is a hash lookup.
            var patronSet = patrons as ISet<Patron> ?? new HashSet<Patron>(patrons);
            var raritySet = rarities as ISet<Rarity> ?? new HashSet<Rarity>(rarities);
            // Rarity is normalized before the lookup, so a pact whose rarity is Num is shown when
            // the Skip ("Other") toggle is selected.
            return this._registeredEntries
                .Where(entry => patronSet.Contains(entry.Patron) && raritySet.Contains(NormalizeRarity(entry.Rarity)))
                .ToArray();
        }

        public bool TryCreateCatalogSnapshot(string pactID, out PactDisplaySnapshot snapshot)
        {
            return PactDisplayService.TryCreateCatalogSnapshot(pactID, out snapshot);
        }

        public bool ContainsRegisteredPact(string pactID)
        {
            return this._registeredEntries.Any(entry => string.Equals(entry.PactID, pactID, StringComparison.Ordinal));
        }

        private static Dictionary<string, string> CreateConditionGroups(PactMasterRepository repository)
        {
            var groups = repository.GetPoolContents("Main")
                .GroupBy(content => content.PactID, StringComparer.Ordinal);
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var group in groups)
            {
                var conditions = group
                    .Select(content => content.RequiredPerkID?.Trim() ?? string.Empty)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(condition => condition, StringComparer.Ordinal)
                    .ToArray();
                result[group.Key] = conditions.Contains(string.Empty)
                    ? string.Empty
                    : string.Join("\u001F", conditions);
            }

            return result;
        }

        private static int CompareEntries(PactEncyclopediaEntry left, PactEncyclopediaEntry right)
        {
            // Order is patron enum value, then rarity rank, then unconditional before conditional
            // (false compares below true), then condition group text, then pact ID. Example: two
            // Common pacts of one patron with groups "" and "p1" put the empty one first.
            var comparison = ((int)left.Patron).CompareTo((int)right.Patron);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = GetRarityRank(left.Rarity).CompareTo(GetRarityRank(right.Rarity));
            if (comparison != 0)
            {
                return comparison;
            }

            var leftConditional = !string.IsNullOrEmpty(left.ConditionGroup);
            var rightConditional = !string.IsNullOrEmpty(right.ConditionGroup);
            comparison = leftConditional.CompareTo(rightConditional);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = string.Compare(left.ConditionGroup, right.ConditionGroup, StringComparison.Ordinal);
            return comparison == 0
                ? string.Compare(left.PactID, right.PactID, StringComparison.Ordinal)
                : comparison;
        }

        /// <summary>
        /// Ranks by the normalized rarity: Common 0 through Legendary 4, and every other value 5
        /// (Skip).
        /// </summary>
        public static int GetRarityRank(Rarity rarity)
        {
            for (var index = 0; index < RARITY_DISPLAY_ORDER.Length; index += 1)
            {
                if (RARITY_DISPLAY_ORDER[index] == NormalizeRarity(rarity))
                {
                    return index;
                }
            }

            return RARITY_DISPLAY_ORDER.Length - 1;
        }

        public static Rarity NormalizeRarity(Rarity rarity)
        {
            return rarity == Rarity.Common || rarity == Rarity.Uncommon || rarity == Rarity.Rare || rarity == Rarity.Epic || rarity == Rarity.Legendary
                ? rarity
                : Rarity.Skip;
        }
    }
}
