/*
 * Loads nine CSV master tables as Unity text assets through Addressables, turns each into an array
 * of typed definitions, checks the tables against each other, and wraps the result in a
 * GridCreationMasterRepository. LoadAsync only fetches the texts and hands them to Parse, which
 * can also be called directly with a prepared dictionary. Each table is read through
 * GridCreationMasterCsvTable, and every row goes through small helpers that throw
 * InvalidOperationException naming the table and column. Validate runs only after every table has
 * been parsed, so the cross-table checks see complete sets. Any failure throws before a repository
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Harvestable;
using Map.Biome;

namespace Map.GridManagerHelpers
{
    public static class GridCreationMasterCsvLoader
    {
        /// <summary>
        /// Each name is the Addressables key for its asset, the dictionary key Parse expects, and
        /// the prefix used in error messages.
        /// </summary>
        public const string BiomeHarvestableSpawnTable = "BiomeHarvestableSpawnTable";
        public const string HarvestableStageActivationTable = "HarvestableStageActivationTable";
        public const string BiomeSelectionTable = "BiomeSelectionTable";
        public const string BiomeExpansionRuleTable = "BiomeExpansionRuleTable";
        public const string InitialLandSelectionRuleTable = "InitialLandSelectionRuleTable";
        public const string InitialLandCandidateTable = "InitialLandCandidateTable";
        public const string TutorialParentGridTable = "TutorialParentGridTable";
        public const string TutorialFixedObjectTable = "TutorialFixedObjectTable";
        public const string PlacementRuleTable = "PlacementRuleTable";

        /// <summary>
        /// The order here sets both the load order in LoadAsync and which missing key Parse reports
        /// first. A new table needs an entry here as well as a parse call and a repository argument
        /// in Parse.
        /// </summary>
        private static readonly string[] TABLE_NAMES =
        {
            BiomeHarvestableSpawnTable,
            HarvestableStageActivationTable,
            BiomeSelectionTable,
            BiomeExpansionRuleTable,
            InitialLandSelectionRuleTable,
            InitialLandCandidateTable,
            TutorialParentGridTable,
            TutorialFixedObjectTable,
            PlacementRuleTable
        };

        /// <summary>
        /// Exposes the required key set, for example so a caller can build the dictionary that
        /// Parse expects.
        /// </summary>
        public static IReadOnlyList<string> TableNames => TABLE_NAMES;

        /// <summary>
        /// Assets are awaited one after another. The first key that comes back null throws at once,
        /// so the tables after it are never requested.
        /// </summary>
        public static async UniTask<GridCreationMasterRepository> LoadAsync()
        {
            // Ordinal comparison matches the exact, case-sensitive key lookups done later in
            // Parse.
            var csvByTable = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var tableName in TABLE_NAMES)
            {
                var asset = await AddressablesLoader.LoadAssetAsync<UnityEngine.TextAsset>(tableName);
                if (asset is null)
                {
                    throw new InvalidOperationException($"[GridCreationMasterCsvLoader] CSV not found: {tableName}");
                }

                csvByTable[tableName] = asset.text;
            }

            return Parse(csvByTable);
        }

        /// <summary>
        /// Every key in TABLE_NAMES must be present before any parsing starts, and extra keys are
        /// ignored. The Parse* methods are lazy iterators, so ToArray is what actually runs their
        /// header checks and row conversions, in the order written here. It also keeps Validate
        /// from re-running the CSV parsing each time it enumerates a collection with Any, Count or
        /// Select.
        /// </summary>
        public static GridCreationMasterRepository Parse(IReadOnlyDictionary<string, string> csvByTable)
        {
            if (csvByTable == null) throw new ArgumentNullException(nameof(csvByTable));
            foreach (var tableName in TABLE_NAMES)
            {
                if (!csvByTable.ContainsKey(tableName))
                {
                    throw new InvalidOperationException($"GridCreationMaster CSV is missing: {tableName}");
                }
            }

            var spawns = ParseSpawns(csvByTable[BiomeHarvestableSpawnTable]).ToArray();
            var activations = ParseStageActivations(csvByTable[HarvestableStageActivationTable]).ToArray();
            var biomeSelections = ParseBiomeSelections(csvByTable[BiomeSelectionTable]).ToArray();
            var expansionRules = ParseExpansionRules(csvByTable[BiomeExpansionRuleTable]).ToArray();
            var initialLandRules = ParseInitialLandRules(csvByTable[InitialLandSelectionRuleTable]).ToArray();
            var initialLandCandidates = ParseInitialLandCandidates(csvByTable[InitialLandCandidateTable]).ToArray();
            var tutorialParentGrids = ParseTutorialParentGrids(csvByTable[TutorialParentGridTable]).ToArray();
            var tutorialFixedObjects = ParseTutorialFixedObjects(csvByTable[TutorialFixedObjectTable]).ToArray();
            var placementRules = ParsePlacementRules(csvByTable[PlacementRuleTable]).ToArray();

            Validate(
                spawns,
                activations,
                biomeSelections,
                expansionRules,
                initialLandRules,
                initialLandCandidates,
                tutorialParentGrids,
                tutorialFixedObjects,
                placementRules);

            // Index 0 exists because Validate has already demanded exactly one placement rule row.
            return new GridCreationMasterRepository(
                spawns,
                activations,
                biomeSelections,
                expansionRules,
                initialLandRules,
                initialLandCandidates,
                tutorialParentGrids,
                tutorialFixedObjects,
                placementRules[0]);
        }

        /// <summary>
        /// Stage is kept as raw text and is matched later against the stages defined in the
        /// activation table. Slot, Count and Weight must all be at least 1.
        /// </summary>
        private static IEnumerable<BiomeHarvestableSpawnDefinition> ParseSpawns(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, BiomeHarvestableSpawnTable);
            table.RequireHeaders("Biome", "Stage", "Slot", "HarvestableType", "Count", "Weight");

            foreach (var cell in table.Rows)
            {
                yield return new BiomeHarvestableSpawnDefinition(
                    ParsePlayableBiome(ReadRequired(table, cell, "Biome"), BiomeHarvestableSpawnTable),
                    ReadRequired(table, cell, "Stage"),
                    ParsePositiveInt(ReadRequired(table, cell, "Slot"), $"{BiomeHarvestableSpawnTable}.Slot"),
                    ParseHarvestable(ReadRequired(table, cell, "HarvestableType"), BiomeHarvestableSpawnTable),
                    ParsePositiveInt(ReadRequired(table, cell, "Count"), $"{BiomeHarvestableSpawnTable}.Count"),
                    ParsePositiveInt(ReadRequired(table, cell, "Weight"), $"{BiomeHarvestableSpawnTable}.Weight"));
            }
        }

        /// <summary>
        /// A blank MaxDistance becomes null, which Validate treats as having no upper bound. The
        /// two weights may be zero here, unlike the weights in other tables. Validate only rejects
        /// a row where both are zero.
        /// </summary>
        private static IEnumerable<HarvestableStageActivationDefinition> ParseStageActivations(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, HarvestableStageActivationTable);
            table.RequireHeaders("Stage", "MinDistance", "MaxDistance", "ActivateWeight", "InactivateWeight");

            foreach (var cell in table.Rows)
            {
                // Read with Get rather than ReadRequired because an empty value here is allowed.
                var maxText = table.Get(cell, "MaxDistance");
                yield return new HarvestableStageActivationDefinition(
                    ReadRequired(table, cell, "Stage"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "MinDistance"), $"{HarvestableStageActivationTable}.MinDistance"),
                    string.IsNullOrEmpty(maxText) ? (int?)null : ParseNonNegativeInt(maxText, $"{HarvestableStageActivationTable}.MaxDistance"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "ActivateWeight"), $"{HarvestableStageActivationTable}.ActivateWeight"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "InactivateWeight"), $"{HarvestableStageActivationTable}.InactivateWeight"));
            }
        }

        /// <summary>
        /// Each row gives a playable biome and a positive weight. Validate requires at least one
        /// row, no repeated biome, and spawn rows for every biome listed here.
        /// </summary>
        private static IEnumerable<WeightedBiomeDefinition> ParseBiomeSelections(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, BiomeSelectionTable);
            table.RequireHeaders("Biome", "Weight");

            foreach (var cell in table.Rows)
            {
                yield return new WeightedBiomeDefinition(
                    ParsePlayableBiome(ReadRequired(table, cell, "Biome"), BiomeSelectionTable),
                    ParsePositiveInt(ReadRequired(table, cell, "Weight"), $"{BiomeSelectionTable}.Weight"));
            }
        }

        /// <summary>
        /// Validate allows each SelectionSource value at most once.
        /// </summary>
        private static IEnumerable<BiomeExpansionRuleDefinition> ParseExpansionRules(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, BiomeExpansionRuleTable);
            table.RequireHeaders("SelectionSource", "Weight");

            foreach (var cell in table.Rows)
            {
                yield return new BiomeExpansionRuleDefinition(
                    ParseEnum<BiomeExpansionSelectionSource>(ReadRequired(table, cell, "SelectionSource"), $"{BiomeExpansionRuleTable}.SelectionSource"),
                    ParsePositiveInt(ReadRequired(table, cell, "Weight"), $"{BiomeExpansionRuleTable}.Weight"));
            }
        }

        /// <summary>
        /// Validate accepts exactly one row from this table, and its RuleID must have candidate
        /// rows.
        /// </summary>
        private static IEnumerable<InitialLandSelectionRuleDefinition> ParseInitialLandRules(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, InitialLandSelectionRuleTable);
            table.RequireHeaders("RuleID", "BasePointCount", "SelectionMethod");

            foreach (var cell in table.Rows)
            {
                yield return new InitialLandSelectionRuleDefinition(
                    ReadRequired(table, cell, "RuleID"),
                    ParsePositiveInt(ReadRequired(table, cell, "BasePointCount"), $"{InitialLandSelectionRuleTable}.BasePointCount"),
                    ParseEnum<InitialLandSelectionMethod>(ReadRequired(table, cell, "SelectionMethod"), $"{InitialLandSelectionRuleTable}.SelectionMethod"));
            }
        }

        /// <summary>
        /// Rows belong to a rule through RuleID. A (RuleID, Biome) pair may appear only once, and
        /// RuleID must name a row of the selection rule table.
        /// </summary>
        private static IEnumerable<InitialLandCandidateDefinition> ParseInitialLandCandidates(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, InitialLandCandidateTable);
            table.RequireHeaders("RuleID", "Biome", "Weight");

            foreach (var cell in table.Rows)
            {
                yield return new InitialLandCandidateDefinition(
                    ReadRequired(table, cell, "RuleID"),
                    ParsePlayableBiome(ReadRequired(table, cell, "Biome"), InitialLandCandidateTable),
                    ParsePositiveInt(ReadRequired(table, cell, "Weight"), $"{InitialLandCandidateTable}.Weight"));
            }
        }

        /// <summary>
        /// The columns that are read depend on RuleType, although all five headers must exist. A
        /// FixedAddress row with AddressX -2 and AddressY 5 gives the address (-2, 5) and weight 0,
        /// even if its Weight cell is filled. A Fallback row may leave the address blank and gets a
        /// null address with its positive Weight. Any other rule type gets a null address and
        /// weight 0. Biome is required on every row.
        /// </summary>
        private static IEnumerable<TutorialParentGridDefinition> ParseTutorialParentGrids(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, TutorialParentGridTable);
            table.RequireHeaders("RuleType", "AddressX", "AddressY", "Biome", "Weight");

            foreach (var cell in table.Rows)
            {
                var ruleType = ParseEnum<TutorialParentGridRuleType>(ReadRequired(table, cell, "RuleType"), $"{TutorialParentGridTable}.RuleType");
                // ParseInt, not a non-negative parse, so parent grid addresses may be negative.
                var address = ruleType == TutorialParentGridRuleType.FixedAddress
                    ? new UnityEngine.Vector2Int(
                        ParseInt(ReadRequired(table, cell, "AddressX"), $"{TutorialParentGridTable}.AddressX"),
                        ParseInt(ReadRequired(table, cell, "AddressY"), $"{TutorialParentGridTable}.AddressY"))
                    : (UnityEngine.Vector2Int?)null;
                var weight = ruleType == TutorialParentGridRuleType.Fallback
                    ? ParsePositiveInt(ReadRequired(table, cell, "Weight"), $"{TutorialParentGridTable}.Weight")
                    : 0;
                yield return new TutorialParentGridDefinition(
                    ruleType,
                    address,
                    ParsePlayableBiome(ReadRequired(table, cell, "Biome"), TutorialParentGridTable),
                    weight);
            }
        }

        /// <summary>
        /// ObjectID is kept as text for every kind. Only Harvestable rows also parse it into a
        /// HarvestableType; other kinds get Undefined, so an unknown name fails only on Harvestable
        /// rows. ChildX is optional here, and whether it is allowed depends on PlacementMode,
        /// checked in ValidateTutorialFixedObject.
        /// </summary>
        private static IEnumerable<TutorialFixedObjectDefinition> ParseTutorialFixedObjects(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, TutorialFixedObjectTable);
            table.RequireHeaders("AddressX", "AddressY", "ObjectKind", "ObjectID", "Count", "PlacementMode", "ChildX");

            foreach (var cell in table.Rows)
            {
                var kind = ParseEnum<TutorialObjectKind>(ReadRequired(table, cell, "ObjectKind"), $"{TutorialFixedObjectTable}.ObjectKind");
                var objectId = ReadRequired(table, cell, "ObjectID");
                var childText = table.Get(cell, "ChildX");
                yield return new TutorialFixedObjectDefinition(
                    new UnityEngine.Vector2Int(
                        ParseInt(ReadRequired(table, cell, "AddressX"), $"{TutorialFixedObjectTable}.AddressX"),
                        ParseInt(ReadRequired(table, cell, "AddressY"), $"{TutorialFixedObjectTable}.AddressY")),
                    kind,
                    objectId,
                    ParsePositiveInt(ReadRequired(table, cell, "Count"), $"{TutorialFixedObjectTable}.Count"),
                    ParseEnum<TutorialPlacementMode>(ReadRequired(table, cell, "PlacementMode"), $"{TutorialFixedObjectTable}.PlacementMode"),
                    string.IsNullOrEmpty(childText) ? (int?)null : ParseNonNegativeInt(childText, $"{TutorialFixedObjectTable}.ChildX"),
                    kind == TutorialObjectKind.Harvestable ? ParseHarvestable(objectId, TutorialFixedObjectTable) : HarvestableType.Undefined);
            }
        }

        /// <summary>
        /// The values only need to be non-negative here. Validate then checks them against the grid
        /// size of 20 and the center span of 10.
        /// </summary>
        private static IEnumerable<PlacementRuleDefinition> ParsePlacementRules(string csv)
        {
            var table = GridCreationMasterCsvTable.Parse(csv, PlacementRuleTable);
            table.RequireHeaders("RuleID", "EdgeExclusionWidth", "HarvestableExclusionRadius", "CenterExclusionRadius");

            foreach (var cell in table.Rows)
            {
                yield return new PlacementRuleDefinition(
                    ReadRequired(table, cell, "RuleID"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "EdgeExclusionWidth"), $"{PlacementRuleTable}.EdgeExclusionWidth"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "HarvestableExclusionRadius"), $"{PlacementRuleTable}.HarvestableExclusionRadius"),
                    ParseNonNegativeInt(ReadRequired(table, cell, "CenterExclusionRadius"), $"{PlacementRuleTable}.CenterExclusionRadius"));
            }
        }

        /// <summary>
        /// The checks run in a fixed order: uniqueness, then row counts, cross-table references,
        /// stage coverage, placement limits and tutorial objects. The first failure throws, so a
        /// table with several problems reports only the earliest one.
        /// </summary>
        private static void Validate(
            IReadOnlyCollection<BiomeHarvestableSpawnDefinition> spawns,
            IReadOnlyCollection<HarvestableStageActivationDefinition> activations,
            IReadOnlyCollection<WeightedBiomeDefinition> biomeSelections,
            IReadOnlyCollection<BiomeExpansionRuleDefinition> expansionRules,
            IReadOnlyCollection<InitialLandSelectionRuleDefinition> initialLandRules,
            IReadOnlyCollection<InitialLandCandidateDefinition> initialLandCandidates,
            IReadOnlyCollection<TutorialParentGridDefinition> tutorialParentGrids,
            IReadOnlyCollection<TutorialFixedObjectDefinition> tutorialFixedObjects,
            IReadOnlyCollection<PlacementRuleDefinition> placementRules)
        {
            RequireUnique(biomeSelections.Select(value => value.Biome), BiomeSelectionTable);
            RequireUnique(expansionRules.Select(value => value.SelectionSource), BiomeExpansionRuleTable);
            RequireUnique(initialLandRules.Select(value => value.RuleID), InitialLandSelectionRuleTable);
            RequireUnique(initialLandCandidates.Select(value => (value.RuleID, value.Biome)), InitialLandCandidateTable);
            // Only FixedAddress rows take part, and the parser gives every such row an address, so
            // reading Value cannot hit null here.
            RequireUnique(tutorialParentGrids.Where(value => value.RuleType == TutorialParentGridRuleType.FixedAddress).Select(value => value.Address!.Value), TutorialParentGridTable);
            RequireUnique(placementRules.Select(value => value.RuleID), PlacementRuleTable);

            if (biomeSelections.Count == 0) throw new InvalidOperationException($"{BiomeSelectionTable}: at least one row is required.");
            if (initialLandRules.Count != 1) throw new InvalidOperationException($"{InitialLandSelectionRuleTable}: exactly one active rule is required.");
            if (placementRules.Count != 1) throw new InvalidOperationException($"{PlacementRuleTable}: exactly one active rule is required.");
            if (!tutorialParentGrids.Any(value => value.RuleType == TutorialParentGridRuleType.Fallback))
            {
                throw new InvalidOperationException($"{TutorialParentGridTable}: at least one Fallback row is required.");
            }

            // RuleIDs are compared ordinally, so "a" and "A" are different rules.
            var ruleIds = new HashSet<string>(initialLandRules.Select(value => value.RuleID), StringComparer.Ordinal);
            foreach (var candidate in initialLandCandidates)
            {
                if (!ruleIds.Contains(candidate.RuleID))
                {
                    throw new InvalidOperationException($"{InitialLandCandidateTable}: RuleID is not defined: {candidate.RuleID}");
                }
            }

            // Together with the loop above, this makes the candidate table and the single rule
            // agree both ways.
            foreach (var rule in initialLandRules)
            {
                if (!initialLandCandidates.Any(candidate => string.Equals(candidate.RuleID, rule.RuleID, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException($"{InitialLandCandidateTable}: no candidates for RuleID: {rule.RuleID}");
                }
            }

            // A null MaxDistance skips the range check because the row has no upper bound. Weights
            // of 0 and 0 would leave nothing to pick, so that row is rejected, while 0 and 5
            // passes.
            foreach (var activation in activations)
            {
                if (activation.MaxDistance.HasValue && activation.MaxDistance.Value < activation.MinDistance)
                {
                    throw new InvalidOperationException($"{HarvestableStageActivationTable}: MaxDistance is below MinDistance: {activation.Stage}");
                }
                if (activation.ActivateWeight + activation.InactivateWeight <= 0)
                {
                    throw new InvalidOperationException($"{HarvestableStageActivationTable}: activation weights are both zero: {activation.Stage}");
                }
            }
            // For each stage, every whole distance from 0 to 10 must be matched by the Includes of
            // exactly one row. If two rows both include distance 4, the count is 2 and this
            // throws. If no row includes distance 7, the count is 0 and it also throws. Distances
            // above 10 are not checked.
            foreach (var stage in activations.GroupBy(value => value.Stage, StringComparer.Ordinal))
            {
                for (var distance = 0; distance <= 10; distance++)
                {
                    if (stage.Count(value => value.Includes(distance)) != 1)
                    {
                        throw new InvalidOperationException($"{HarvestableStageActivationTable}: stage '{stage.Key}' must have exactly one rule at distance {distance}.");
                    }
                }
            }

            // Spawn stages must exist in the activation table. The reverse is not required, so an
            // activation stage with no spawns passes.
            var stages = new HashSet<string>(activations.Select(value => value.Stage), StringComparer.Ordinal);
            foreach (var spawn in spawns)
            {
                if (!stages.Contains(spawn.Stage))
                {
                    throw new InvalidOperationException($"{BiomeHarvestableSpawnTable}: Stage is not defined: {spawn.Stage}");
                }
            }
            // Only biomes from the selection table are checked. Spawn rows for other playable
            // biomes are allowed.
            foreach (var biome in biomeSelections.Select(value => value.Biome))
            {
                if (!spawns.Any(value => value.Biome == biome))
                {
                    throw new InvalidOperationException($"{BiomeHarvestableSpawnTable}: no spawn rows for biome: {biome}");
                }
            }

            // Single cannot fail here because the count was checked above.
            var placementRule = placementRules.Single();
            // Exclusion applies on both edges of a 20-cell side. A width of 9 leaves 2 cells and
            // passes, while a width of 10 leaves none and throws.
            if (placementRule.EdgeExclusionWidth * 2 >= 20)
            {
                throw new InvalidOperationException($"{PlacementRuleTable}: EdgeExclusionWidth removes the entire grid.");
            }
            if (placementRule.HarvestableExclusionRadius >= 20)
            {
                throw new InvalidOperationException($"{PlacementRuleTable}: HarvestableExclusionRadius must be below the grid size.");
            }
            // The limit of 10 is the usable center span named in the message, so a radius of 9
            // passes and 10 throws.
            if (placementRule.CenterExclusionRadius >= 10)
            {
                throw new InvalidOperationException($"{PlacementRuleTable}: CenterExclusionRadius removes the entire usable center span.");
            }

            foreach (var fixedObject in tutorialFixedObjects)
            {
                ValidateTutorialFixedObject(fixedObject);
            }

            // At most one FixedChild object per parent grid address, even if the rows use
            // different ChildX values.
            RequireUnique(tutorialFixedObjects.Where(value => value.PlacementMode == TutorialPlacementMode.FixedChild).Select(value => value.Address), $"{TutorialFixedObjectTable}.FixedChild");
        }

        /// <summary>
        /// Each placement mode allows a fixed combination of kind, count and ChildX. FixedChild
        /// needs one Harvestable with ChildX from 0 to 19; the parser already rules out negatives.
        /// Random needs a Harvestable without ChildX, at any positive count. ForcePlacePortal needs
        /// one UniqueObject without ChildX.
        /// </summary>
        private static void ValidateTutorialFixedObject(TutorialFixedObjectDefinition definition)
        {
            switch (definition.PlacementMode)
            {
                case TutorialPlacementMode.FixedChild:
                    if (definition.ObjectKind != TutorialObjectKind.Harvestable || definition.Count != 1 || !definition.ChildX.HasValue)
                    {
                        throw new InvalidOperationException($"{TutorialFixedObjectTable}: FixedChild requires one Harvestable and ChildX.");
                    }
                    if (definition.ChildX.Value >= 20)
                    {
                        throw new InvalidOperationException($"{TutorialFixedObjectTable}: ChildX is outside the ParentGrid: {definition.ChildX}");
                    }
                    break;

                case TutorialPlacementMode.Random:
                    if (definition.ObjectKind != TutorialObjectKind.Harvestable || definition.ChildX.HasValue)
                    {
                        throw new InvalidOperationException($"{TutorialFixedObjectTable}: Random currently supports Harvestable without ChildX.");
                    }
                    break;

                case TutorialPlacementMode.ForcePlacePortal:
                    if (definition.ObjectKind != TutorialObjectKind.UniqueObject || definition.Count != 1 || definition.ChildX.HasValue)
                    {
                        throw new InvalidOperationException($"{TutorialFixedObjectTable}: ForcePlacePortal requires one UniqueObject without ChildX.");
                    }
                    break;

                // A PlacementMode without a case here fails every row that uses it, so a new mode
                // needs its own case.
                default:
                    throw new ArgumentOutOfRangeException(nameof(definition.PlacementMode), definition.PlacementMode, null);
            }
        }

        /// <summary>
        /// A value made only of whitespace counts as missing. The value is returned exactly as Get
        /// gives it. The message names the header but not the table.
        /// </summary>
        private static string ReadRequired(GridCreationMasterCsvTable table, string[] row, string header)
        {
            var value = table.Get(row, header);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException($"Required value is empty: {header}");
            return value;
        }

        /// <summary>
        /// Undefined and Num parse as enum members but are rejected, because neither is a playable
        /// biome.
        /// </summary>
        private static BiomeType ParsePlayableBiome(string value, string context)
        {
            var biome = ParseEnum<BiomeType>(value, context);
            if (biome == BiomeType.Undefined || biome == BiomeType.Num)
            {
                throw new InvalidOperationException($"{context}: biome is not playable: {value}");
            }
            return biome;
        }

        /// <summary>
        /// Undefined is a defined member, so ParseEnum alone would accept it.
        /// </summary>
        private static HarvestableType ParseHarvestable(string value, string context)
        {
            var type = ParseEnum<HarvestableType>(value, context);
            if (type == HarvestableType.Undefined)
            {
                throw new InvalidOperationException($"{context}: HarvestableType is invalid: {value}");
            }
            return type;
        }

        /// <summary>
        /// Matching is case-sensitive. Enum.TryParse also accepts numeric strings, so IsDefined is
        /// what rejects a number such as "99" with no matching member. A numeric string equal to a
        /// defined value is still accepted.
        /// </summary>
        private static T ParseEnum<T>(string value, string context) where T : struct
        {
            if (!Enum.TryParse<T>(value, ignoreCase: false, out var parsed) || !Enum.IsDefined(typeof(T), parsed))
            {
                throw new InvalidOperationException($"{context}: invalid {typeof(T).Name}: {value}");
            }
            return parsed;
        }

        private static int ParsePositiveInt(string value, string context)
        {
            var parsed = ParseInt(value, context);
            if (parsed <= 0) throw new InvalidOperationException($"{context}: value must be positive: {value}");
            return parsed;
        }

        private static int ParseNonNegativeInt(string value, string context)
        {
            var parsed = ParseInt(value, context);
            if (parsed < 0) throw new InvalidOperationException($"{context}: value must be non-negative: {value}");
            return parsed;
        }

        /// <summary>
        /// Text outside the int range, such as "3000000000", fails TryParse and is reported as an
        /// invalid integer rather than overflowing.
        /// </summary>
        private static int ParseInt(string value, string context)
        {
            if (!int.TryParse(value, out var parsed)) throw new InvalidOperationException($"{context}: invalid integer: {value}");
            return parsed;
        }

        /// <summary>
        /// Duplicates are found with default equality: ordinal for strings, and component-wise for
        /// tuples and Vector2Int. The message lists every repeated key, not just the first. An
        /// empty sequence passes.
        /// </summary>
        private static void RequireUnique<T>(IEnumerable<T> values, string context)
        {
            var duplicates = values.GroupBy(value => value).Where(group => group.Count() > 1).Select(group => group.Key).ToArray();
            if (duplicates.Length > 0)
            {
                throw new InvalidOperationException($"{context}: duplicate values: {string.Join(", ", duplicates)}");
            }
        }
    }
}
