/*
 * Loads the unique-object rarity weight table from an addressable text asset and builds a
 * repository from it. LoadAsync fetches the asset. Parse reads it through the trade CSV table
 * helper into one definition per row that is not skipped. Validate then checks the whole set, and
 * only after that is the repository built. A missing asset, missing header, empty or unparsable
 * cell, or failed check throws InvalidOperationException, so a bad table never yields a
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトのレアリティ確率マスタCSVを読み込む。
    /// 列: ManhattanDistance と、レアリティ名（Common〜Legendary）ごとの重み。
    /// </summary>
    public static class UniqueObjectRarityTableCsvLoader
    {
        private const string DefaultAddress = "UniqueObjectRarityTable";

        /// <summary>
        /// The order matters because the weights are read in this order and passed by position to
        /// the definition constructor, Common first and Legendary last. The header names come from
        /// the enum names.
        /// </summary>
        private static readonly Rarity[] WeightColumns =
        {
            Rarity.Common,
            Rarity.Uncommon,
            Rarity.Rare,
            Rarity.Epic,
            Rarity.Legendary
        };

        public static async UniTask<UniqueObjectRarityTableRepository> LoadAsync(
            string address = DefaultAddress)
        {
            var asset = await AddressablesLoader.LoadAssetAsync<UnityEngine.TextAsset>(address);
            if (asset == null)
            {
                throw new InvalidOperationException(
                    "[UniqueObjectRarityTableCsvLoader] CSV not found: " + address);
            }

            // ToArray runs the lazy parser to the end here, so parse errors come out before
            // Validate does, and Validate gets a collection it can count.
            var definitions = Parse(asset.text).ToArray();
            Validate(definitions);
            return new UniqueObjectRarityTableRepository(definitions);
        }

        private static IEnumerable<UniqueObjectRarityDefinition> Parse(string csvText)
        {
            var table = TradeObjectMasterCsvTable.Parse(csvText, DefaultAddress);
            // The required headers are ManhattanDistance plus Common, Uncommon, Rare, Epic and
            // Legendary; a missing header stops the load before any row is read.
            table.RequireHeaders(
                new[] { nameof(UniqueObjectRarityDefinition.ManhattanDistance) }
                    .Concat(WeightColumns.Select(rarity => rarity.ToString()))
                    .ToArray());

            foreach (var row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                // A row with weights 50, 30, 15, 4 and 1 gives [50, 30, 15, 4, 1], indexed 0 to 4
                // below. A single empty or non-numeric cell aborts the whole load.
                var weights = WeightColumns
                    .Select(rarity => ParseFloat(
                        ReadRequired(table, row, rarity.ToString()),
                        $"{DefaultAddress}.{rarity}"))
                    .ToArray();
                yield return new UniqueObjectRarityDefinition(
                    ParseInt(
                        ReadRequired(table, row, nameof(UniqueObjectRarityDefinition.ManhattanDistance)),
                        $"{DefaultAddress}.{nameof(UniqueObjectRarityDefinition.ManhattanDistance)}"),
                    weights[0],
                    weights[1],
                    weights[2],
                    weights[3],
                    weights[4]);
            }
        }

        /// <summary>
        /// At least one row, unique non-negative distances with a row at 0 so every distance has a
        /// band, and finite non-negative weights.
        /// </summary>
        private static void Validate(
            IReadOnlyCollection<UniqueObjectRarityDefinition> definitions)
        {
            if (definitions.Count <= 0)
            {
                throw new InvalidOperationException(
                    $"{DefaultAddress} must contain at least one row.");
            }

            // Rows are grouped by distance, and every repeated key is listed: rows at 0, 3 and 3
            // report "3".
            var duplicated = definitions
                .GroupBy(definition => definition.ManhattanDistance)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();
            if (duplicated.Length > 0)
            {
                throw new InvalidOperationException(
                    $"{DefaultAddress}.{nameof(UniqueObjectRarityDefinition.ManhattanDistance)} duplicated: " +
                    string.Join(", ", duplicated));
            }

            if (!definitions.Any(definition => definition.ManhattanDistance == 0))
            {
                throw new InvalidOperationException(
                    $"{DefaultAddress}.{nameof(UniqueObjectRarityDefinition.ManhattanDistance)} must contain 0.");
            }

            foreach (var definition in definitions)
            {
                // This runs after the duplicate and zero checks. So a table with rows at 0 and -2
                // passes those checks and fails here.
                if (definition.ManhattanDistance < 0)
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectRarityDefinition.ManhattanDistance)} must be non-negative: {definition.ManhattanDistance}");
                }

                // NaN fails every comparison, so weight < 0f alone would let it through. The
                // explicit NaN and Infinity tests catch those values.
                if (definition.Weights.Any(weight => float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0f))
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress} weights must be non-negative: {definition.ManhattanDistance}");
                }
            }
        }

        private static string ReadRequired(
            TradeObjectMasterCsvTable table,
            string[] row,
            string header)
        {
            var value = table.Get(row, header);
            // A cell holding only spaces counts as empty, just like a missing one.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Required cell is empty: " + header);
            }

            return value;
        }

        private static int ParseInt(string value, string label)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -2"
            // parses here and is then rejected by Validate.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }

            throw new InvalidOperationException(label + " int parse failed: " + value);
        }

        private static float ParseFloat(string value, string label)
        {
            // InvariantCulture keeps '.' as the decimal separator whatever the device locale, so
            // "0.5" always reads as 0.5. NumberStyles.Float also accepts exponents such as 1e-3,
            // but not thousands separators.
            if (float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var result))
            {
                return result;
            }

            throw new InvalidOperationException(label + " float parse failed: " + value);
        }
    }
}
