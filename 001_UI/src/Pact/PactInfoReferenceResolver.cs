/*
 * Turns link markup in description text, and recipe display values, into PactInfoReference values.
 * Resolve scans for <link=ID> tags and strips surrounding quotes from each ID. It keeps the ID
 * only if TryResolveKind finds it in exactly one catalog: the pact repository, tag IDs, item IDs,
 * Patron names or configured harvestable types. TryCreateRecipeValueReference needs no lookup
 * because the recipe value already carries its type.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BaseSystem;
using Harvestable;
using Items;
using Items.Craft;
using Items.Tag;
using Map;
using Map.GridManagerHelpers;
using Pact.MasterData;
using Utage;

namespace Pact
{
    public static class PactInfoReferenceResolver
    {
        /// <summary>
        /// The ID runs up to the first '&gt;' and may not contain '&lt;', so &lt;link="Wood"&gt;
        /// captures "Wood" with its quotes, which are trimmed afterwards.
        /// </summary>
        private static readonly Regex LINK_PATTERN = new Regex("<link=(?<id>[^<>]+)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static IReadOnlyList<PactInfoReference> Resolve(string descriptionText, PactMasterRepository repository)
        {
            if (string.IsNullOrEmpty(descriptionText))
            {
                return Array.Empty<PactInfoReference>();
            }

            var references = new List<PactInfoReference>();
            var unique = new HashSet<PactInfoReference>();
            var matches = LINK_PATTERN.Matches(descriptionText);

            foreach (Match match in matches)
            {
                var stableID = match.Groups["id"].Value.Trim('"', '\'');
                if (!TryResolveKind(stableID, repository, out var kind))
                {
                    continue;
                }

                var reference = new PactInfoReference(kind, stableID, match.Index);
                // A repeated link keeps the position of its first match, and later occurrences are
                // dropped.
                if (unique.Add(reference))
                {
                    references.Add(reference);
                }
            }

            return references;
        }

        public static bool TryCreateRecipeValueReference(RecipeDisplayValuePresentation value, int sourceIndex, out PactInfoReference reference)
        {
            reference = default;

            // The key "None" is treated like a missing key, so such slots produce no reference.
            if (value == null || string.IsNullOrWhiteSpace(value.Key) || value.Key == "None")
            {
                return false;
            }

            // Items listed in either FAM list become Fam references, the same rule TryResolveKind
            // applies, and any other value type throws.
            var kind = value.Type switch
            {
                RecipeValueType.Item => ItemIDs.FAM.Contains(value.Key) || ItemIDs.FACTORY_FAM.Contains(value.Key)
                    ? PactInfoReferenceKind.Fam
                    : PactInfoReferenceKind.Item,
                RecipeValueType.Tag => PactInfoReferenceKind.Tag,
                _ => throw new ArgumentOutOfRangeException(nameof(value.Type), value.Type, "Unknown recipe value type."),
            };

            reference = new PactInfoReference(kind, value.Key, sourceIndex, PactInfoReferenceSource.RecipeValue);
            return true;
        }

        private static bool TryResolveKind(string stableID, PactMasterRepository repository, out PactInfoReferenceKind kind)
        {
            // Every catalog is checked and each hit overwrites kind, so kind ends as the last
            // match, but the result is accepted only when matchCount is exactly 1. An ID present
            // in both TagDB and ItemDB gives 2 and is skipped as ambiguous, and an ID found
            // nowhere gives 0.
            kind = PactInfoReferenceKind.Pact;
            var matchCount = 0;

            if (repository?.TryGetProperty(stableID, out _) == true)
            {
                kind = PactInfoReferenceKind.Pact;
                matchCount++;
            }

            if (TagDB.GetAllID().Contains(stableID))
            {
                kind = PactInfoReferenceKind.Tag;
                matchCount++;
            }

            if (ItemDB.GetAllID().Contains(stableID))
            {
                kind = ItemIDs.FAM.Contains(stableID) || ItemIDs.FACTORY_FAM.Contains(stableID)
                    ? PactInfoReferenceKind.Fam
                    : PactInfoReferenceKind.Item;
                matchCount++;
            }

            if (Enum.TryParse(stableID, out Patron patron) && patron != Patron.Undefined)
            {
                kind = PactInfoReferenceKind.Patron;
                matchCount++;
            }

            // A harvestable type name counts only when the database instance exists and has a
            // config for that type.
            if (Enum.TryParse(stableID, out HarvestableType harvestableType) && HarvestableDB.Instance?.Configs?.ContainsKey(harvestableType) == true)
            {
                kind = PactInfoReferenceKind.Harvestable;
                matchCount++;
            }

            return matchCount == 1;
        }
    }
}
