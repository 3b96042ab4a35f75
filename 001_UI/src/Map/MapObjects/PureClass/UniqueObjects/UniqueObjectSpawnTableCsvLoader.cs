/*
 * Loads the spawn-chance table. It fetches the CSV as a TextAsset through AddressablesLoader,
 * turns each non-skipped row into a UniqueObjectSpawnChanceDefinition, validates the whole set,
 * and wraps it in a UniqueObjectSpawnTableRepository. The checks: at least one row; unique,
 * non-negative SpawnedCount values covering 0 to the maximum with no gaps; and chances between 0
 * and 100. Any parse or validation failure throws InvalidOperationException with a label naming
 * the column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AddressableSystems;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトのスポーン率マスタCSVを読み込む。
    /// </summary>
    public static class UniqueObjectSpawnTableCsvLoader
    {
        private const string DefaultAddress = "UniqueObjectSpawnTable";

        public static async UniTask<UniqueObjectSpawnTableRepository> LoadAsync(
            string address = DefaultAddress)
        {
            var asset = await AddressablesLoader.LoadAssetAsync<UnityEngine.TextAsset>(address);
            if (asset == null)
            {
                throw new InvalidOperationException(
                    "[UniqueObjectSpawnTableCsvLoader] CSV not found: " + address);
            }

            // Parse is a lazy iterator. ToArray runs it once, so parse errors surface here and
            // Validate's several passes do not re-read the CSV.
            var definitions = Parse(asset.text).ToArray();
            Validate(definitions);
            return new UniqueObjectSpawnTableRepository(definitions);
        }

        private static IEnumerable<UniqueObjectSpawnChanceDefinition> Parse(string csvText)
        {
            var table = TradeObjectMasterCsvTable.Parse(csvText, DefaultAddress);
            // Column lookups use the property names, so the CSV headers must be SpawnedCount and
            // SpawnChancePercent.
            table.RequireHeaders(
                nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount),
                nameof(UniqueObjectSpawnChanceDefinition.SpawnChancePercent));

            foreach (var row in table.Rows)
            {
                // Rows the table marks as skipped produce no definition and do not count toward
                // the continuity check.
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new UniqueObjectSpawnChanceDefinition(
                    ParseInt(
                        ReadRequired(table, row, nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount)),
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount)}"),
                    ParseFloat(
                        ReadRequired(table, row, nameof(UniqueObjectSpawnChanceDefinition.SpawnChancePercent)),
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnChancePercent)}"));
            }
        }

        private static void Validate(
            IReadOnlyCollection<UniqueObjectSpawnChanceDefinition> definitions)
        {
            // An empty table is rejected here; the repository's Max call would otherwise fail on
            // it.
            if (definitions.Count <= 0)
            {
                throw new InvalidOperationException(
                    $"{DefaultAddress} must contain at least one row.");
            }

            ValidateUnique(
                definitions.Select(definition => definition.SpawnedCount),
                $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount)}");

            foreach (var definition in definitions)
            {
                if (definition.SpawnedCount < 0)
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount)} must be non-negative: {definition.SpawnedCount}");
                }

                // Only finite values from 0 to 100 inclusive pass. For example, 100 is accepted,
                // while 100.5, -1 and NaN throw. The message reports the row's SpawnedCount so the
                // bad row can be found.
                if (!float.IsNaN(definition.SpawnChancePercent) &&
                    !float.IsInfinity(definition.SpawnChancePercent) &&
                    definition.SpawnChancePercent >= 0f &&
                    definition.SpawnChancePercent <= 100f)
                {
                    continue;
                }

                throw new InvalidOperationException(
                    $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnChancePercent)} must be between 0 and 100: {definition.SpawnedCount}");
            }

            // Continuity check example: counts {0, 1, 3} give a max of 3, and the loop throws on
            // the missing 2. Together with uniqueness and non-negativity, the keys end up exactly
            // 0 to max, which the repository's clamped lookup needs.
            var maxSpawnedCount = definitions.Max(definition => definition.SpawnedCount);
            for (var spawnedCount = 0; spawnedCount <= maxSpawnedCount; spawnedCount++)
            {
                if (!definitions.Any(definition => definition.SpawnedCount == spawnedCount))
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnChanceDefinition.SpawnedCount)} must be continuous from 0: missing {spawnedCount}");
                }
            }
        }

        private static string ReadRequired(
            TradeObjectMasterCsvTable table,
            string[] row,
            string header)
        {
            var value = table.Get(row, header);
            // Blank or whitespace-only cells are errors rather than defaults.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Required cell is empty: " + header);
            }

            return value;
        }

        private static int ParseInt(string value, string label)
        {
            // Uses default integer parsing, so text such as "1.0" fails and throws with the column
            // label.
            if (int.TryParse(value, out var result))
            {
                return result;
            }

            throw new InvalidOperationException(label + " int parse failed: " + value);
        }

        private static float ParseFloat(string value, string label)
        {
            // Parsing with the invariant culture reads "12.5" with a dot on every device locale.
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

        /// <summary>
        /// Reports every duplicated value at once. For example, counts 0, 1, 1, 2, 2 produce
        /// "duplicated: 1, 2".
        /// </summary>
        private static void ValidateUnique<T>(IEnumerable<T> values, string label)
        {
            var duplicated = values
                .GroupBy(value => value)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();

            if (duplicated.Length == 0)
            {
                return;
            }

            throw new InvalidOperationException(
                label + " duplicated: " + string.Join(", ", duplicated));
        }
    }
}
