/*
 * Serializable record of encyclopedia registrations as eight string ID arrays, one per category.
 * The static helpers build new instances and do not write to their inputs. Canonicalize drops
 * blank IDs, trims, removes ordinal duplicates and sorts ordinally. Merge and Intersect
 * canonicalize both sides first, then combine each category pairwise. GetRegistrationCount counts
 * the canonical form, so duplicates and blank entries are never counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>図鑑の登録状況。カテゴリごとに正規化したIDの配列で保持する。</summary>
    [Serializable]
    [Preserve]
    public sealed class EncyclopediaSaveDataV1
    {
        /// <summary>
        /// Fields start as empty arrays; the helpers also treat a null array as empty, so a null
        /// field yields an empty category.
        /// </summary>
        public string[] pactIDs = Array.Empty<string>();
        public string[] famCatalystItemIDs = Array.Empty<string>();
        public string[] itemIDs = Array.Empty<string>();
        public string[] buffTagIDs = Array.Empty<string>();
        public string[] biomeIDs = Array.Empty<string>();
        public string[] uniqueObjectIDs = Array.Empty<string>();
        public string[] harvestableTypeIDs = Array.Empty<string>();
        public string[] taxEffectIDs = Array.Empty<string>();

        /// <summary>
        /// Clone copies each array as is, without canonicalizing it; a null array becomes an empty
        /// one.
        /// </summary>
        public EncyclopediaSaveDataV1 Clone() => new EncyclopediaSaveDataV1
        {
            pactIDs = CloneArray(pactIDs),
            famCatalystItemIDs = CloneArray(famCatalystItemIDs),
            itemIDs = CloneArray(itemIDs),
            buffTagIDs = CloneArray(buffTagIDs),
            biomeIDs = CloneArray(biomeIDs),
            uniqueObjectIDs = CloneArray(uniqueObjectIDs),
            harvestableTypeIDs = CloneArray(harvestableTypeIDs),
            taxEffectIDs = CloneArray(taxEffectIDs),
        };

        /// <summary>空白IDを除き、重複を除いて序数順に並べた複製を返す。</summary>
        internal static EncyclopediaSaveDataV1 Canonicalize(EncyclopediaSaveDataV1 source)
        {
            // A null source yields an instance with all eight categories empty.
            if (source == null) source = new EncyclopediaSaveDataV1();
            return new EncyclopediaSaveDataV1
            {
                pactIDs = CanonicalizeIDs(source.pactIDs),
                famCatalystItemIDs = CanonicalizeIDs(source.famCatalystItemIDs),
                itemIDs = CanonicalizeIDs(source.itemIDs),
                buffTagIDs = CanonicalizeIDs(source.buffTagIDs),
                biomeIDs = CanonicalizeIDs(source.biomeIDs),
                uniqueObjectIDs = CanonicalizeIDs(source.uniqueObjectIDs),
                harvestableTypeIDs = CanonicalizeIDs(source.harvestableTypeIDs),
                taxEffectIDs = CanonicalizeIDs(source.taxEffectIDs),
            };
        }

        /// <summary>両方の登録内容を合わせる。</summary>
        internal static EncyclopediaSaveDataV1 Merge(
            EncyclopediaSaveDataV1 current, EncyclopediaSaveDataV1 additions)
        {
            // Example: current pactIDs {"b", " a"} and additions {"a", "c"} canonicalize to {"a",
            // "b"} and {"a", "c"}, and the union is {"a", "b", "c"}.
            current = Canonicalize(current);
            additions = Canonicalize(additions);
            return new EncyclopediaSaveDataV1
            {
                pactIDs = Union(current.pactIDs, additions.pactIDs),
                famCatalystItemIDs = Union(current.famCatalystItemIDs, additions.famCatalystItemIDs),
                itemIDs = Union(current.itemIDs, additions.itemIDs),
                buffTagIDs = Union(current.buffTagIDs, additions.buffTagIDs),
                biomeIDs = Union(current.biomeIDs, additions.biomeIDs),
                uniqueObjectIDs = Union(current.uniqueObjectIDs, additions.uniqueObjectIDs),
                harvestableTypeIDs = Union(current.harvestableTypeIDs, additions.harvestableTypeIDs),
                taxEffectIDs = Union(current.taxEffectIDs, additions.taxEffectIDs),
            };
        }

        /// <summary>有効な図鑑全体集合に含まれる登録だけを残す。</summary>
        internal static EncyclopediaSaveDataV1 Intersect(
            EncyclopediaSaveDataV1 current, EncyclopediaSaveDataV1 activeCatalog)
        {
            // Example: current itemIDs {"a", "x"} with catalog {"a", "b"} gives {"a"}; a category
            // empty in the catalog becomes empty in the result.
            current = Canonicalize(current);
            activeCatalog = Canonicalize(activeCatalog);
            return new EncyclopediaSaveDataV1
            {
                pactIDs = Intersect(current.pactIDs, activeCatalog.pactIDs),
                famCatalystItemIDs = Intersect(current.famCatalystItemIDs, activeCatalog.famCatalystItemIDs),
                itemIDs = Intersect(current.itemIDs, activeCatalog.itemIDs),
                buffTagIDs = Intersect(current.buffTagIDs, activeCatalog.buffTagIDs),
                biomeIDs = Intersect(current.biomeIDs, activeCatalog.biomeIDs),
                uniqueObjectIDs = Intersect(current.uniqueObjectIDs, activeCatalog.uniqueObjectIDs),
                harvestableTypeIDs = Intersect(current.harvestableTypeIDs, activeCatalog.harvestableTypeIDs),
                taxEffectIDs = Intersect(current.taxEffectIDs, activeCatalog.taxEffectIDs),
            };
        }

        public int GetRegistrationCount()
        {
            // Counting the canonical copy means {"a", "a ", " "} counts as 1: the blank entry is
            // dropped and the trimmed "a " merges with "a".
            var canonical = Canonicalize(this);
            return canonical.pactIDs.Length
                + canonical.famCatalystItemIDs.Length
                + canonical.itemIDs.Length
                + canonical.buffTagIDs.Length
                + canonical.biomeIDs.Length
                + canonical.uniqueObjectIDs.Length
                + canonical.harvestableTypeIDs.Length
                + canonical.taxEffectIDs.Length;
        }

        /// <summary>
        /// Trim runs before Distinct, so IDs differing only by outer whitespace merge; comparison
        /// stays case-sensitive, so "A" and "a" both remain.
        /// </summary>
        private static string[] CanonicalizeIDs(IEnumerable<string> values)
            => (values ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();

        /// <summary>
        /// Neither side is null-checked here; the callers pass arrays that Canonicalize has already
        /// produced.
        /// </summary>
        private static string[] Union(IEnumerable<string> left, IEnumerable<string> right)
            => CanonicalizeIDs(left.Concat(right));

        private static string[] Intersect(IEnumerable<string> left, IEnumerable<string> right)
        {
            // The allowed set holds the right-hand IDs as given, without trimming; left IDs not
            // found in it are dropped, and the rest are canonicalized again.
            var allowed = new HashSet<string>(right, StringComparer.Ordinal);
            return CanonicalizeIDs(left.Where(allowed.Contains));
        }

        /// <summary>
        /// A null source gives an empty array, so a clone never holds null arrays.
        /// </summary>
        private static string[] CloneArray(string[] source)
            => source != null ? (string[])source.Clone() : Array.Empty<string>();
    }
}
