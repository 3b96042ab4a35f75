/*
 * Turns the telephone master CSV, fetched through Addressables, into a validated
 * TelephoneMasterRepository. LoadAsync first applies the build content policy, then Parse reads
 * each non-skipped row into a TelephonePropertyDefinition through the shared trade-object CSV
 * table. Validate checks the whole set before the repository is built. Every problem found in this
 * class throws InvalidOperationException with a message naming the column or ObjectID, so a
 * partially valid table never becomes a repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Items;
using Items.Tag;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class TelephoneMasterCsvLoader
    {
        private const string DefaultAddress = "TelephoneMaster";

        public static async UniTask<TelephoneMasterRepository> LoadAsync(string address = DefaultAddress)
        {
            BuildContentPolicy.ThrowIfTelephoneObjectSpawnUnavailable();
            TextAsset csv = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);
            if (csv == null)
            {
                // A null asset means nothing is loaded at that address, so there is nothing to
                // parse.
                throw new InvalidOperationException($"[TelephoneMasterCsvLoader] CSV not found: {address}");
            }

            var properties = Parse(csv.text);
            Validate(properties);
            return new TelephoneMasterRepository(properties);
        }

        private static List<TelephonePropertyDefinition> Parse(string csvText)
        {
            TradeObjectMasterCsvTable table = TradeObjectMasterCsvTable.Parse(csvText, DefaultAddress);
            // Every column read from the rows below must be present in the header.
            table.RequireHeaders(
                "ObjectID",
                "RewardKey",
                "Rarity",
                "Patron",
                "RewardCount",
                "CostInitial",
                "CostMultiplier");
            var definitions = new List<TelephonePropertyDefinition>();
            foreach (string[] row in table.Rows)
            {
                // Skipped rows are left out entirely, so they are neither parsed nor validated.
                if (table.IsSkipped(row))
                {
                    continue;
                }
                // Arguments are evaluated left to right, so the first empty or invalid cell in a
                // row is the one reported.
                definitions.Add(new TelephonePropertyDefinition(
                    ReadRequired(table, row, "ObjectID"),
                    ReadRequired(table, row, "RewardKey"),
                    ParseEnum<Rarity>(ReadRequired(table, row, "Rarity"), "Rarity"),
                    ParseEnum<Patron>(ReadRequired(table, row, "Patron"), "Patron"),
                    ParsePositiveInt(ReadRequired(table, row, "RewardCount"), "RewardCount"),
                    ParsePositiveInt(ReadRequired(table, row, "CostInitial"), "CostInitial"),
                    ParsePositiveInt(ReadRequired(table, row, "CostMultiplier"), "CostMultiplier")));
            }
            return definitions;
        }

        private static void Validate(IReadOnlyCollection<TelephonePropertyDefinition> properties)
        {
            // Ordinal grouping treats IDs that differ only in case as distinct; all duplicated IDs
            // are listed together in one message.
            var duplicateIDs = properties
                .GroupBy(property => property.ObjectID, StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();
            if (duplicateIDs.Length > 0)
            {
                throw new InvalidOperationException($"TelephoneMaster.ObjectID duplicated: {string.Join(", ", duplicateIDs)}");
            }

            var tagIDs = TagDB.GetAllID();
            foreach (var property in properties)
            {
                // Num and Skip are rejected because they are not spawnable rarities.
                if (property.Rarity is Rarity.Num or Rarity.Skip)
                {
                    throw new InvalidOperationException($"TelephoneMaster.Rarity must be spawnable: {property.ObjectID}, {property.Rarity}");
                }
                if (property.Patron == Patron.Undefined)
                {
                    throw new InvalidOperationException($"TelephoneMaster.Patron cannot be Undefined: {property.ObjectID}");
                }
                // A key must resolve on exactly one side: found in both TagDB and the item table
                // it is ambiguous, and found in neither it is unknown, so both cases throw.
                bool isTag = tagIDs.Contains(property.RewardKey);
                bool isItem = ItemParamGetter.HasItem(property.RewardKey);
                if (isTag == isItem)
                {
                    throw new InvalidOperationException(
                        $"TelephoneMaster.RewardKey must resolve to exactly one Item or Tag: {property.ObjectID}, {property.RewardKey}");
                }
                // Resource items are rejected because the reward goes to the player inventory;
                // TelephoneRewardExecutor refuses the same case at runtime.
                if (isItem
                    && ItemParamGetter.GetType(property.RewardKey) == Item.Type.Resource)
                {
                    throw new InvalidOperationException(
                        $"TelephoneMaster.RewardKey cannot be a Resource Item because it is not stored in PlayerInventory: {property.ObjectID}, {property.RewardKey}");
                }
            }
        }

        private static string ReadRequired(TradeObjectMasterCsvTable table, string[] row, string header)
        {
            string value = table.Get(row, header);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            throw new InvalidOperationException($"TelephoneMaster required cell is empty: {header}");
        }

        private static T ParseEnum<T>(string value, string header) where T : struct
        {
            // Enum.TryParse also accepts numeric text, so a value such as "2" would otherwise map
            // to a member by its number; digits are rejected up front.
            if (int.TryParse(value, out _))
            {
                throw new InvalidOperationException($"TelephoneMaster.{header} must be an enum name, not a numeric value: {value}");
            }

            // Matching is case-sensitive, and IsDefined rejects results that parse but are not a
            // single defined member, such as comma-joined names.
            if (Enum.TryParse<T>(value, ignoreCase: false, out var result) && Enum.IsDefined(typeof(T), result))
            {
                return result;
            }
            throw new InvalidOperationException($"TelephoneMaster.{header} parse failed: {value}");
        }

        private static int ParsePositiveInt(string value, string header)
        {
            // Zero, negatives, decimals, empty text and values outside int range all fail; this
            // keeps costs and multipliers at one or more.
            if (int.TryParse(value, out int result) && result > 0)
            {
                return result;
            }
            throw new InvalidOperationException($"TelephoneMaster.{header} must be a positive integer: {value}");
        }
    }
}
