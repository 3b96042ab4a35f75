/*
 * Holds the planned contents of one parent grid: its biome, harvestable counts per type for random
 * placement, and special-mission fixed objects. ApplySpecialMissionObjects splits mission
 * definitions between the two collections. RandomPlacementCount totals the harvestable counts and
 * the spawn counts of fixed definitions placed at Random points.
 */
using GameRule.SpecialMission;
using Harvestable;
using Items;
using Map.Biome;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

namespace Map.Initializer
{
    public class InitialPointData
    {
        //地形におけるbiomeType, 採集可能オブジェクトの登録はここで行う

        public BiomeType biomeType;

        // 採集可能オブジェクトの種類と数
        // HarvestableType : int(count) の形で登録する
        public Dictionary<HarvestableType, int> harvestableInfo;

        // 特殊ミッションの固定配置物。ランダム配置の採集可能物は harvestableInfo に登録される。
        public List<SpecialMissionFixedObjectDefinition> fixedPlacements;

        public int RandomPlacementCount
        {
            get
            {
                // Harvestables {A: 3, B: 2} plus one Random fixed definition with SpawnCount 4
                // give 9; a null collection counts as 0.
                var harvestableCount = harvestableInfo?.Values.Sum() ?? 0;
                var fixedRandomCount = fixedPlacements?
                    .Where(value => value.PlacePointType == SpecialMissionPlacePointType.Random)
                    .Sum(value => value.SpawnCount) ?? 0;
                return harvestableCount + fixedRandomCount;
            }
        }

        public InitialPointData()
        {
            // Starts with empty collections and an Undefined biome, so callers fill it in place.
            fixedPlacements = new List<SpecialMissionFixedObjectDefinition>();
            biomeType = BiomeType.Undefined;
            harvestableInfo = new Dictionary<HarvestableType, int>();
        }

        public InitialPointData(
            MissionType missionType)
        {
            harvestableInfo = new Dictionary<HarvestableType, int>();
            fixedPlacements = new List<SpecialMissionFixedObjectDefinition>();

            // The origin biome comes from the mission's entry for (0, 0); without one the
            // constructor throws.
            if (!SpecialMissionMaster.TryGetBiome(missionType, Vector2Int.zero, out biomeType))
                throw new ArgumentOutOfRangeException(
                    nameof(missionType),
                    missionType,
                    "SpecialMissionBiomeData (0,0) is not found.");

            // Distance 0 because this is the origin.
            ApplySpecialMissionObjects(missionType, Vector2Int.zero, 0);
        }

        public void ApplySpecialMissionObjects(
            MissionType missionType,
            Vector2Int address,
            int distance)
        {
            // Clears both collections first, so calling again replaces earlier results rather than
            // adding to them.
            harvestableInfo.Clear();
            fixedPlacements.Clear();
            var definitions = SpecialMissionMaster.GetFixedObjects(missionType, address);
            // With no definitions for the address, normal harvestable selection runs for the
            // current biome, so biomeType must already be set.
            if (definitions.Count == 0)
            {
                GridManagerHelpers.GridDataPlanner.SelectHarvestableData(biomeType, harvestableInfo, distance);
                return;
            }
            foreach (var definition in definitions)
            {
                // Only random-placed harvestables are merged into harvestableInfo; every other
                // definition, including harvestables at non-random points, stays a fixed
                // placement.
                if (definition.ObjectKind == SpecialMissionFixedObjectKind.Harvestable
                    && definition.PlacePointType == SpecialMissionPlacePointType.Random)
                {
                    AddHarvestable(definition.HarvestableType, definition.SpawnCount);
                }
                else
                {
                    fixedPlacements.Add(definition);
                }
            }
        }

        private void AddHarvestable(HarvestableType type, int count)
        {
            // Counts for one type add up: definitions of 3 and 2 give 5.
            if (harvestableInfo.TryGetValue(type, out var current))
                harvestableInfo[type] = current + count;
            else
                harvestableInfo[type] = count;
        }

        /// <summary>
        /// Returns the union of item tags from the common and rare drop items of every harvestable
        /// type present, without duplicates. An empty harvestableInfo gives an empty list.
        /// </summary>
        public List<string> GetCanHarvestTags()
        {
            var tags = new List<string>();
            foreach (var harvestableConfig in harvestableInfo)
            {
                var commonDropItemId = HarvestableDB.Instance.Configs[harvestableConfig.Key]
                    .HarvestableParameters.CommonDropTable.GetItemID;
                var rareDropItemId = HarvestableDB.Instance.Configs[harvestableConfig.Key]
                    .HarvestableParameters.RareDropTable.GetItemID;

                var commonDropItem = ItemDB.GetItemByID(commonDropItemId);
                var rareDropItem = ItemDB.GetItemByID(rareDropItemId);

                tags = tags.Union(commonDropItem.GetItemTags()).ToList();
                tags = tags.Union(rareDropItem.GetItemTags()).ToList();
            }

            return tags;
        }
    }
}
