/*
 * Builds a snapshot for the item encyclopedia and filters it by price tag. TryCreate reads the
 * item catalog from ItemDB and the registered IDs from save data. It keeps only Resource items
 * whose ID is registered, turns each into an entry with three price slots from either the initial
 * or the runtime tag fields, and sorts the entries by ID. Filter returns the entries where any
 * slot's tag is selected, and an empty selection returns nothing. CreateDefaultTagSelection
 * supplies the starting selection: "All", the Gehenna patron's tag, and the tags of the saved
 * patrons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Items;
using Utility.SaveData;

#nullable enable

namespace UI.Encyclopedia
{
    /// <summary>
    /// 表示に必要な価格スロット。UnityObjectを保持しない軽量DTO。
    /// </summary>
    public readonly struct ItemEncyclopediaPriceSlot
    {
        public ItemEncyclopediaPriceSlot(string tagID, int count)
        {
            // A blank tag becomes "None" so that untagged slots match the "None" filter button,
            // and negative counts clamp to zero; for example, (" ", -2) becomes ("None", 0).
            TagID = string.IsNullOrWhiteSpace(tagID) ? "None" : tagID;
            Count = count < 0 ? 0 : count;
        }

        public string TagID { get; }

        public int Count { get; }
    }

    /// <summary>
    /// アイテム1件の表示データ。表示対象Resourceと価格ツリーに必要な値だけを保持する。
    /// </summary>
    public sealed class ItemEncyclopediaEntry
    {
        public ItemEncyclopediaEntry(
            string itemID,
            IReadOnlyList<ItemEncyclopediaPriceSlot> priceSlots)
        {
            ItemID = itemID ?? throw new ArgumentNullException(nameof(itemID));
            PriceSlots = priceSlots ?? throw new ArgumentNullException(nameof(priceSlots));
        }

        public string ItemID { get; }

        public IReadOnlyList<ItemEncyclopediaPriceSlot> PriceSlots { get; }

        /// <summary>
        /// This is an OR match: one slot with a selected tag is enough, and a null or empty
        /// selection never matches.
        /// </summary>
        public bool MatchesAny(ISet<string>? selectedTagIDs)
        {
            if (selectedTagIDs == null || selectedTagIDs.Count == 0)
            {
                return false;
            }

            foreach (ItemEncyclopediaPriceSlot priceSlot in PriceSlots)
            {
                if (selectedTagIDs.Contains(priceSlot.TagID))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// 図鑑表示用の不変スナップショット。登録済みのResourceだけを
    /// 価格データ付きで保持する。
    /// </summary>
    public sealed class ItemEncyclopediaDataSource
    {
        private readonly List<ItemEncyclopediaEntry> _registeredEntries;

        private ItemEncyclopediaDataSource(
            List<ItemEncyclopediaEntry> registeredEntries)
        {
            _registeredEntries = registeredEntries;
        }

        public IReadOnlyList<ItemEncyclopediaEntry> RegisteredEntries => _registeredEntries;

        public static bool TryCreate(
            bool useRuntimeValues,
            out ItemEncyclopediaDataSource? dataSource)
        {
            dataSource = null;
            IReadOnlyList<Item> itemCatalog = ItemDB.GetAll();
            // An empty catalog is the only failure; missing save data just means no IDs are
            // registered, giving success with an empty list.
            if (itemCatalog.Count == 0)
            {
                return false;
            }

            EncyclopediaSaveDataV1? encyclopediaData =
                ZalraliaSaveDataAccessor.GetEncyclopediaData();
            string[] registeredItemIDs = encyclopediaData?.itemIDs
                ?? Array.Empty<string>();
            // Ordinal comparison means IDs must match case for case, so "Iron" and "iron" count as
            // different items.
            HashSet<string> registeredIDs = new(
                registeredItemIDs,
                StringComparer.Ordinal);
            // An ordinal sort keeps the order culture-independent; uppercase sorts before
            // lowercase, so "Zinc" comes before "apple".
            List<ItemEncyclopediaEntry> registeredEntries = itemCatalog
                .Where(item => IsRegisteredResource(item, registeredIDs))
                .Select(item => CreateEntry(item, useRuntimeValues))
                .OrderBy(entry => entry.ItemID, StringComparer.Ordinal)
                .ToList();
            dataSource = new ItemEncyclopediaDataSource(registeredEntries);
            return true;
        }

        public IReadOnlyList<ItemEncyclopediaEntry> Filter(
            IReadOnlyCollection<string>? selectedTagIDs)
        {
            if (selectedTagIDs == null || selectedTagIDs.Count == 0)
            {
                return Array.Empty<ItemEncyclopediaEntry>();
            }

            // A selection that is already a set is used as is; the filter controller's HashSet
            // takes this path, so nothing is copied.
            ISet<string> selected = selectedTagIDs as ISet<string>
                ?? new HashSet<string>(selectedTagIDs, StringComparer.Ordinal);
            // ToArray fixes the result, so later selection changes do not alter a list already
            // handed to the grid.
            return _registeredEntries.Where(entry => entry.MatchesAny(selected)).ToArray();
        }

        public static IReadOnlyCollection<string> CreateDefaultTagSelection()
        {
            return CreateDefaultTagSelection(
                ZalraliaSaveDataAccessor.GetPatrons());
        }

        public static IReadOnlyCollection<string> CreateDefaultTagSelection(
            IEnumerable<Patron> selectedPatrons)
        {
            // "All" is always part of the default selection.
            HashSet<string> selected = new(StringComparer.Ordinal)
            {
                "All",
            };
            // The Gehenna tag is added regardless of the saved patrons; the set collapses
            // duplicates if a saved patron maps to the same tag.
            AddPatronTag(Patron.Gehenna, selected);
            // A null patron sequence is treated as no patrons.
            foreach (Patron patron in selectedPatrons ?? Array.Empty<Patron>())
            {
                AddPatronTag(patron, selected);
            }
            return selected;
        }

        public static ItemEncyclopediaEntry CreateEntry(
            Item item,
            bool useRuntimeValues)
        {
            // Unity's null check also rejects a destroyed Item, not just a null reference.
            if (!item)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return new ItemEncyclopediaEntry(
                item.itemID,
                CreatePriceSlots(item, useRuntimeValues));
        }

        public static bool IsRegisteredResource(
            Item? item,
            ISet<string>? registeredIDs)
        {
            // This is false for null or destroyed items, non-Resource types, or a null registry,
            // so a missing registry registers nothing.
            return item
                && item.type == Item.Type.Resource
                && registeredIDs != null
                && registeredIDs.Contains(item.itemID);
        }

        private static IReadOnlyList<ItemEncyclopediaPriceSlot> CreatePriceSlots(
            Item item,
            bool useRuntimeValues)
        {
            // Both branches always yield exactly three slots, in tag1, tag2, tag3 order.
            if (!useRuntimeValues)
            {
                return new[]
                {
                    new ItemEncyclopediaPriceSlot(item.tag1Initial, item.tag1CountInitial),
                    new ItemEncyclopediaPriceSlot(item.tag2Initial, item.tag2CountInitial),
                    new ItemEncyclopediaPriceSlot(item.tag3Initial, item.tag3CountInitial),
                };
            }

            return new[]
            {
                new ItemEncyclopediaPriceSlot(item.tag1Runtime, item.tag1CountRuntime),
                new ItemEncyclopediaPriceSlot(item.tag2Runtime, item.tag2CountRuntime),
                new ItemEncyclopediaPriceSlot(item.tag3Runtime, item.tag3CountRuntime),
            };
        }

        private static void AddPatronTag(
            Patron patron,
            ISet<string> destination)
        {
            // Undefined is skipped, and a patron with no entry in Patrons.TAG contributes no tag.
            if (patron == Patron.Undefined)
            {
                return;
            }

            if (Patrons.TAG.TryGetValue(patron, out string? tagID))
            {
                _ = destination.Add(tagID);
            }
        }
    }
}
