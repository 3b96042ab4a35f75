/*
 * Loads the spawn-type table. It fetches the CSV through AddressablesLoader, turns each
 * non-skipped row into a UniqueObjectSpawnTypeDefinition, validates the set, and wraps it in a
 * UniqueObjectSpawnTypeTableRepository. The checks: each type appears once and is not None, each
 * limit is -1 or greater, and each weight is finite and non-negative. Any parse or validation
 * failure throws InvalidOperationException with a label naming the column.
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
    /// ユニークオブジェクト種別抽選対象マスタCSVを読み込む。
    /// </summary>
    public static class UniqueObjectSpawnTypeTableCsvLoader
    {
        private const string DefaultAddress = "UniqueObjectSpawnTypeTable";

        public static async UniTask<UniqueObjectSpawnTypeTableRepository> LoadAsync(
            string address = DefaultAddress)
        {
            var asset = await AddressablesLoader.LoadAssetAsync<UnityEngine.TextAsset>(address);
            if (asset == null)
            {
                throw new InvalidOperationException(
                    "[UniqueObjectSpawnTypeTableCsvLoader] CSV not found: " + address);
            }

            // ToArray runs the lazy parser once, so row errors throw before validation and the
            // checks do not re-read the CSV.
            var definitions = Parse(asset.text).ToArray();
            Validate(definitions);
            return new UniqueObjectSpawnTypeTableRepository(definitions);
        }

        private static IEnumerable<UniqueObjectSpawnTypeDefinition> Parse(string csvText)
        {
            var table = TradeObjectMasterCsvTable.Parse(csvText, DefaultAddress);
            // Headers must match the property names: Type, SpawnLimit and Weight.
            table.RequireHeaders(
                nameof(UniqueObjectSpawnTypeDefinition.Type),
                nameof(UniqueObjectSpawnTypeDefinition.SpawnLimit),
                nameof(UniqueObjectSpawnTypeDefinition.Weight));

            foreach (var row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new UniqueObjectSpawnTypeDefinition(
                    ParseEnum<UniqueObjectSpawnType>(
                        ReadRequired(table, row, nameof(UniqueObjectSpawnTypeDefinition.Type)),
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.Type)}"),
                    ParseInt(
                        ReadRequired(table, row, nameof(UniqueObjectSpawnTypeDefinition.SpawnLimit)),
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.SpawnLimit)}"),
                    ParseFloat(
                        ReadRequired(table, row, nameof(UniqueObjectSpawnTypeDefinition.Weight)),
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.Weight)}"));
            }
        }

        private static void Validate(
            IReadOnlyCollection<UniqueObjectSpawnTypeDefinition> definitions)
        {
            // Each type may appear only once, because the repository keys its dictionary by type.
            ValidateUnique(
                definitions.Select(definition => definition.Type),
                $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.Type)}");

            foreach (var definition in definitions)
            {
                // None is rejected because the selector uses it to mean that no type is excluded.
                if (definition.Type == UniqueObjectSpawnType.None)
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.Type)} must not contain None.");
                }

                // -1 is the only negative limit allowed, and it reads as unlimited through
                // IsUnlimited. For example, -2 throws.
                if (definition.SpawnLimit < -1)
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.SpawnLimit)} must be -1 or greater: {definition.Type}");
                }

                // A weight of zero passes here, but the selector never chooses a type whose weight
                // is zero.
                if (float.IsNaN(definition.Weight) ||
                    float.IsInfinity(definition.Weight) ||
                    definition.Weight < 0f)
                {
                    throw new InvalidOperationException(
                        $"{DefaultAddress}.{nameof(UniqueObjectSpawnTypeDefinition.Weight)} must be non-negative: {definition.Type}");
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

        private static T ParseEnum<T>(string value, string label) where T : struct
        {
            // Enum.TryParse also accepts numeric strings, so a plain number is rejected up front
            // to force a member name.
            if (int.TryParse(value, out _))
            {
                throw new InvalidOperationException(label + " must be an enum name, not a numeric value: " + value);
            }

            // Matching is case-sensitive. IsDefined also rejects parsed values that match no
            // single member, such as comma-joined names.
            if (Enum.TryParse<T>(value, ignoreCase: false, out var result) &&
                Enum.IsDefined(typeof(T), result))
            {
                return result;
            }

            throw new InvalidOperationException(label + " enum parse failed: " + value);
        }

        private static int ParseInt(string value, string label)
        {
            if (int.TryParse(value, out var result))
            {
                return result;
            }

            throw new InvalidOperationException(label + " int parse failed: " + value);
        }

        private static float ParseFloat(string value, string label)
        {
            // Parsing with the invariant culture reads decimal weights with a dot on every device
            // locale.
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

        private static void ValidateUnique<T>(IEnumerable<T> values, string label)
        {
            // Collects every duplicated value so a single exception lists them all.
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
