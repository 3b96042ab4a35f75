/*
 * The constructor builds ordered and keyed lookups over four master-data sequences: mission
 * definitions, initial resources, per-address biomes and fixed objects. Callers query these by
 * mission type and grid address. Misses return false or shared empty lists, except in
 * CreateMissionSettings, which throws for an unknown mission. CreateMissionSettings turns a
 * mission's resource rows into buff, resource and item dictionaries, plus optional pact settings.
 * The constructor throws on a duplicate mission type or a duplicate biome key, because
 * ToDictionary rejects repeated keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Items.Tag;
using Items.ValueCountSettings;
using Map.Biome;
using UnityEngine;

namespace GameRule.SpecialMission
{
    /// <summary>
    /// 特別任務 masterdata から構築する、実行中不変のルックアップテーブル。
    /// マスター列 `Order` はここで一度だけ順序化し、呼び出し側はゲーム進行順をそのまま使用できる。
    /// </summary>
    public sealed class SpecialMissionMasterRepository
    {
        /// <summary>
        /// Sorted by Order, and OrderBy is stable, so definitions with equal Order keep their input
        /// order.
        /// </summary>
        private readonly List<SpecialMissionDefinition> _definitionsInOrder;
        /// <summary>
        /// Holds one definition per mission type; a duplicate type makes the constructor throw.
        /// </summary>
        private readonly Dictionary<MissionType, SpecialMissionDefinition> _definitionsByMissionType;
        /// <summary>
        /// Resource rows grouped by mission, keeping input order within each group.
        /// </summary>
        private readonly Dictionary<MissionType, List<SpecialMissionInitialResourceDefinition>> _resourcesByMissionType;
        /// <summary>
        /// Keyed by mission type plus grid address; two rows with the same pair make the
        /// constructor throw.
        /// </summary>
        private readonly Dictionary<(MissionType missionType, Vector2Int address), BiomeType> _biomeByMissionAndAddress;
        /// <summary>
        /// Several fixed objects may share one mission and target grid, which is why the values are
        /// lists.
        /// </summary>
        private readonly Dictionary<(MissionType missionType, Vector2Int address), List<SpecialMissionFixedObjectDefinition>>
            _fixedObjectsByMissionAndAddress;
        private readonly SpecialMissionFixedObjectDefinition[] _allFixedObjects;
        /// <summary>
        /// Shared empty results returned on a miss, so callers always get a non-null list.
        /// </summary>
        private static readonly IReadOnlyList<SpecialMissionFixedObjectDefinition> EmptyFixedObjects =
            Array.Empty<SpecialMissionFixedObjectDefinition>();
        private static readonly IReadOnlyList<SpecialMissionInitialResourceDefinition> EmptyInitialResources =
            Array.Empty<SpecialMissionInitialResourceDefinition>();

        /// <summary>マスター不足や不正データでゲーム開始不能にしないための空リポジトリ。</summary>
        internal static SpecialMissionMasterRepository CreateEmpty() =>
            new(
                Array.Empty<SpecialMissionDefinition>(),
                Array.Empty<SpecialMissionInitialResourceDefinition>(),
                Array.Empty<SpecialMissionBiomeDefinition>(),
                Array.Empty<SpecialMissionFixedObjectDefinition>());

        public SpecialMissionMasterRepository(
            IEnumerable<SpecialMissionDefinition> definitions,
            IEnumerable<SpecialMissionInitialResourceDefinition> resources,
            IEnumerable<SpecialMissionBiomeDefinition> biomes,
            IEnumerable<SpecialMissionFixedObjectDefinition> fixedObjects)
        {
            // Sorting first means the dictionary values and GetUnlockedMissions both see
            // progression order.
            _definitionsInOrder = definitions.OrderBy(definition => definition.Order).ToList();
            _definitionsByMissionType = _definitionsInOrder.ToDictionary(definition => definition.MissionType);
            _resourcesByMissionType = resources
                .GroupBy(resource => resource.MissionType)
                .ToDictionary(group => group.Key, group => group.ToList());
            _biomeByMissionAndAddress = biomes.ToDictionary(
                biome => (biome.MissionType, biome.Address),
                biome => biome.BiomeType);

            // Materialized once, so the grouping and the FixedObjects property read the same
            // array.
            _allFixedObjects = fixedObjects.ToArray();
            _fixedObjectsByMissionAndAddress = _allFixedObjects
                .GroupBy(fixedObject => (fixedObject.MissionType, fixedObject.TargetGrid))
                .ToDictionary(group => group.Key, group => group.ToList());
        }

        /// <summary>
        /// Returns the sorted list itself, exposed as read-only.
        /// </summary>
        public IReadOnlyList<SpecialMissionDefinition> GetAll() => _definitionsInOrder;

        /// <summary>全定義の固定オブジェクトを1回の走査で適用するため、ミッション情報と一緒に公開する。</summary>
        public IReadOnlyList<SpecialMissionFixedObjectDefinition> FixedObjects => _allFixedObjects;

        public bool TryGetDefinition(MissionType missionType, out SpecialMissionDefinition definition) =>
            _definitionsByMissionType.TryGetValue(missionType, out definition);

        public bool TryGetBiome(MissionType missionType, Vector2Int address, out BiomeType biomeType) =>
            _biomeByMissionAndAddress.TryGetValue((missionType, address), out biomeType);

        public IReadOnlyList<SpecialMissionFixedObjectDefinition> GetFixedObjects(
            MissionType missionType,
            Vector2Int address)
        {
            // A hit returns the stored list instance rather than a copy.
            return _fixedObjectsByMissionAndAddress.TryGetValue((missionType, address), out var fixedObjects)
                ? fixedObjects
                : EmptyFixedObjects;
        }

        public IReadOnlyList<SpecialMissionInitialResourceDefinition> GetInitialResources(MissionType missionType)
        {
            return _resourcesByMissionType.TryGetValue(missionType, out var resources)
                ? resources
                : EmptyInitialResources;
        }

        /// <summary>ミッション用顧客の防御コピーを返す。</summary>
        public Patron[] GetMissionPatrons(MissionType missionType)
        {
            // Each call makes a new array, and an unknown mission gives an empty array.
            return TryGetDefinition(missionType, out var definition)
                ? (Patron[])definition.MissionPatrons.Clone()
                : Array.Empty<Patron>();
        }

        /// <summary>指定顧客が持つミッションのうち、解禁済みのものを進行順で返す。</summary>
        public MissionType[] GetUnlockedMissions(Patron patron, IReadOnlyCollection<MissionType> unlockedMissions)
        {
            // The Order-sorted list is filtered by owner and by unlock state. Example: if A (Order
            // 1) and B (Order 2) belong to the patron and only B is unlocked, the result is [B].
            return _definitionsInOrder
                .Where(definition => definition.OwnerPatron == patron)
                .Where(definition => unlockedMissions.Contains(definition.MissionType))
                .Select(definition => definition.MissionType)
                .ToArray();
        }

        public (InitResourcesSettings InitResources, InitPactSettings InitPact) CreateMissionSettings(
            MissionType missionType)
        {
            // Unlike the Try lookups, a missing definition is treated as an error here.
            if (!_definitionsByMissionType.TryGetValue(missionType, out var definition))
            {
                throw new ArgumentOutOfRangeException(nameof(missionType), missionType, "SpecialMissionProperty is not found.");
            }

            var initResources = CreateInitResourcesSettings(missionType);
            // A blank or whitespace pool name means no pact settings, so InitPact in the tuple is
            // null.
            var initPact = string.IsNullOrWhiteSpace(definition.InitPactPool)
                ? null
                : InitPactSettings.FromMasterPool(definition.InitPactPool);
            return (initResources, initPact);
        }

        /// <summary>
        /// Sums a mission's rows into three new dictionaries. Item rows go to items, and Tag rows
        /// are routed by tag type to buff or resource.
        /// </summary>
        private InitResourcesSettings CreateInitResourcesSettings(MissionType missionType)
        {
            var buffDictionary = new Dictionary<string, int>();
            var resourceDictionary = new Dictionary<string, int>();
            var itemDictionary = new Dictionary<string, int>();

            // A mission without resource rows still gets settings, with all three dictionaries
            // empty.
            if (!_resourcesByMissionType.TryGetValue(missionType, out var resources))
            {
                return new InitResourcesSettings(buffDictionary, resourceDictionary, itemDictionary);
            }

            foreach (var resource in resources)
            {
                switch (resource.ResourceType)
                {
                    case SpecialMissionInitialResourceType.Item:
                        AddCount(itemDictionary, resource.Key, resource.Count);
                        break;
                    case SpecialMissionInitialResourceType.Tag:
                        AddTagCount(buffDictionary, resourceDictionary, resource.Key, resource.Count);
                        break;
                    default:
                        // An unknown resource type aborts the whole build rather than skipping the
                        // row.
                        throw new ArgumentOutOfRangeException(
                            nameof(resource.ResourceType),
                            resource.ResourceType,
                            "Unknown initial resource type.");
                }
            }

            return new InitResourcesSettings(buffDictionary, resourceDictionary, itemDictionary);
        }

        private static void AddTagCount(
            IDictionary<string, int> buff,
            IDictionary<string, int> resource,
            string tagID,
            int count)
        {
            // Resource, Roller and Stamp tags go to resources; Buff, Relic, Debuff and DebuffRelic
            // go to buffs; any other tag type throws.
            var tagType = TagParamGetter.GetType(tagID);
            if (tagType is ItemTag.Type.Resource or ItemTag.Type.Roller or ItemTag.Type.Stamp)
            {
                AddCount(resource, tagID, count);
                return;
            }

            if (tagType is ItemTag.Type.Buff or ItemTag.Type.Relic or ItemTag.Type.Debuff or ItemTag.Type.DebuffRelic)
            {
                AddCount(buff, tagID, count);
                return;
            }

            throw new InvalidOperationException(
                $"SpecialMissionInitialResources tag cannot be routed: {tagID}, Type={tagType}");
        }

        /// <summary>
        /// Repeated keys accumulate; for example, rows Wood 3 and Wood 2 give Wood 5.
        /// </summary>
        private static void AddCount(IDictionary<string, int> target, string key, int count)
        {
            if (target.TryGetValue(key, out var current))
            {
                target[key] = current + count;
                return;
            }

            target[key] = count;
        }
    }
}
