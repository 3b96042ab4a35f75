/*
 * Builds localized demand and reward description text. Each FormatX method maps its placeholder
 * tokens to display names and invariant-formatted counts, then hands them to Format. Format loads
 * the localized template for the key, swaps in each token, and resolves table links last. The
 * Resolve helpers turn IDs and enums into localized names, falling back to empty text or the raw
 * ID.
 */
using System.Collections.Generic;
using Items.Tag;
using Utility.Localization;
using Utility.StringFormatter;

namespace Items.IDemands
{
    public static class DemandDescriptionFormatter
    {
        /// <summary>
        /// Public message keys that the demand classes use as their default description keys.
        /// </summary>
        public const string CountItemKey = "DemandCountItem";
        public const string CountTributeKey = "DemandCountTribute";
        public const string DeliveryCountKey = "DemandDeliveryCount";
        public const string StockCheckKey = "DemandStockCheck";
        public const string FamStockKey = "DemandFamStock";
        public const string CraftTimesKey = "DemandCraftTimes";

        /// <summary>
        /// Literal tokens searched for in the localized template and replaced as plain substrings.
        /// </summary>
        private const string PortalTargetName = "<portal_target_name>";
        private const string ItemTargetName = "<item_target_name>";
        private const string CountTribute = "<count_tribute>";
        private const string TributeTargetName = "<tribute_target_name>";
        private const string DeliverTargetName = "<deliver_target_name>";
        private const string CountGoal = "<count_goal>";
        private const string StockCheckTarget = "<stock_check_target>";
        private const string FamStockTarget = "<fam_stock_target>";
        private const string CraftTargetName = "<craft_target_name>";
        private const string CountCraftedTimes = "<count_crafted_times>";

        public static string FormatItemCount(string itemID, int count, string descriptionKey,
            string portalTargetName = null)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { PortalTargetName, portalTargetName ?? LocalizedTextGetter.GetMapObjectData("Portal") },
                { ItemTargetName, ResolveValueName(itemID) },
                { CountTribute, FormatExactCount(count) }
            });
        }

        public static string FormatTribute(string targetID, int count, string descriptionKey)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { TributeTargetName, ResolveValueName(targetID) },
                { CountTribute, FormatExactCount(count) }
            });
        }

        public static string FormatDeliveryCount(string itemID, int count, string descriptionKey)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { DeliverTargetName, ResolveValueName(itemID) },
                { CountGoal, FormatExactCount(count) }
            });
        }

        public static string FormatStockCheck(string targetID, int count, string descriptionKey)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { StockCheckTarget, ResolveValueName(targetID) },
                { CountGoal, FormatExactCount(count) }
            });
        }

        public static string FormatFamStock(string targetID, int count, string descriptionKey)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { FamStockTarget, ResolveValueName(targetID) },
                { CountGoal, FormatExactCount(count) }
            });
        }

        public static string FormatCraftTimes(string targetID, int count, string descriptionKey)
        {
            return Format(descriptionKey, new Dictionary<string, string>
            {
                { CraftTargetName, ResolveValueName(targetID) },
                { CountCraftedTimes, FormatExactCount(count) }
            });
        }

        private static string FormatExactCount(int count)
        {
            // Invariant culture keeps counts free of locale grouping, so 1000 always prints as
            // "1000".
            return count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Format(string descriptionKey, IReadOnlyDictionary<string, string> replacements)
        {
            // A blank key skips the lookup entirely and yields empty text.
            if (string.IsNullOrWhiteSpace(descriptionKey)) return string.Empty;

            var description = LocalizedTextGetter.GetMessageData(descriptionKey);
            // With no replacements the template is returned with only its links resolved.
            if (replacements == null) return TableLinkReplacer.ReplaceAllLinks(description);

            // A null value erases its token. Tokens missing from the template are ignored, and
            // template tokens with no entry stay as literal text.
            foreach (var (key, value) in replacements)
                description = description.Replace(key, value ?? string.Empty);

            // Links are resolved after substitution, so any link text inside the inserted names is
            // processed too.
            return TableLinkReplacer.ReplaceAllLinks(description);
        }

        public static string ResolveValueName(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;
            // Item names are checked before tag names, so an ID that is both resolves as an item;
            // unknown IDs are shown as-is.
            if (ItemParamGetter.HasItem(id)) return LocalizedTextGetter.GetItemData(id);

            if (TagDB.GetAllID().Contains(id)) return LocalizedTextGetter.GetTagData(id);

            return id;
        }

        public static string ResolveCrafterName(Craft.CrafterKind crafterKind)
        {
            // Undefined and Num are not real crafters and produce empty text.
            if (crafterKind == Craft.CrafterKind.Undefined || crafterKind == Craft.CrafterKind.Num)
                return string.Empty;

            return LocalizedTextGetter.GetCharacterData(crafterKind);
        }

        public static string ResolvePatronName(BaseSystem.Patron patron)
        {
            // Undefined maps to empty text; every other patron gets its localized name.
            return patron == BaseSystem.Patron.Undefined
                ? string.Empty
                : LocalizedTextGetter.GetPatronName(patron);
        }
    }
}
