/*
 * Loads four special-mission CSV tables through Addressables, turns their rows into read-only
 * definition objects, checks them against each other and against the game databases, and returns a
 * SpecialMissionMasterRepository. LoadAsync awaits the four assets one after another and parses
 * each one with SpecialMissionMasterCsvTable, which maps header names to columns, splits quoted
 * fields and drops rows marked "x" in a Skip column. Validate then checks uniqueness, cross-table
 * mission references, unlock chains, grid ranges and database lookups before the repository is
 * built. Any bad row throws, so loading stops instead of silently dropping data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams;
using GameRule.SpecialMission;
using Harvestable;
using Items;
using Items.Tag;
using Map;
using Map.Biome;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;
using FamType = Fams.EditIfFamAdd.FamType;

namespace GameRule.SpecialMission
{
    /// <summary>
    /// Stateless entry point. Only LoadAsync is public, and every helper either returns a parsed
    /// value or throws InvalidOperationException or ArgumentOutOfRangeException with a message
    /// naming the table and column.
    /// </summary>
    public static class SpecialMissionMasterCsvLoader
    {
        /// <summary>
        /// Default Addressables keys. The Parse methods always pass these defaults as table names,
        /// so parse and validation messages show them even when LoadAsync is given other addresses.
        /// </summary>
        private const string DefaultPropertyAddress = "SpecialMissionProperty";
        private const string DefaultInitialResourcesAddress = "SpecialMissionInitialResources";
        private const string DefaultBiomeDataAddress = "SpecialMissionBiomeData";
        private const string DefaultFixedObjectAddress = "SpecialMissionFixedObject";

        public static async UniTask<SpecialMissionMasterRepository> LoadAsync(
            string propertyAddress = DefaultPropertyAddress,
            string initialResourcesAddress = DefaultInitialResourcesAddress,
            string biomeDataAddress = DefaultBiomeDataAddress,
            string fixedObjectAddress = DefaultFixedObjectAddress)
        {
            // Each asset is awaited before the next starts, so a missing first table throws before
            // the later ones are requested.
            TextAsset propertyCsv = await LoadCsvAsync(propertyAddress);
            TextAsset initialResourcesCsv = await LoadCsvAsync(initialResourcesAddress);
            TextAsset biomeDataCsv = await LoadCsvAsync(biomeDataAddress);
            TextAsset fixedObjectCsv = await LoadCsvAsync(fixedObjectAddress);

            // ToList forces each lazy iterator here, so parse errors surface before validation.
            // Validate also enumerates definitions several times, and a plain iterator would
            // re-parse the CSV on each pass.
            List<SpecialMissionDefinition> definitions = ParseProperties(propertyCsv.text).ToList();
            List<SpecialMissionInitialResourceDefinition> resources = ParseInitialResources(initialResourcesCsv.text).ToList();
            List<SpecialMissionBiomeDefinition> biomes = ParseBiomes(biomeDataCsv.text).ToList();
            List<SpecialMissionFixedObjectDefinition> fixedObjects = ParseFixedObjects(fixedObjectCsv.text).ToList();

            // Validate throws on the first problem it finds, so a repository is only built from
            // tables that passed every check.
            Validate(definitions, resources, biomes, fixedObjects);
            return new SpecialMissionMasterRepository(definitions, resources, biomes, fixedObjects);
        }

        /// <summary>
        /// Turns a null result from the loader into an exception that names the address, so callers
        /// never receive a null asset.
        /// </summary>
        private static async UniTask<TextAsset> LoadCsvAsync(string address)
        {
            TextAsset csv = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);
            if (csv == null)
            {
                throw new InvalidOperationException("[SpecialMissionMasterCsvLoader] CSV not found: " + address);
            }
            return csv;
        }

        /// <summary>
        /// Because this is an iterator method, the table parse and the header check do not run when
        /// it is called. They run on the first enumeration, which is the ToList in LoadAsync.
        /// </summary>
        private static IEnumerable<SpecialMissionDefinition> ParseProperties(string csvText)
        {
            SpecialMissionMasterCsvTable table = SpecialMissionMasterCsvTable.Parse(
                csvText,
                DefaultPropertyAddress);
            // Optional columns such as OtherPatron0 and UnlockRequiredMission must still exist as
            // headers. Only their cells may be blank.
            table.RequireHeaders("MissionType", "HostPatron", "HostFaceExpression", "OtherPatron0", "OtherPatron1", "Order", "InitPactPool", "UnlockRequiredMission");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                MissionType missionType = ParseEnum<MissionType>(ReadRequired(table, row, "MissionType"), "SpecialMissionProperty.MissionType");
                Patron ownerPatron = ParseEnum<Patron>(ReadRequired(table, row, "HostPatron"), "SpecialMissionProperty.HostPatron");
                // The host patron always comes first in the patron list, followed by up to two
                // others in column order. Blank optional cells add nothing.
                List<Patron> patrons = new List<Patron> { ownerPatron };
                AddOptionalPatron(table, row, "OtherPatron0", patrons);
                AddOptionalPatron(table, row, "OtherPatron1", patrons);
                string unlockRequiredMissionText = table.Get(row, "UnlockRequiredMission");
                // A blank cell means there is no requirement and is stored as Undefined. Written
                // text must name a real mission, so typing "Undefined" parses successfully but is
                // rejected just below. This keeps Undefined reachable only through a blank cell.
                MissionType unlockRequiredMission = string.IsNullOrWhiteSpace(unlockRequiredMissionText)
                    ? MissionType.Undefined
                    : ParseEnum<MissionType>(unlockRequiredMissionText, "SpecialMissionProperty.UnlockRequiredMission");
                if (string.IsNullOrWhiteSpace(unlockRequiredMissionText) == false
                    && (unlockRequiredMission == MissionType.Undefined || unlockRequiredMission == MissionType.Num))
                {
                    throw new InvalidOperationException(
                        "SpecialMissionProperty UnlockRequiredMission is invalid: " + unlockRequiredMissionText);
                }

                // Order accepts any int, including zero and negatives. HostFaceExpression and
                // InitPactPool are passed as trimmed text and may be empty.
                yield return new SpecialMissionDefinition(
                    missionType,
                    ownerPatron,
                    patrons.ToArray(),
                    table.Get(row, "HostFaceExpression"),
                    ParseInt(ReadRequired(table, row, "Order"), "SpecialMissionProperty.Order"),
                    table.Get(row, "InitPactPool"),
                    unlockRequiredMission);
            }
        }

        /// <summary>
        /// Each non-skipped row becomes one starting resource. Count must be at least 1. What Key
        /// refers to depends on Type, and that is checked later in ValidateInitialResource, once
        /// all tables are parsed.
        /// </summary>
        private static IEnumerable<SpecialMissionInitialResourceDefinition> ParseInitialResources(string csvText)
        {
            SpecialMissionMasterCsvTable table = SpecialMissionMasterCsvTable.Parse(
                csvText,
                DefaultInitialResourcesAddress);
            table.RequireHeaders("MissionType", "Type", "Key", "Count");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new SpecialMissionInitialResourceDefinition(
                    ParseEnum<MissionType>(ReadRequired(table, row, "MissionType"), "SpecialMissionInitialResources.MissionType"),
                    ParseEnum<SpecialMissionInitialResourceType>(ReadRequired(table, row, "Type"), "SpecialMissionInitialResources.Type"),
                    ReadRequired(table, row, "Key"),
                    ParsePositiveInt(ReadRequired(table, row, "Count"), "SpecialMissionInitialResources.Count"));
            }
        }

        /// <summary>
        /// Each row assigns one biome to one parent-grid address of a mission. Duplicate addresses,
        /// the coordinate range and the required (0,0) entry are checked later in Validate.
        /// </summary>
        private static IEnumerable<SpecialMissionBiomeDefinition> ParseBiomes(string csvText)
        {
            SpecialMissionMasterCsvTable table = SpecialMissionMasterCsvTable.Parse(
                csvText,
                DefaultBiomeDataAddress);
            table.RequireHeaders("MissionType", "Biome", "AddressX", "AddressY");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new SpecialMissionBiomeDefinition(
                    ParseEnum<MissionType>(ReadRequired(table, row, "MissionType"), "SpecialMissionBiomeData.MissionType"),
                    ParseEnum<BiomeType>(ReadRequired(table, row, "Biome"), "SpecialMissionBiomeData.Biome"),
                    new Vector2Int(
                        ParseInt(ReadRequired(table, row, "AddressX"), "SpecialMissionBiomeData.AddressX"),
                        ParseInt(ReadRequired(table, row, "AddressY"), "SpecialMissionBiomeData.AddressY")));
            }
        }

        /// <summary>
        /// ObjectID is read once and interpreted according to ObjectKind. Harvestable and Fam IDs
        /// must be enum names, while UniqueObject IDs stay raw strings.
        /// </summary>
        private static IEnumerable<SpecialMissionFixedObjectDefinition> ParseFixedObjects(string csvText)
        {
            SpecialMissionMasterCsvTable table = SpecialMissionMasterCsvTable.Parse(
                csvText,
                DefaultFixedObjectAddress);
            table.RequireHeaders("MissionType", "TargetGridX", "TargetGridY", "ObjectKind", "ObjectID", "SpawnCount", "PlacePointType");

            foreach (string[] row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                SpecialMissionFixedObjectKind objectKind = ParseEnum<SpecialMissionFixedObjectKind>(
                    ReadRequired(table, row, "ObjectKind"), "SpecialMissionFixedObject.ObjectKind");
                string objectID = ReadRequired(table, row, "ObjectID");
                // These defaults stay in place for kinds that do not use them. For example, a
                // UniqueObject row keeps Undefined and None and is later matched by its raw ID
                // against the UniqueObjectIDs constants.
                HarvestableType harvestableType = HarvestableType.Undefined;
                FamType famType = FamType.None;
                switch (objectKind)
                {
                    case SpecialMissionFixedObjectKind.Harvestable:
                        harvestableType = ParseEnum<HarvestableType>(objectID, "SpecialMissionFixedObject.ObjectID");
                        break;
                    case SpecialMissionFixedObjectKind.Fam:
                        famType = ParseEnum<FamType>(objectID, "SpecialMissionFixedObject.ObjectID");
                        break;
                    // Case order does not matter in a C# switch. ParseEnum already rejects names
                    // that are not defined, so this branch is reached only by a defined kind that
                    // has no case here.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(objectKind), objectKind, null);
                    case SpecialMissionFixedObjectKind.UniqueObject:
                        break;
                }

                yield return new SpecialMissionFixedObjectDefinition(
                    ParseEnum<MissionType>(ReadRequired(table, row, "MissionType"), "SpecialMissionFixedObject.MissionType"),
                    new Vector2Int(
                        ParseInt(ReadRequired(table, row, "TargetGridX"), "SpecialMissionFixedObject.TargetGridX"),
                        ParseInt(ReadRequired(table, row, "TargetGridY"), "SpecialMissionFixedObject.TargetGridY")),
                    objectKind,
                    objectID,
                    ParsePositiveInt(ReadRequired(table, row, "SpawnCount"), "SpecialMissionFixedObject.SpawnCount"),
                    ParseEnum<SpecialMissionPlacePointType>(ReadRequired(table, row, "PlacePointType"), "SpecialMissionFixedObject.PlacePointType"),
                    harvestableType,
                    famType);
            }
        }

        /// <summary>
        /// The order matters here. The uniqueness check on MissionType runs before
        /// ValidateUnlockRequirements, whose ToDictionary would otherwise fail on duplicate keys.
        /// The missionTypes set is then built from the definitions and acts as the reference list
        /// for every other table.
        /// </summary>
        private static void Validate(
            IReadOnlyCollection<SpecialMissionDefinition> definitions,
            IReadOnlyCollection<SpecialMissionInitialResourceDefinition> resources,
            IReadOnlyCollection<SpecialMissionBiomeDefinition> biomes,
            IReadOnlyCollection<SpecialMissionFixedObjectDefinition> fixedObjects)
        {
            ValidateUnique(definitions.Select(definition => definition.MissionType), "SpecialMissionProperty.MissionType");
            // Uniqueness is per mission and address pair, so two missions may both use (0,0), but
            // one mission cannot list the same address twice.
            ValidateUnique(biomes.Select(biome => (biome.MissionType, biome.Address)), "SpecialMissionBiomeData MissionType+Address");

            foreach (SpecialMissionDefinition definition in definitions)
            {
                ValidateMissionDefinition(definition);
            }

            // Every mission referenced from the resource, biome and fixed-object tables, and from
            // unlock requirements, must appear in this set.
            HashSet<MissionType> missionTypes = new HashSet<MissionType>(definitions.Select(definition => definition.MissionType));
            ValidateUnlockRequirements(definitions, missionTypes);

            foreach (SpecialMissionInitialResourceDefinition resource in resources)
            {
                RequireDefinedMission(missionTypes, resource.MissionType, "SpecialMissionInitialResources.MissionType");
                ValidateInitialResource(resource);
            }

            foreach (SpecialMissionBiomeDefinition biome in biomes)
            {
                RequireDefinedMission(missionTypes, biome.MissionType, "SpecialMissionBiomeData.MissionType");
                ValidateBiome(biome);
                ValidateParentGridAddress(biome.Address, DefaultBiomeDataAddress);
            }

            // The reflection scan runs once per load and is shared by every UniqueObject row.
            HashSet<string> uniqueObjectIDs = GetUniqueObjectIDs();
            // Records the (mission, grid) pairs that already have a Center object. Only Center
            // rows are added.
            HashSet<(MissionType MissionType, Vector2Int TargetGrid)> centerPositions = new HashSet<(MissionType, Vector2Int)>();
            foreach (SpecialMissionFixedObjectDefinition fixedObject in fixedObjects)
            {
                RequireDefinedMission(missionTypes, fixedObject.MissionType, "SpecialMissionFixedObject.MissionType");
                ValidateParentGridAddress(fixedObject.TargetGrid, DefaultFixedObjectAddress);
                ValidateFixedObject(fixedObject, uniqueObjectIDs);

                // Only Center placements carry extra rules. Rows with any other place point type
                // may repeat on the same grid and may use any spawn count of at least 1.
                if (fixedObject.PlacePointType != SpecialMissionPlacePointType.Center)
                {
                    continue;
                }

                if (fixedObject.SpawnCount != 1)
                {
                    throw new InvalidOperationException(
                        $"SpecialMissionFixedObject Center SpawnCount must be 1: {fixedObject.MissionType} {fixedObject.TargetGrid}");
                }
                if (fixedObject.TargetGrid == Vector2Int.zero)
                {
                    throw new InvalidOperationException(
                        $"SpecialMissionFixedObject Center cannot be used at (0,0): {fixedObject.MissionType}");
                }
                // HashSet.Add returns false for a pair that is already present. For example, a
                // second Center row for the same mission at (1,0) fails here.
                if (centerPositions.Add((fixedObject.MissionType, fixedObject.TargetGrid)) == false)
                {
                    throw new InvalidOperationException(
                        $"SpecialMissionFixedObject Center duplicated: {fixedObject.MissionType} {fixedObject.TargetGrid}");
                }
            }

            // Every defined mission needs a biome at the origin. A mission whose biomes are only
            // at (1,0) and (0,1) throws. Missions are checked in HashSet order, so which one is
            // reported first when several fail is not fixed.
            foreach (MissionType missionType in missionTypes)
            {
                bool hasCenter = biomes.Any(biome => biome.MissionType == missionType && biome.Address == Vector2Int.zero);
                if (hasCenter == false)
                {
                    throw new InvalidOperationException($"SpecialMissionBiomeData (0,0) is missing: {missionType}");
                }
            }
        }

        /// <summary>
        /// ParseEnum accepts any defined name, including the sentinel values Undefined and Num, so
        /// those sentinels are rejected here instead.
        /// </summary>
        private static void ValidateMissionDefinition(SpecialMissionDefinition definition)
        {
            MissionType missionType = definition.MissionType;
            if (missionType == MissionType.Undefined || missionType == MissionType.Num)
            {
                throw new InvalidOperationException(
                    $"SpecialMissionProperty MissionType is invalid: {definition.MissionType}");
            }
            if (definition.OwnerPatron == Patron.Undefined)
            {
                throw new InvalidOperationException(
                    $"SpecialMissionProperty HostPatron is invalid: {definition.MissionType}");
            }
            // MissionPatrons holds the host plus the optional patrons, so this catches an
            // "Undefined" written in OtherPatron0 or OtherPatron1.
            if (definition.MissionPatrons.Any(patron => patron == Patron.Undefined))
            {
                throw new InvalidOperationException(
                    $"SpecialMissionProperty Patron is invalid: {definition.MissionType}");
            }
        }

        /// <summary>
        /// For each mission with a requirement, follows the chain of UnlockRequiredMission links
        /// until it reaches Undefined. A mission seen twice means the chain loops. Each definition
        /// walks its whole chain, so a chain of n missions costs up to n steps per definition.
        /// </summary>
        private static void ValidateUnlockRequirements(
            IReadOnlyCollection<SpecialMissionDefinition> definitions,
            IReadOnlyCollection<MissionType> missionTypes)
        {
            Dictionary<MissionType, SpecialMissionDefinition> definitionMap = definitions.ToDictionary(
                definition => definition.MissionType);

            foreach (SpecialMissionDefinition definition in definitions)
            {
                MissionType requiredMission = definition.UnlockRequiredMission;
                if (requiredMission == MissionType.Undefined)
                {
                    continue;
                }

                RequireDefinedMission(
                    missionTypes,
                    requiredMission,
                    "SpecialMissionProperty.UnlockRequiredMission");

                // The loop below would also catch a self-reference, because the starting mission
                // is already in the visited set. This check exists to give that case a clearer
                // message.
                if (requiredMission == definition.MissionType)
                {
                    throw new InvalidOperationException(
                        $"SpecialMissionProperty UnlockRequiredMission cannot reference itself: {definition.MissionType}");
                }

                // Example trace: A requires B and B requires A. Starting from A, visited is {A}. B
                // is added, then B's requirement A fails to add, which reports a cycle for A.
                HashSet<MissionType> visitedMissionTypes = new HashSet<MissionType> { definition.MissionType };
                while (requiredMission != MissionType.Undefined)
                {
                    if (visitedMissionTypes.Add(requiredMission) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionProperty UnlockRequiredMission contains a cycle: {definition.MissionType}");
                    }

                    requiredMission = definitionMap[requiredMission].UnlockRequiredMission;
                }
            }
        }

        /// <summary>
        /// As with MissionType, the sentinel values parse as defined names, so Undefined and Num
        /// are rejected here.
        /// </summary>
        private static void ValidateBiome(SpecialMissionBiomeDefinition biome)
        {
            BiomeType biomeType = biome.BiomeType;
            if (biomeType == BiomeType.Undefined || biomeType == BiomeType.Num)
            {
                throw new InvalidOperationException(
                    $"SpecialMissionBiomeData Biome is invalid: {biome.MissionType} {biome.Address} {biome.BiomeType}");
            }
        }

        /// <summary>
        /// An Item key must be an ID in ItemDB. A Tag key must exist in TagDB, and its tag type
        /// must be one of the seven types listed below. Any other tag type throws.
        /// </summary>
        private static void ValidateInitialResource(SpecialMissionInitialResourceDefinition resource)
        {
            switch (resource.ResourceType)
            {
                case SpecialMissionInitialResourceType.Item:
                    if (ItemDB.GetAllID().Contains(resource.Key) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionInitialResources Item is not found: {resource.Key}");
                    }
                    break;

                case SpecialMissionInitialResourceType.Tag:
                    if (TagDB.GetAllID().Contains(resource.Key) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionInitialResources Tag is not found: {resource.Key}");
                    }
                    ItemTag.Type tagType = TagParamGetter.GetType(resource.Key);
                    if (tagType != ItemTag.Type.Resource
                        && tagType != ItemTag.Type.Roller
                        && tagType != ItemTag.Type.Stamp
                        && tagType != ItemTag.Type.Buff
                        && tagType != ItemTag.Type.Relic
                        && tagType != ItemTag.Type.Debuff
                        && tagType != ItemTag.Type.DebuffRelic)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionInitialResources Tag cannot be routed: {resource.Key}, Type={tagType}");
                    }
                    break;

                default:
                    // Any resource type other than Item or Tag throws, even if it parsed as a
                    // defined enum value.
                    throw new ArgumentOutOfRangeException(nameof(resource.ResourceType), resource.ResourceType, null);
            }
        }

        /// <summary>
        /// Checks that the object a fixed row names actually exists in the matching game data. The
        /// check depends on the object kind, and HarvestableDB.Instance must be set whenever a
        /// Harvestable row, or a UniqueObject row that maps to one, is present.
        /// </summary>
        private static void ValidateFixedObject(
            SpecialMissionFixedObjectDefinition fixedObject,
            IReadOnlyCollection<string> uniqueObjectIDs)
        {
            switch (fixedObject.ObjectKind)
            {
                case SpecialMissionFixedObjectKind.Harvestable:
                    // ParseEnum accepts the name "Undefined", which would otherwise look like an
                    // unset harvestable, so it is rejected here.
                    if (fixedObject.HarvestableType == HarvestableType.Undefined)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionFixedObject Harvestable is invalid: {fixedObject.ObjectID}");
                    }
                    if (HarvestableDB.Instance == null || HarvestableDB.Instance.Configs.ContainsKey(fixedObject.HarvestableType) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionFixedObject Harvestable config is not found: {fixedObject.ObjectID}");
                    }
                    break;

                // The ID must equal one of the public string constants on UniqueObjectIDs. It must
                // then either map to a harvestable type that has a config, or start with "Portal"
                // using a case-sensitive comparison. Every other unique object throws.
                case SpecialMissionFixedObjectKind.UniqueObject:
                    if (uniqueObjectIDs.Contains(fixedObject.ObjectID) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionFixedObject UniqueObject is not found: {fixedObject.ObjectID}");
                    }
                    HarvestableType uniqueHarvestableType = UniqueObjectIDs.TryGetHarvestableType(fixedObject.ObjectID);
                    if (uniqueHarvestableType != HarvestableType.Undefined)
                    {
                        if (HarvestableDB.Instance == null || HarvestableDB.Instance.Configs.ContainsKey(uniqueHarvestableType) == false)
                        {
                            throw new InvalidOperationException(
                                $"SpecialMissionFixedObject UniqueObject harvestable config is not found: {fixedObject.ObjectID}");
                        }
                    }
                    else if (fixedObject.ObjectID.StartsWith("Portal", StringComparison.Ordinal) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionFixedObject UniqueObject is not supported for fixed placement: {fixedObject.ObjectID}");
                    }
                    break;

                // The fam type must be listed in FamTypes.ALL. A row whose ID parses to a defined
                // name that is not in that list is rejected.
                case SpecialMissionFixedObjectKind.Fam:
                    if (FamTypes.ALL.Contains(fixedObject.FamType) == false)
                    {
                        throw new InvalidOperationException(
                            $"SpecialMissionFixedObject Fam is not usable: {fixedObject.ObjectID}");
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(fixedObject.ObjectKind), fixedObject.ObjectKind, null);
            }
        }

        /// <summary>
        /// Collects every public static const string on UniqueObjectIDs, including inherited ones
        /// because of FlattenHierarchy. IsLiteral with IsInitOnly false selects only const fields,
        /// so static readonly strings are excluded, and empty constants are dropped. The resulting
        /// set compares strings case-sensitively.
        /// </summary>
        private static HashSet<string> GetUniqueObjectIDs()
        {
            return typeof(UniqueObjectIDs)
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(field => field.IsLiteral
                    && field.IsInitOnly == false
                    && field.FieldType == typeof(string))
                .Select(field => (string)field.GetRawConstantValue())
                .Where(value => string.IsNullOrEmpty(value) == false)
                .ToHashSet();
        }

        /// <summary>
        /// Shared check that a mission named in any table or column also appears in
        /// SpecialMissionProperty. The label names the column that made the reference.
        /// </summary>
        private static void RequireDefinedMission(IReadOnlyCollection<MissionType> missionTypes, MissionType missionType, string label)
        {
            if (missionTypes.Contains(missionType))
            {
                return;
            }
            throw new InvalidOperationException(
                $"{label} references undefined SpecialMissionProperty: {missionType}");
        }

        /// <summary>
        /// Both coordinates must lie in the inclusive range -5 to 5, which is an 11 by 11 block
        /// centred on (0,0). For example, (5,-5) passes and (6,0) throws.
        /// </summary>
        private static void ValidateParentGridAddress(Vector2Int address, string label)
        {
            const int maxRange = 5;
            if (Mathf.Abs(address.x) <= maxRange && Mathf.Abs(address.y) <= maxRange)
            {
                return;
            }
            throw new InvalidOperationException($"{label} address exceeds map range: {address}");
        }

        /// <summary>
        /// Reports every duplicated key at once instead of just the first. For example, the values
        /// A, B, A, B, C give "A, B". Tuples compare by their components, which is how the biome
        /// mission and address pair is checked.
        /// </summary>
        private static void ValidateUnique<T>(IEnumerable<T> values, string label)
        {
            T[] duplicates = values
                .GroupBy(value => value)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();
            if (duplicates.Length == 0)
            {
                return;
            }
            throw new InvalidOperationException($"{label} duplicated: {string.Join(", ", duplicates)}");
        }

        /// <summary>
        /// A blank cell adds nothing. Any other text must parse as a Patron, and the label names
        /// the actual column.
        /// </summary>
        private static void AddOptionalPatron(
            SpecialMissionMasterCsvTable table,
            string[] row,
            string header,
            ICollection<Patron> patrons)
        {
            string rawValue = table.Get(row, header);
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }
            patrons.Add(ParseEnum<Patron>(rawValue, $"SpecialMissionProperty.{header}"));
        }

        /// <summary>
        /// A whitespace-only cell, a missing header and a short row all come back from Get as an
        /// empty string, so all three throw here. The message names only the header, not the table
        /// or the row.
        /// </summary>
        private static string ReadRequired(SpecialMissionMasterCsvTable table, string[] row, string header)
        {
            string value = table.Get(row, header);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Required cell is empty: {header}");
            }
            return value;
        }

        /// <summary>
        /// Numeric text is rejected first. Enum.TryParse would otherwise accept "3" and turn it
        /// into whichever member has value 3. Name matching is case-sensitive because ignoreCase is
        /// false, and IsDefined drops values that are not declared members.
        /// </summary>
        private static T ParseEnum<T>(string value, string label) where T : struct
        {
            if (int.TryParse(value, out _))
            {
                throw new InvalidOperationException(
                    $"{label} must be an enum name, not a numeric value: {value}");
            }
            if (Enum.TryParse(value, false, out T parsed) && Enum.IsDefined(typeof(T), parsed))
            {
                return parsed;
            }
            throw new InvalidOperationException($"{label} enum parse failed: {value}");
        }

        /// <summary>
        /// Accepts zero and negative numbers. Callers that need a count use ParsePositiveInt
        /// instead.
        /// </summary>
        private static int ParseInt(string value, string label)
        {
            if (int.TryParse(value, out int parsed))
            {
                return parsed;
            }
            throw new InvalidOperationException($"{label} int parse failed: {value}");
        }

        /// <summary>
        /// "3" returns 3, while "0", "-2" and "abc" all throw.
        /// </summary>
        private static int ParsePositiveInt(string value, string label)
        {
            if (int.TryParse(value, out int parsed) && parsed > 0)
            {
                return parsed;
            }
            throw new InvalidOperationException($"{label} positive int parse failed: {value}");
        }
    }

    /// <summary>
    /// A parsed CSV held as a header-to-column-index map plus raw cell arrays. Cells are trimmed
    /// only when read through Get.
    /// </summary>
    internal sealed class SpecialMissionMasterCsvTable
    {
        private readonly string _tableName;
        private readonly Dictionary<string, int> _headerIndexes;
        private readonly List<string[]> _rows;

        private SpecialMissionMasterCsvTable(string tableName, Dictionary<string, int> headerIndexes, List<string[]> rows)
        {
            _tableName = tableName;
            _headerIndexes = headerIndexes;
            _rows = rows;
        }

        public IReadOnlyList<string[]> Rows => _rows;

        /// <summary>
        /// Splits on '\n' and strips a trailing '\r' from each line, so LF and CRLF files both
        /// work. Because lines are split before quotes are read, a quoted field cannot span lines.
        /// Empty text gives a single blank header line, so no headers are registered and
        /// RequireHeaders throws for that table.
        /// </summary>
        public static SpecialMissionMasterCsvTable Parse(string csvText, string tableName)
        {
            string[] lines = csvText.Split('\n');
            if (lines.Length == 0)
            {
                throw new InvalidOperationException($"{tableName}: CSV is empty.");
            }

            List<string> headers = SplitCsvLine(lines[0].TrimEnd('\r'));
            Dictionary<string, int> headerIndexes = new Dictionary<string, int>();
            for (int i = 0; i < headers.Count; i++)
            {
                // Header names are trimmed, and blank header cells are ignored. If a name appears
                // twice, the later column wins, because the assignment overwrites the earlier
                // index.
                string header = headers[i].Trim();
                if (string.IsNullOrEmpty(header))
                {
                    continue;
                }
                headerIndexes[header] = i;
            }

            List<string[]> rows = new List<string[]>();
            // Blank and whitespace-only lines are dropped. Rows may have fewer cells than there
            // are headers, and Get treats a missing cell as empty.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                rows.Add(SplitCsvLine(line).ToArray());
            }

            return new SpecialMissionMasterCsvTable(tableName, headerIndexes, rows);
        }

        /// <summary>
        /// Header names are matched case-sensitively. The first missing header in argument order is
        /// the one reported.
        /// </summary>
        public void RequireHeaders(params string[] headers)
        {
            foreach (string header in headers)
            {
                if (_headerIndexes.ContainsKey(header) == false)
                {
                    throw new InvalidOperationException($"{_tableName}: required header is missing: {header}");
                }
            }
        }

        /// <summary>
        /// An unknown header or a cell beyond the end of the row returns an empty string instead of
        /// throwing. Leaving the choice to callers lets ReadRequired reject empty cells while
        /// optional columns treat them as absent.
        /// </summary>
        public string Get(string[] row, string header)
        {
            if (_headerIndexes.TryGetValue(header, out int index) == false)
            {
                return string.Empty;
            }
            if (index < 0 || index >= row.Length)
            {
                return string.Empty;
            }
            return row[index].Trim();
        }

        /// <summary>
        /// Looks for a "Skip" column first and falls back to "skip". A cell of "x" or "X" drops the
        /// row, and any other content keeps it. Skipped rows never reach validation.
        /// </summary>
        public bool IsSkipped(string[] row)
        {
            string raw = Get(row, "Skip");
            if (string.IsNullOrEmpty(raw))
            {
                raw = Get(row, "skip");
            }
            return string.Equals(raw, "x", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Quote characters toggle quoted mode and are not copied into the field. A doubled quote
        /// inside quotes becomes one literal quote, and a comma inside quotes stays in the field.
        /// For example, a,"b,c","d""e" yields a, then b,c, then d"e. The final Add keeps the last
        /// field, so a trailing comma produces an empty last cell.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            List<string> result = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (c == ',' && inQuotes == false)
                {
                    result.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }
            result.Add(sb.ToString());
            return result;
        }
    }

    /// <summary>
    /// Immutable record of one starting resource for a mission. Key is an item or tag ID depending
    /// on ResourceType, and Count has already been checked to be at least 1.
    /// </summary>
    public sealed class SpecialMissionInitialResourceDefinition
    {
        public SpecialMissionInitialResourceDefinition(
            MissionType missionType,
            SpecialMissionInitialResourceType resourceType,
            string key,
            int count)
        {
            MissionType = missionType;
            ResourceType = resourceType;
            Key = key;
            Count = count;
        }

        public MissionType MissionType { get; }
        public SpecialMissionInitialResourceType ResourceType { get; }
        public string Key { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Immutable record assigning one biome to one parent-grid address of a mission.
    /// </summary>
    public sealed class SpecialMissionBiomeDefinition
    {
        public SpecialMissionBiomeDefinition(
            MissionType missionType,
            BiomeType biomeType,
            Vector2Int address)
        {
            MissionType = missionType;
            BiomeType = biomeType;
            Address = address;
        }

        public MissionType MissionType { get; }
        public BiomeType BiomeType { get; }
        public Vector2Int Address { get; }
    }

    /// <summary>
    /// Immutable record of one fixed placement. HarvestableType and FamType hold parsed values only
    /// for the Harvestable and Fam kinds, and otherwise keep Undefined and None.
    /// </summary>
    public sealed class SpecialMissionFixedObjectDefinition
    {
        public SpecialMissionFixedObjectDefinition(
            MissionType missionType,
            Vector2Int targetGrid,
            SpecialMissionFixedObjectKind objectKind,
            string objectID,
            int spawnCount,
            SpecialMissionPlacePointType placePointType,
            HarvestableType harvestableType = HarvestableType.Undefined,
            FamType famType = FamType.None)
        {
            MissionType = missionType;
            TargetGrid = targetGrid;
            ObjectKind = objectKind;
            ObjectID = objectID;
            SpawnCount = spawnCount;
            PlacePointType = placePointType;
            HarvestableType = harvestableType;
            FamType = famType;
        }

        public MissionType MissionType { get; }
        public Vector2Int TargetGrid { get; }
        public SpecialMissionFixedObjectKind ObjectKind { get; }
        public string ObjectID { get; }
        public int SpawnCount { get; }
        public SpecialMissionPlacePointType PlacePointType { get; }
        public HarvestableType HarvestableType { get; }
        public FamType FamType { get; }
    }
}
