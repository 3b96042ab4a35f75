/*
 * Holds immutable master-data row types for grid creation, a repository that indexes them for
 * lookup, and a small CSV table reader. The repository's constructor does all grouping once: it
 * groups spawns by biome, stage activations by stage name, initial-land candidates by rule ID and
 * tutorial objects by address. Its getters then return the grouped array, or a shared empty array
 * for an unknown key. Tutorial parent-grid rows are split by rule type into a fixed-address biome
 * map and a weighted fallback list. The CSV table maps header names to column indexes, keeps each
 * non-blank following line as a split row, and reads cells by header name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// One spawn row tying a harvestable type, count and weight to a biome, stage and slot; values
    /// are stored exactly as given, with no range checks.
    /// </summary>
    public sealed class BiomeHarvestableSpawnDefinition
    {
        public BiomeHarvestableSpawnDefinition(
            Map.Biome.BiomeType biome,
            string stage,
            int slot,
            Harvestable.HarvestableType harvestableType,
            int count,
            int weight)
        {
            Biome = biome;
            Stage = stage;
            Slot = slot;
            HarvestableType = harvestableType;
            Count = count;
            Weight = weight;
        }

        public Map.Biome.BiomeType Biome { get; }
        public string Stage { get; }
        public int Slot { get; }
        public Harvestable.HarvestableType HarvestableType { get; }
        public int Count { get; }
        public int Weight { get; }
    }

    public sealed class HarvestableStageActivationDefinition
    {
        public HarvestableStageActivationDefinition(
            string stage,
            int minDistance,
            int? maxDistance,
            int activateWeight,
            int inactivateWeight)
        {
            Stage = stage;
            MinDistance = minDistance;
            MaxDistance = maxDistance;
            ActivateWeight = activateWeight;
            InactivateWeight = inactivateWeight;
        }

        public string Stage { get; }
        public int MinDistance { get; }
        public int? MaxDistance { get; }
        public int ActivateWeight { get; }
        public int InactivateWeight { get; }

        /// <summary>
        /// Both bounds are inclusive and a null MaxDistance means no upper bound: with Min 3 and
        /// Max 5, distances 3 to 5 match and 6 does not; with Max null, every distance from 3 up
        /// matches.
        /// </summary>
        public bool Includes(int distance)
        {
            return distance >= MinDistance && (!MaxDistance.HasValue || distance <= MaxDistance.Value);
        }
    }

    public sealed class WeightedBiomeDefinition
    {
        public WeightedBiomeDefinition(Map.Biome.BiomeType biome, int weight)
        {
            Biome = biome;
            Weight = weight;
        }

        public Map.Biome.BiomeType Biome { get; }
        public int Weight { get; }
    }

    public sealed class BiomeExpansionRuleDefinition
    {
        public BiomeExpansionRuleDefinition(BiomeExpansionSelectionSource selectionSource, int weight)
        {
            SelectionSource = selectionSource;
            Weight = weight;
        }

        public BiomeExpansionSelectionSource SelectionSource { get; }
        public int Weight { get; }
    }

    public sealed class InitialLandSelectionRuleDefinition
    {
        public InitialLandSelectionRuleDefinition(
            string ruleID,
            int basePointCount,
            InitialLandSelectionMethod selectionMethod)
        {
            RuleID = ruleID;
            BasePointCount = basePointCount;
            SelectionMethod = selectionMethod;
        }

        public string RuleID { get; }
        public int BasePointCount { get; }
        public InitialLandSelectionMethod SelectionMethod { get; }
    }

    public sealed class InitialLandCandidateDefinition
    {
        public InitialLandCandidateDefinition(string ruleID, Map.Biome.BiomeType biome, int weight)
        {
            RuleID = ruleID;
            Biome = biome;
            Weight = weight;
        }

        public string RuleID { get; }
        public Map.Biome.BiomeType Biome { get; }
        public int Weight { get; }
    }

    public sealed class TutorialParentGridDefinition
    {
        public TutorialParentGridDefinition(
            TutorialParentGridRuleType ruleType,
            Vector2Int? address,
            Map.Biome.BiomeType biome,
            int weight)
        {
            RuleType = ruleType;
            Address = address;
            Biome = biome;
            Weight = weight;
        }

        public TutorialParentGridRuleType RuleType { get; }
        public Vector2Int? Address { get; }
        public Map.Biome.BiomeType Biome { get; }
        public int Weight { get; }
    }

    public sealed class TutorialFixedObjectDefinition
    {
        public TutorialFixedObjectDefinition(
            Vector2Int address,
            TutorialObjectKind objectKind,
            string objectID,
            int count,
            TutorialPlacementMode placementMode,
            int? childX,
            Harvestable.HarvestableType harvestableType)
        {
            Address = address;
            ObjectKind = objectKind;
            ObjectID = objectID;
            Count = count;
            PlacementMode = placementMode;
            ChildX = childX;
            HarvestableType = harvestableType;
        }

        public Vector2Int Address { get; }
        public TutorialObjectKind ObjectKind { get; }
        public string ObjectID { get; }
        public int Count { get; }
        public TutorialPlacementMode PlacementMode { get; }
        public int? ChildX { get; }
        public Harvestable.HarvestableType HarvestableType { get; }
    }

    public sealed class PlacementRuleDefinition
    {
        public PlacementRuleDefinition(
            string ruleID,
            int edgeExclusionWidth,
            int harvestableExclusionRadius,
            int centerExclusionRadius)
        {
            RuleID = ruleID;
            EdgeExclusionWidth = edgeExclusionWidth;
            HarvestableExclusionRadius = harvestableExclusionRadius;
            CenterExclusionRadius = centerExclusionRadius;
        }

        public string RuleID { get; }
        public int EdgeExclusionWidth { get; }
        public int HarvestableExclusionRadius { get; }
        public int CenterExclusionRadius { get; }
    }

    public sealed class GridCreationMasterRepository
    {
        /// <summary>
        /// Filled once in the constructor and never changed afterwards; getters hand out these
        /// arrays directly.
        /// </summary>
        private readonly Dictionary<Map.Biome.BiomeType, BiomeHarvestableSpawnDefinition[]> _spawnsByBiome;
        private readonly Dictionary<string, HarvestableStageActivationDefinition[]> _activationsByStage;
        private readonly Dictionary<string, InitialLandCandidateDefinition[]> _initialLandCandidatesByRule;
        private readonly Dictionary<Vector2Int, Map.Biome.BiomeType> _tutorialBiomesByAddress;
        private readonly Dictionary<Vector2Int, TutorialFixedObjectDefinition[]> _tutorialObjectsByAddress;

        public GridCreationMasterRepository(
            IEnumerable<BiomeHarvestableSpawnDefinition> spawns,
            IEnumerable<HarvestableStageActivationDefinition> stageActivations,
            IEnumerable<WeightedBiomeDefinition> biomeSelections,
            IEnumerable<BiomeExpansionRuleDefinition> biomeExpansionRules,
            IEnumerable<InitialLandSelectionRuleDefinition> initialLandRules,
            IEnumerable<InitialLandCandidateDefinition> initialLandCandidates,
            IEnumerable<TutorialParentGridDefinition> tutorialParentGrids,
            IEnumerable<TutorialFixedObjectDefinition> tutorialFixedObjects,
            PlacementRuleDefinition placementRule)
        {
            // GroupBy keeps input order inside each group, so each biome's array lists its spawns
            // in the order they were supplied.
            _spawnsByBiome = spawns
                .GroupBy(definition => definition.Biome)
                .ToDictionary(group => group.Key, group => group.ToArray());
            // Ordinal comparison makes stage keys case-sensitive, so "A" and "a" are separate
            // stages; GetStageActivations must be called with the same comparer semantics in mind.
            _activationsByStage = stageActivations
                .GroupBy(definition => definition.Stage, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            // ToArray snapshots each sequence, so later changes to the caller's collections do not
            // reach these lists.
            BiomeSelections = biomeSelections.ToArray();
            BiomeExpansionRules = biomeExpansionRules.ToArray();
            InitialLandRules = initialLandRules.ToArray();
            _initialLandCandidatesByRule = initialLandCandidates
                .GroupBy(definition => definition.RuleID, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            // Materialized once because the parent-grid rows are filtered twice below, once per
            // rule type.
            var tutorialDefinitions = tutorialParentGrids.ToArray();
            // Address.Value throws if a FixedAddress row has no address, and ToDictionary throws
            // if two FixedAddress rows share an address. Rows of any other rule type than the two
            // handled here are ignored.
            _tutorialBiomesByAddress = tutorialDefinitions
                .Where(definition => definition.RuleType == TutorialParentGridRuleType.FixedAddress)
                .ToDictionary(definition => definition.Address.Value, definition => definition.Biome);
            // Fallback rows keep only biome and weight; their Address is not used.
            TutorialFallbackBiomes = tutorialDefinitions
                .Where(definition => definition.RuleType == TutorialParentGridRuleType.Fallback)
                .Select(definition => new WeightedBiomeDefinition(definition.Biome, definition.Weight))
                .ToArray();
            _tutorialObjectsByAddress = tutorialFixedObjects
                .GroupBy(definition => definition.Address)
                .ToDictionary(group => group.Key, group => group.ToArray());
            TutorialFixedObjects = tutorialFixedObjects.ToArray();
            // A null placementRule throws here; a null sequence argument makes the LINQ calls
            // above throw ArgumentNullException first.
            PlacementRule = placementRule ?? throw new ArgumentNullException(nameof(placementRule));
        }

        public IReadOnlyList<WeightedBiomeDefinition> BiomeSelections { get; }
        public IReadOnlyList<BiomeExpansionRuleDefinition> BiomeExpansionRules { get; }
        public IReadOnlyList<InitialLandSelectionRuleDefinition> InitialLandRules { get; }
        public IReadOnlyList<WeightedBiomeDefinition> TutorialFallbackBiomes { get; }
        public IReadOnlyList<TutorialFixedObjectDefinition> TutorialFixedObjects { get; }
        public PlacementRuleDefinition PlacementRule { get; }

        /// <summary>
        /// An unknown biome yields an empty list rather than null, so callers can iterate without a
        /// check.
        /// </summary>
        public IReadOnlyList<BiomeHarvestableSpawnDefinition> GetSpawns(Map.Biome.BiomeType biome)
        {
            return _spawnsByBiome.TryGetValue(biome, out var definitions)
                ? definitions
                : Array.Empty<BiomeHarvestableSpawnDefinition>();
        }

        /// <summary>
        /// A null stage makes the dictionary lookup throw ArgumentNullException instead of
        /// returning empty.
        /// </summary>
        public IReadOnlyList<HarvestableStageActivationDefinition> GetStageActivations(string stage)
        {
            return _activationsByStage.TryGetValue(stage, out var definitions)
                ? definitions
                : Array.Empty<HarvestableStageActivationDefinition>();
        }

        public IReadOnlyList<InitialLandCandidateDefinition> GetInitialLandCandidates(string ruleID)
        {
            return _initialLandCandidatesByRule.TryGetValue(ruleID, out var definitions)
                ? definitions
                : Array.Empty<InitialLandCandidateDefinition>();
        }

        /// <summary>
        /// Returns false, with biome set to the enum default, when no FixedAddress row exists for
        /// the address; fallback biomes are not consulted here.
        /// </summary>
        public bool TryGetTutorialBiome(Vector2Int address, out Map.Biome.BiomeType biome)
        {
            return _tutorialBiomesByAddress.TryGetValue(address, out biome);
        }

        public IReadOnlyList<TutorialFixedObjectDefinition> GetTutorialObjects(Vector2Int address)
        {
            return _tutorialObjectsByAddress.TryGetValue(address, out var definitions)
                ? definitions
                : Array.Empty<TutorialFixedObjectDefinition>();
        }
    }

    /// <summary>
    /// Parsed CSV with a header row; rows are stored raw and read through Get by header name.
    /// </summary>
    internal sealed class GridCreationMasterCsvTable
    {
        private readonly string _tableName;
        private readonly Dictionary<string, int> _headerIndexes;
        private readonly List<string[]> _rows;

        private GridCreationMasterCsvTable(
            string tableName,
            Dictionary<string, int> headerIndexes,
            List<string[]> rows)
        {
            _tableName = tableName;
            _headerIndexes = headerIndexes;
            _rows = rows;
        }

        public IReadOnlyList<string[]> Rows => _rows;

        public static GridCreationMasterCsvTable Parse(
            string csvText,
            string tableName)
        {
            if (csvText == null)
            {
                throw new ArgumentNullException(nameof(csvText));
            }

            // Splitting on '\n' and trimming '\r' per line accepts both LF and CRLF text, but a
            // quoted cell cannot span lines because each line is split on its own.
            var lines = csvText.Split('\n');
            if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
            {
                throw new InvalidOperationException($"{tableName}: CSV is empty.");
            }

            // Header names are trimmed; blank header cells get no mapping, so for "a,,b" only a
            // maps to 0 and b to 2. A repeated non-blank name throws.
            var headers = SplitCsvLine(lines[0].TrimEnd('\r'));
            var headerIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < headers.Count; i++)
            {
                string header = headers[i].Trim();
                if (!string.IsNullOrEmpty(header) && !headerIndexes.TryAdd(header, i))
                {
                    throw new InvalidOperationException(
                        $"{tableName}: header is duplicated: {header}");
                }
            }

            var rows = new List<string[]>();
            // Blank lines anywhere are skipped, and rows are not checked against the header count;
            // Get copes with short rows.
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                rows.Add(SplitCsvLine(line).ToArray());
            }

            return new GridCreationMasterCsvTable(tableName, headerIndexes, rows);
        }

        /// <summary>
        /// Throws on the first missing name, so a caller can fail early, since Get returns an empty
        /// string instead of throwing for an unknown header.
        /// </summary>
        public void RequireHeaders(params string[] headers)
        {
            foreach (string header in headers)
            {
                if (!_headerIndexes.ContainsKey(header))
                {
                    throw new InvalidOperationException(
                        $"{_tableName}: required header is missing: {header}");
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the header is unknown or the row is too short, otherwise
        /// the trimmed cell: with "count" at index 3 and a row of length 3, the result is "".
        /// </summary>
        public string Get(string[] row, string header)
        {
            return _headerIndexes.TryGetValue(header, out int index) && index < row.Length
                ? row[index]?.Trim() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// A quote toggles quoted mode and is never copied, except a doubled quote inside quoted
        /// mode, which yields one literal quote. Commas split cells only outside quotes. Example:
        /// a,"b,""c""",d gives a | b,"c" | d. A trailing comma gives an empty last cell, and the
        /// result always has at least one cell.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool isInsideQuote = false;

            for (int i = 0; i < line.Length; i++)
            {
                char character = line[i];
                if (character == '"')
                {
                    if (isInsideQuote && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        isInsideQuote = !isInsideQuote;
                    }

                    continue;
                }

                if (character == ',' && !isInsideQuote)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(character);
            }

            // The message carries no table name, because this helper does not receive it.
            if (isInsideQuote)
            {
                throw new InvalidOperationException("CSV contains an unterminated quoted cell.");
            }

            result.Add(current.ToString());
            return result;
        }
    }
}
