/*
 * Builds the trade master data from five CSV text assets loaded through the addressable loader:
 * one table of count-based demands and four trade tables, for pact, recipe, fam and tag rewards.
 * All four trade tables feed a single property list, and each also feeds its own reward list. The
 * calls run in a fixed order: load everything, parse, cross-check IDs against the item, tag and
 * recipe databases, resolve demand references into concrete demand objects, then check recipe
 * crafters. Any bad cell, missing header, unknown ID or broken rule throws, so no repository is
 * built from partial data. TradeObjectMasterCsvTable does the line and cell splitting that every
 * parse step uses.
 */
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams;
using Items;
using Items.Craft;
using Items.Tag;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class TradeObjectMasterCsvLoader
    {
        /// <summary>
        /// These defaults are also the table names used in error messages and header checks, so
        /// errors keep these labels even when a caller passes other addresses.
        /// </summary>
        private const string DefaultDemandCountsAddress = "DemandCounts";
        private const string DefaultTradePactAddress = "TradePact";
        private const string DefaultTradeRecipeAddress = "TradeRecipe";
        private const string DefaultTradeFamAddress = "TradeFam";
        private const string DefaultTradeTagAddress = "TradeTag";

        /// <summary>
        /// Headers every trade table must have; the two demand slot pairs match the two-pass loop
        /// in ParseTradeProperty.
        /// </summary>
        private static readonly string[] CommonTradeHeaders =
        {
            "TradeID",
            "Rarity",
            "Patron",
            "DemandType0",
            "DemandID0",
            "DemandType1",
            "DemandID1",
        };

        /// <summary>
        /// The assets are awaited one after another, and the first missing one throws before any
        /// parsing starts.
        /// </summary>
        public static async UniTask<TradeObjectMasterRepository> LoadAsync(
            string demandCountsAddress = DefaultDemandCountsAddress,
            string tradePactAddress = DefaultTradePactAddress,
            string tradeRecipeAddress = DefaultTradeRecipeAddress,
            string tradeFamAddress = DefaultTradeFamAddress,
            string tradeTagAddress = DefaultTradeTagAddress)
        {
            TextAsset demandCountsCsv = await LoadCsvAsync(demandCountsAddress);
            TextAsset tradePactCsv = await LoadCsvAsync(tradePactAddress);
            TextAsset tradeRecipeCsv = await LoadCsvAsync(tradeRecipeAddress);
            TextAsset tradeFamCsv = await LoadCsvAsync(tradeFamAddress);
            TextAsset tradeTagCsv = await LoadCsvAsync(tradeTagAddress);

            // ParseDemandCounts is a lazy iterator, so even its header check waits for
            // enumeration; ToList runs it here so errors surface now and later passes do not parse
            // again.
            List<TradeCountsDemandDefinition> countDemands = ParseDemandCounts(demandCountsCsv.text).ToList();
            // One shared property list collects rows from all four trade tables, so the TradeID
            // uniqueness check in Validate covers every table together.
            List<TradeObjectPropertyDefinition> properties = new();
            List<TradePactRewardDefinition> pactRewards = new();
            List<TradeRecipeRewardDefinition> recipeRewards = new();
            List<TradeValueCountRewardDefinition> famRewards = new();
            List<TradeValueCountRewardDefinition> tagRewards = new();

            ParseTradePact(tradePactCsv.text, properties, pactRewards);
            ParseTradeRecipe(tradeRecipeCsv.text, properties, recipeRewards);
            ParseTradeValueCount(tradeFamCsv.text, DefaultTradeFamAddress, TradeObjectType.TradeFam, properties, famRewards);
            ParseTradeValueCount(tradeTagCsv.text, DefaultTradeTagAddress, TradeObjectType.TradeTag, properties, tagRewards);

            // Validate must run before ResolveDemands and ValidateRecipeReplacementCrafters,
            // because both build dictionaries keyed by IDs that Validate has already proven
            // unique. Without it, a duplicate would throw a less clear dictionary error.
            Validate(properties, countDemands, recipeRewards, famRewards, tagRewards);

            List<(string TradeID, TradeDemandDefinition Demand)> resolvedDemands = ResolveDemands(properties, countDemands);
            // Needs the resolved demands, because a recipe demand's crafter is only known after
            // the recipe is looked up.
            ValidateRecipeReplacementCrafters(properties, recipeRewards, resolvedDemands);

            return new TradeObjectMasterRepository(
                properties,
                resolvedDemands,
                pactRewards,
                recipeRewards,
                famRewards,
                tagRewards);
        }

        /// <summary>
        /// Turns a null load result into an exception naming the address.
        /// </summary>
        private static async UniTask<TextAsset> LoadCsvAsync(string address)
        {
            TextAsset csv = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);
            if (csv is null)
            {
                throw new InvalidOperationException($"[TradeObjectMasterCsvLoader] CSV not found: {address}");
            }

            return csv;
        }

        /// <summary>
        /// Produces one counts demand for each row not marked skip. Every column is required, and
        /// Count must be above zero.
        /// </summary>
        private static IEnumerable<TradeCountsDemandDefinition> ParseDemandCounts(string csvText)
        {
            TradeObjectMasterCsvTable table = TradeObjectMasterCsvTable.Parse(csvText, DefaultDemandCountsAddress);
            table.RequireHeaders("DemandID", "DemandType", "TargetKind", "TargetID", "Count");

            foreach (string[] row in table.Rows)
            {
                // A row is dropped when its skip cell is "x" in any case. A table without a skip
                // column skips nothing, because Get returns empty.
                if (table.IsSkipped(row)) continue;

                // Arguments are evaluated left to right, so when several cells in a row are bad,
                // the first failing column is the one reported.
                yield return new TradeCountsDemandDefinition(
                    ReadRequired(table, row, "DemandID"),
                    ParseDemandType(ReadRequired(table, row, "DemandType"), "DemandCounts.DemandType"),
                    ParseEnum<TradeDemandTargetKind>(ReadRequired(table, row, "TargetKind"), "DemandCounts.TargetKind"),
                    ReadRequired(table, row, "TargetID"),
                    ParsePositiveInt(ReadRequired(table, row, "Count"), "DemandCounts.Count"));
            }
        }

        /// <summary>
        /// Each non-skipped row adds a property and a pact reward tied by the same TradeID.
        /// RewardPactID only has to be non-empty.
        /// </summary>
        private static void ParseTradePact(string csvText,
            ICollection<TradeObjectPropertyDefinition> properties,
            ICollection<TradePactRewardDefinition> rewards)
        {
            TradeObjectMasterCsvTable table = TradeObjectMasterCsvTable.Parse(csvText, DefaultTradePactAddress);
            RequireTradeHeaders(table, "RewardPactID");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row)) continue;

                TradeObjectPropertyDefinition property = ParseTradeProperty(table, row, DefaultTradePactAddress,
                    TradeObjectType.TradePact);
                properties.Add(property);
                rewards.Add(new TradePactRewardDefinition(
                    property.TradeID,
                    ReadRequired(table, row, "RewardPactID")));
            }
        }

        /// <summary>
        /// Same pairing as the pact table. The recipe ID is checked against RecipeDatabase later,
        /// in Validate.
        /// </summary>
        private static void ParseTradeRecipe(string csvText,
            ICollection<TradeObjectPropertyDefinition> properties,
            ICollection<TradeRecipeRewardDefinition> rewards)
        {
            TradeObjectMasterCsvTable table = TradeObjectMasterCsvTable.Parse(csvText, DefaultTradeRecipeAddress);
            RequireTradeHeaders(table, "RewardRecipeID");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row)) continue;

                TradeObjectPropertyDefinition property = ParseTradeProperty(table, row, DefaultTradeRecipeAddress,
                    TradeObjectType.TradeRecipe);
                properties.Add(property);
                rewards.Add(new TradeRecipeRewardDefinition(
                    property.TradeID,
                    ReadRequired(table, row, "RewardRecipeID")));
            }
        }

        /// <summary>
        /// Shared by the fam and tag tables; tradeType tags each property with its source.
        /// RewardCount must be a positive int, so "0" or "-1" throws.
        /// </summary>
        private static void ParseTradeValueCount(string csvText,
            string tableName,
            TradeObjectType tradeType,
            ICollection<TradeObjectPropertyDefinition> properties,
            ICollection<TradeValueCountRewardDefinition> rewards)
        {
            TradeObjectMasterCsvTable table = TradeObjectMasterCsvTable.Parse(csvText, tableName);
            RequireTradeHeaders(table, "RewardID", "RewardCount");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row)) continue;

                TradeObjectPropertyDefinition property = ParseTradeProperty(table, row, tableName, tradeType);
                properties.Add(property);
                rewards.Add(new TradeValueCountRewardDefinition(
                    property.TradeID,
                    ReadRequired(table, row, "RewardID"),
                    ParsePositiveInt(ReadRequired(table, row, "RewardCount"), $"{tableName}.RewardCount")));
            }
        }

        /// <summary>
        /// For example, the fam table must have nine headers: the seven common ones plus RewardID
        /// and RewardCount.
        /// </summary>
        private static void RequireTradeHeaders(TradeObjectMasterCsvTable table, params string[] rewardHeaders)
        {
            table.RequireHeaders(CommonTradeHeaders.Concat(rewardHeaders).ToArray());
        }

        /// <summary>
        /// Checks run in this order: rarity, patron, demand slots, duplicate demands, and TradeID
        /// last. A row with a bad Rarity and an empty TradeID therefore reports the Rarity error.
        /// </summary>
        private static TradeObjectPropertyDefinition ParseTradeProperty(TradeObjectMasterCsvTable table,
            string[] row,
            string tableName,
            TradeObjectType tradeType)
        {
            Rarity rarity = ParseEnum<Rarity>(ReadRequired(table, row, "Rarity"), $"{tableName}.Rarity");
            // Num and Skip parse as valid enum names but are not accepted as a trade rarity.
            if (rarity is Rarity.Num or Rarity.Skip)
            {
                throw new InvalidOperationException($"{tableName}.Rarity must be a spawnable Rarity: {rarity}");
            }

            Patron patron = ParseEnum<Patron>(ReadRequired(table, row, "Patron"), $"{tableName}.Patron");
            if (patron == Patron.Undefined)
            {
                throw new InvalidOperationException($"{tableName}.Patron cannot be Undefined.");
            }

            // Get is used here instead of ReadRequired because a fully blank slot is allowed, so a
            // trade can have zero, one or two demand references.
            List<TradeDemandReferenceDefinition> demandReferences = new(capacity: 2);
            for (int i = 0; i < 2; i++)
            {
                string demandType = table.Get(row, $"DemandType{i}");
                string demandID = table.Get(row, $"DemandID{i}");
                bool hasType = !string.IsNullOrWhiteSpace(demandType);
                bool hasID = !string.IsNullOrWhiteSpace(demandID);
                if (!hasType && !hasID) continue;

                // A slot with only a type or only an ID throws. A slot with both blank is skipped
                // above.
                if (!hasType || !hasID)
                {
                    throw new InvalidOperationException(
                        $"{tableName}.DemandType{i} and DemandID{i} must be set together.");
                }

                // Slots must fill from the front. Blank slot 0 with slot 1 set to Counts/D1 throws
                // here instead of giving a one-element list.
                if (i == 1 && demandReferences.Count == 0)
                {
                    throw new InvalidOperationException($"{tableName}.Demand slot 1 requires slot 0.");
                }

                demandReferences.Add(new TradeDemandReferenceDefinition(
                    ParseEnum<TradeDemandKind>(demandType, $"{tableName}.DemandType{i}"),
                    demandID));
            }

            // Only an exact (kind, ID) match counts as a duplicate. Counts/D1 in both slots
            // throws, but Counts/X with Recipe/X passes.
            bool hasDuplicateDemand = demandReferences
                .GroupBy(reference => (reference.DemandKind, reference.DemandID))
                .Any(group => group.Count() > 1);
            if (hasDuplicateDemand)
            {
                throw new InvalidOperationException($"{tableName} contains duplicated Demand references.");
            }

            return new TradeObjectPropertyDefinition(
                ReadRequired(table, row, "TradeID"),
                tradeType,
                rarity,
                patron,
                demandReferences);
        }

        /// <summary>
        /// Cross-table checks: unique TradeIDs and DemandIDs, then per-demand target rules, then
        /// existence of each recipe, fam and tag reward.
        /// </summary>
        private static void Validate(IReadOnlyCollection<TradeObjectPropertyDefinition> properties,
            IReadOnlyCollection<TradeCountsDemandDefinition> countDemands,
            IReadOnlyCollection<TradeRecipeRewardDefinition> recipeRewards,
            IReadOnlyCollection<TradeValueCountRewardDefinition> famRewards,
            IReadOnlyCollection<TradeValueCountRewardDefinition> tagRewards)
        {
            // Uniqueness is by default string equality, which is case-sensitive, so "T1" and "t1"
            // do not clash.
            ValidateUnique(properties.Select(property => property.TradeID), "TradeObject.TradeID");
            ValidateUnique(countDemands.Select(demand => demand.DemandID), "DemandCounts.DemandID");

            foreach (TradeCountsDemandDefinition demand in countDemands)
            {
                ValidateTargetID(demand);

                // Delivery may target only Item or Fam. The Tag case is rejected here after its
                // target ID has passed ValidateTargetID.
                if (demand.DemandType == TradeDemandType.Delivery &&
                    demand.TargetKind == TradeDemandTargetKind.Tag)
                {
                    throw new InvalidOperationException("DemandCounts.Delivery requires Item or Fam: " + demand.DemandID);
                }

                if (demand.DemandType == TradeDemandType.Stock)
                {
                    ValidateStockTarget(demand);
                }

                if (demand.DemandType == TradeDemandType.FamStock)
                {
                    ValidateFamStockTarget(demand);
                }
            }

            // Reward recipe IDs must exist; ValidateRecipeReplacementCrafters later depends on
            // this when it calls GetRequiredDefinition.
            foreach (TradeRecipeRewardDefinition reward in recipeRewards)
            {
                if (!RecipeDatabase.TryGetDefinition(reward.RecipeID, out _))
                {
                    throw new InvalidOperationException(
                        $"TradeRecipe.RewardRecipeID is not found: {reward.TradeID}, {reward.RecipeID}");
                }
            }

            // Fam reward IDs are looked up as items, not checked against the fam catalyst map.
            foreach (TradeValueCountRewardDefinition reward in famRewards)
            {
                if (!ItemParamGetter.HasItem(reward.RewardID))
                {
                    throw new InvalidOperationException(
                        $"TradeFam.RewardID is not found: {reward.TradeID}, {reward.RewardID}");
                }
            }

            foreach (TradeValueCountRewardDefinition reward in tagRewards)
            {
                // A tag reward needs both an existing tag and a tag type that TagRecorderResolver
                // supports.
                ItemTag tag = TagDB.GetTagByID(reward.RewardID);
                if (!tag)
                {
                    throw new InvalidOperationException(
                        $"TradeTag.RewardID is not found: {reward.TradeID}, {reward.RewardID}");
                }

                if (!TagRecorderResolver.IsSupported(tag.GetTagType()))
                {
                    throw new InvalidOperationException(
                        $"TradeTag.RewardID cannot be routed to a recorder: {reward.TradeID}, {reward.RewardID}, " +
                        $"Type={tag.GetTagType()}");
                }
            }
        }

        /// <summary>
        /// Flattens references into (TradeID, demand) pairs, in property order and then slot order.
        /// For example, T1 with slots Counts/D1 and Recipe/R1 yields two entries for T1. A trade
        /// with no references adds nothing.
        /// </summary>
        private static List<(string TradeID, TradeDemandDefinition Demand)> ResolveDemands(
            IEnumerable<TradeObjectPropertyDefinition> properties,
            IEnumerable<TradeCountsDemandDefinition> countDemands)
        {
            Dictionary<string, TradeCountsDemandDefinition> countDemandByID =
                countDemands.ToDictionary(demand => demand.DemandID);

            List<(string TradeID, TradeDemandDefinition Demand)> resolved = new();
            foreach (TradeObjectPropertyDefinition property in properties)
            {
                foreach (TradeDemandReferenceDefinition reference in property.DemandReferences)
                {
                    switch (reference.DemandKind)
                    {
                        case TradeDemandKind.Counts:
                            // Counts references reuse the definition parsed from DemandCounts, so
                            // several trades can point to the same instance.
                            if (!countDemandByID.TryGetValue(reference.DemandID, out TradeCountsDemandDefinition countDemand))
                            {
                                throw new InvalidOperationException(
                                    $"TradeObject references undefined DemandCounts ID: {property.TradeID}, {reference.DemandID}");
                            }

                            resolved.Add((property.TradeID, countDemand));
                            break;

                        case TradeDemandKind.Recipe:
                            if (!RecipeDatabase.TryGetDefinition(reference.DemandID, out RecipeDefinition recipeDefinition))
                            {
                                throw new InvalidOperationException(
                                    $"TradeObject references undefined RecipeID: {property.TradeID}, {reference.DemandID}");
                            }

                            // Recipe references get a new demand object holding the recipe's ID
                            // and crafter.
                            resolved.Add((property.TradeID, new TradeRecipeDemandDefinition(
                                recipeDefinition.RecipeID,
                                recipeDefinition.Crafter)));
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(reference.DemandKind), reference.DemandKind, null);
                    }
                }
            }

            return resolved;
        }

        /// <summary>
        /// For each recipe-reward trade: at most one recipe demand, and if there is one, its
        /// crafter must match the reward recipe's crafter.
        /// </summary>
        private static void ValidateRecipeReplacementCrafters(
            IEnumerable<TradeObjectPropertyDefinition> properties,
            IEnumerable<TradeRecipeRewardDefinition> recipeRewards,
            IEnumerable<(string TradeID, TradeDemandDefinition Demand)> resolvedDemands)
        {
            // Every TradeRecipe property was added together with its reward in ParseTradeRecipe,
            // so the indexer lookup below always finds a key.
            Dictionary<string, TradeRecipeRewardDefinition> rewardByTradeID =
                recipeRewards.ToDictionary(reward => reward.TradeID);
            Dictionary<string, TradeDemandDefinition[]> demandsByTradeID = resolvedDemands
                .GroupBy(entry => entry.TradeID)
                .ToDictionary(group => group.Key, group => group.Select(entry => entry.Demand).ToArray());

            foreach (TradeObjectPropertyDefinition property in properties.Where(property =>
                         property.TradeType == TradeObjectType.TradeRecipe))
            {
                // Trades without resolved demands get an empty array, so they reach the continue
                // below.
                TradeRecipeDemandDefinition[] recipeDemands =
                    (demandsByTradeID.TryGetValue(property.TradeID, out TradeDemandDefinition[] demands)
                        ? demands
                        : Array.Empty<TradeDemandDefinition>())
                    .OfType<TradeRecipeDemandDefinition>()
                    .ToArray();
                if (recipeDemands.Length > 1)
                {
                    throw new InvalidOperationException(
                        $"TradeRecipe supports at most one Recipe Demand: {property.TradeID}");
                }

                if (recipeDemands.Length == 0) continue;

                // Cannot fail here, since Validate already confirmed this recipe ID exists.
                RecipeDefinition rewardRecipe =
                    RecipeDatabase.GetRequiredDefinition(rewardByTradeID[property.TradeID].RecipeID);
                if (recipeDemands[0].CrafterKind != rewardRecipe.Crafter)
                {
                    throw new InvalidOperationException(
                        $"TradeRecipe replacement must use the same Crafter: {property.TradeID}, " +
                        $"Demand={recipeDemands[0].CrafterKind}, Reward={rewardRecipe.Crafter}");
                }
            }
        }

        /// <summary>
        /// Craft demands skip the TargetKind switch. Their target may be any item ID or tag ID,
        /// whatever TargetKind says.
        /// </summary>
        private static void ValidateTargetID(TradeCountsDemandDefinition demand)
        {
            if (demand.DemandType == TradeDemandType.Craft)
            {
                bool exists = ItemParamGetter.HasItem(demand.TargetID) ||
                              TagDB.GetAllID().Contains(demand.TargetID);
                if (!exists)
                {
                    throw new InvalidOperationException(
                        $"DemandCounts Craft Result ID is not found: {demand.DemandID}, {demand.TargetID}");
                }

                return;
            }

            switch (demand.TargetKind)
            {
                // Item and Fam targets are both checked in the item table.
                case TradeDemandTargetKind.Item:
                case TradeDemandTargetKind.Fam:
                    if (!ItemParamGetter.HasItem(demand.TargetID))
                    {
                        throw new InvalidOperationException(
                            $"DemandCounts Item is not found: {demand.DemandID}, {demand.TargetID}");
                    }

                    break;
                // Tag IDs are checked by scanning the full ID list from GetAllID.
                case TradeDemandTargetKind.Tag:
                    if (!TagDB.GetAllID().Contains(demand.TargetID))
                    {
                        throw new InvalidOperationException(
                            $"DemandCounts Tag is not found: {demand.DemandID}, {demand.TargetID}");
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(demand.TargetKind), demand.TargetKind, null);
            }
        }

        /// <summary>
        /// Stock demands must target a tag that TagRecorderResolver can route. A missing tag also
        /// ends at the throw, with an empty Type in the message.
        /// </summary>
        private static void ValidateStockTarget(TradeCountsDemandDefinition demand)
        {
            if (demand.TargetKind != TradeDemandTargetKind.Tag)
            {
                throw new InvalidOperationException(
                    $"DemandCounts Stock requires Tag: {demand.DemandID}, {demand.TargetKind}");
            }

            ItemTag tag = TagDB.GetTagByID(demand.TargetID);
            if (tag && TagRecorderResolver.IsSupported(tag.GetTagType())) return;

            throw new InvalidOperationException(
                $"DemandCounts Stock Tag cannot be routed to a recorder: {demand.DemandID}, {demand.TargetID}, " +
                $"Type={tag?.GetTagType()}");
        }

        /// <summary>
        /// FamStock targets must be SummonCatalyst items that also have a key in CATALYST_FAM.
        /// Meeting only one of the two conditions throws.
        /// </summary>
        private static void ValidateFamStockTarget(TradeCountsDemandDefinition demand)
        {
            if (demand.TargetKind != TradeDemandTargetKind.Fam)
            {
                throw new InvalidOperationException(
                    $"DemandCounts FamStock requires Fam: {demand.DemandID}, {demand.TargetKind}");
            }

            if (ItemParamGetter.GetType(demand.TargetID) == Item.Type.SummonCatalyst &&
                FamTypes.CATALYST_FAM.ContainsKey(demand.TargetID))
            {
                return;
            }

            throw new InvalidOperationException(
                $"DemandCounts FamStock target must be a mapped SummonCatalyst: {demand.DemandID}, {demand.TargetID}");
        }

        /// <summary>
        /// Get returns empty both for a missing header and for a short row, so all three cases give
        /// the same "empty" error. The value returned is already trimmed.
        /// </summary>
        private static string ReadRequired(TradeObjectMasterCsvTable table, string[] row, string header)
        {
            string value = table.Get(row, header);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Required cell is empty: {header}");
            }

            return value;
        }

        /// <summary>
        /// Numeric strings are rejected first because Enum.TryParse accepts numbers. For example,
        /// "3" fails even when 3 is a defined value. Matching is case-sensitive, and IsDefined
        /// rejects parsed values that have no named member.
        /// </summary>
        private static T ParseEnum<T>(string value, string label) where T : struct
        {
            if (int.TryParse(value, out _))
            {
                throw new InvalidOperationException($"{label} must be an enum name, not a numeric value: {value}");
            }

            if (Enum.TryParse(value, ignoreCase: false, out T parsed) && Enum.IsDefined(typeof(T), parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} enum parse failed: {value}");
        }

        /// <summary>
        /// Accepts the aliases on the left as well as the plain enum names. For example,
        /// "StockCheck" and "Stock" both give Stock.
        /// </summary>
        private static TradeDemandType ParseDemandType(string value, string label)
        {
            return value switch
            {
                "DeliveryCount" => TradeDemandType.Delivery,
                "StockCheck" => TradeDemandType.Stock,
                "CraftTimes" => TradeDemandType.Craft,
                _ => ParseEnum<TradeDemandType>(value, label),
            };
        }

        /// <summary>
        /// Zero, negatives, non-numbers and values too large for int all end at the throw.
        /// </summary>
        private static int ParsePositiveInt(string value, string label)
        {
            if (int.TryParse(value, out int parsed) && parsed > 0) return parsed;

            throw new InvalidOperationException($"{label} positive int parse failed: {value}");
        }

        /// <summary>
        /// Reports every duplicated value in one message. For example, [A, B, A, B, C] gives "A,
        /// B".
        /// </summary>
        private static void ValidateUnique<T>(IEnumerable<T> values, string label)
        {
            T[] duplicates = values.GroupBy(value => value).Where(group => group.Count() > 1)
                .Select(group => group.Key).ToArray();
            if (duplicates.Length == 0) return;

            throw new InvalidOperationException($"{label} duplicated: " + string.Join(", ", duplicates));
        }
    }

    /// <summary>
    /// Holds a header-name-to-column map and the raw cell rows of one CSV. Cells are read by header
    /// name and come back trimmed.
    /// </summary>
    internal sealed class TradeObjectMasterCsvTable
    {
        private readonly string _tableName;
        private readonly Dictionary<string, int> _headerIndexes;
        private readonly List<string[]> _rows;

        private TradeObjectMasterCsvTable(string tableName,
            Dictionary<string, int> headerIndexes,
            List<string[]> rows)
        {
            _tableName = tableName;
            _headerIndexes = headerIndexes;
            _rows = rows;
        }

        public IReadOnlyList<string[]> Rows => _rows;

        public static TradeObjectMasterCsvTable Parse(string csvText, string tableName)
        {
            // Lines are split before quotes are handled, so a quoted cell cannot contain a
            // newline.
            string[] lines = csvText.Split('\n');
            if (lines.Length == 0)
            {
                throw new InvalidOperationException($"{tableName}: CSV is empty.");
            }

            // Only the first line is the header. The trailing \r is cut so CRLF files give clean
            // last headers.
            List<string> headerCells = SplitCsvLine(lines[0].TrimEnd('\r'));

            Dictionary<string, int> headerIndexes = new();
            for (int i = 0; i < headerCells.Count; i++)
            {
                // Blank headers are ignored. If a header name repeats, the later column wins.
                string header = headerCells[i].Trim();
                if (string.IsNullOrEmpty(header)) continue;
                headerIndexes[header] = i;
            }

            List<string[]> rows = new();
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex].TrimEnd('\r');
                // Blank lines, including one left by a trailing newline, produce no row.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Rows keep the cell count of their own line, which may differ from the header
                // count; Get handles short rows.
                rows.Add(SplitCsvLine(line).ToArray());
            }

            return new TradeObjectMasterCsvTable(tableName, headerIndexes, rows);
        }

        /// <summary>
        /// Throws on the first header in the list that is missing. Extra headers in the file are
        /// allowed.
        /// </summary>
        public void RequireHeaders(params string[] headers)
        {
            foreach (string header in headers)
            {
                if (!_headerIndexes.ContainsKey(header))
                {
                    throw new InvalidOperationException($"{_tableName}: required header is missing: {header}");
                }
            }
        }

        /// <summary>
        /// An unknown header or a row too short for the column gives empty string instead of
        /// throwing, which is what makes optional columns like skip and the demand slots work.
        /// </summary>
        public string Get(string[] row, string header)
        {
            if (!_headerIndexes.TryGetValue(header, out int index)) return string.Empty;
            if (index < 0 || index >= row.Length) return string.Empty;

            return row[index].Trim();
        }

        public bool IsSkipped(string[] row)
        {
            return string.Equals(Get(row, "skip"), "x", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every quote character toggles quote mode and is dropped, and a doubled quote inside
        /// quotes gives one literal quote. For example, a,"b,c","d""e" splits into a, b,c and d"e.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            List<string> cells = new();
            StringBuilder cell = new();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                        continue;
                    }

                    inQuotes = !inQuotes;
                    continue;
                }

                // Only commas outside quotes end a cell. A line ending in a comma gives a trailing
                // empty cell.
                if (c == ',' && !inQuotes)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                    continue;
                }

                cell.Append(c);
            }

            // The final cell is always added, so n unquoted commas give n+1 cells, and an empty
            // line gives one empty cell.
            cells.Add(cell.ToString());
            return cells;
        }
    }

    /// <summary>
    /// Stable TradeObject ID and master properties parsed from CSV.
    /// </summary>
    public sealed class TradeObjectPropertyDefinition
    {
        /// <summary>
        /// Holds a copy of the references that cannot be modified, so later changes to the caller's
        /// list do not reach it.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<TradeDemandReferenceDefinition>
            _demandReferences;

        public TradeObjectPropertyDefinition(string tradeID,
            TradeObjectType tradeType,
            Rarity rarity,
            Patron patron,
            IEnumerable<TradeDemandReferenceDefinition> demandReferences)
        {
            TradeID = tradeID;
            TradeType = tradeType;
            Rarity = rarity;
            Patron = patron;
            // A null references argument gives an empty list instead of failing.
            _demandReferences = Array.AsReadOnly((demandReferences ??
                                                  Enumerable.Empty<TradeDemandReferenceDefinition>()).ToArray());
        }

        public string TradeID { get; }
        public TradeObjectType TradeType { get; }
        public Rarity Rarity { get; }
        public Patron Patron { get; }
        public IReadOnlyList<TradeDemandReferenceDefinition> DemandReferences => _demandReferences;
    }

    /// <summary>
    /// Master Demand reference in TradeObject.
    /// </summary>
    public sealed class TradeDemandReferenceDefinition
    {
        /// <summary>
        /// A (kind, ID) pair naming a demand. It is resolved into a concrete demand in
        /// ResolveDemands.
        /// </summary>
        public TradeDemandReferenceDefinition(TradeDemandKind demandKind, string demandID)
        {
            DemandKind = demandKind;
            DemandID = demandID;
        }

        public TradeDemandKind DemandKind { get; }
        public string DemandID { get; }
    }

    /// <summary>
    /// Master Demand resolved from CSV.
    /// </summary>
    public abstract class TradeDemandDefinition
    {
        /// <summary>
        /// The subclass constructors set DemandKind; Counts and Recipe are the kinds ResolveDemands
        /// handles.
        /// </summary>
        protected TradeDemandDefinition(string demandID, TradeDemandKind demandKind)
        {
            DemandID = demandID;
            DemandKind = demandKind;
        }

        public string DemandID { get; }
        public TradeDemandKind DemandKind { get; }
    }

    /// <summary>
    /// A demand row from DemandCounts. When built by the loader, Count is always above zero and the
    /// target has passed the checks in Validate.
    /// </summary>
    public sealed class TradeCountsDemandDefinition : TradeDemandDefinition
    {
        public TradeCountsDemandDefinition(string demandID,
            TradeDemandType demandType,
            TradeDemandTargetKind targetKind,
            string targetID,
            int count)
            : base(demandID, TradeDemandKind.Counts)
        {
            DemandType = demandType;
            TargetKind = targetKind;
            TargetID = targetID;
            Count = count;
        }

        public TradeDemandType DemandType { get; }
        public TradeDemandTargetKind TargetKind { get; }
        public string TargetID { get; }
        public int Count { get; }
    }

    public sealed class TradeRecipeDemandDefinition : TradeDemandDefinition
    {
        /// <summary>
        /// The recipe ID is also passed up as DemandID, so both properties hold the same value.
        /// </summary>
        public TradeRecipeDemandDefinition(string recipeID, CrafterKind crafterKind)
            : base(recipeID, TradeDemandKind.Recipe)
        {
            RecipeID = recipeID;
            CrafterKind = crafterKind;
        }

        public string RecipeID { get; }
        public CrafterKind CrafterKind { get; }
    }

    /// <summary>
    /// The pact reward for the trade with the same TradeID; one is added per pact table row.
    /// </summary>
    public sealed class TradePactRewardDefinition
    {
        public TradePactRewardDefinition(string tradeID, string pactID)
        {
            TradeID = tradeID;
            PactID = pactID;
        }

        public string TradeID { get; }
        public string PactID { get; }
    }

    /// <summary>
    /// The recipe reward for the trade with the same TradeID. This is the recipe whose crafter must
    /// match any recipe demand.
    /// </summary>
    public sealed class TradeRecipeRewardDefinition
    {
        public TradeRecipeRewardDefinition(string tradeID, string recipeID)
        {
            TradeID = tradeID;
            RecipeID = recipeID;
        }

        public string TradeID { get; }
        public string RecipeID { get; }
    }

    /// <summary>
    /// Shared by fam and tag rewards. RewardID is an item ID or a tag ID depending on which table
    /// it came from, and Count is positive.
    /// </summary>
    public sealed class TradeValueCountRewardDefinition
    {
        public TradeValueCountRewardDefinition(string tradeID, string rewardID, int count)
        {
            TradeID = tradeID;
            RewardID = rewardID;
            Count = count;
        }

        public string TradeID { get; }
        public string RewardID { get; }
        public int Count { get; }
    }
}
