/*
 * Builds the initial data for tutorial map cells from the GridCreationMaster tutorial definitions,
 * falling back to the regular GridDataPlanner selection where none apply. It also lists and
 * force-places the portals those definitions mark. Create picks the biome and harvestable counts
 * for one address, and PlaceInitialPortals places each portal definition into the parent grid of
 * its address.
 */
using System.Collections.Generic;
using System.Linq;
using Map.GridManagerHelpers;
using Map.Initializer;
using UnityEngine;

namespace Tutorial.InGameTutorial
{
    public static class TutorialGridDataPlanner
    {
        /// <summary>
        /// The list is rebuilt on each access; Distinct keeps one entry even if several portal
        /// definitions share an address.
        /// </summary>
        public static IReadOnlyList<Vector2Int> InitialPortalAddresses =>
            GridCreationMaster.TutorialFixedObjects
                .Where(definition =>
                    definition.PlacementMode == TutorialPlacementMode.ForcePlacePortal)
                .Select(definition => definition.Address)
                .Distinct()
                .ToArray();

        public static InitialPointData Create(Vector2Int address)
        {
            InitialPointData data = new();
            if (!GridCreationMaster.TryGetTutorialBiome(address, out data.biomeType))
            {
                data.biomeType = GridDataPlanner.SelectWeightedBiome(
                    GridCreationMaster.TutorialFallbackBiomes,
                    null);
            }

            var objects = GridCreationMaster.GetTutorialObjects(address)
                .Where(definition => definition.ObjectKind == TutorialObjectKind.Harvestable)
                .Where(definition =>
                    definition.PlacementMode == TutorialPlacementMode.FixedChild ||
                    definition.PlacementMode == TutorialPlacementMode.Random)
                .ToArray();
            if (objects.Length == 0)
            {
                // Manhattan distance from the origin, e.g. (3, -2) gives 5, which is passed on to
                // harvestable selection.
                int distance = Mathf.Abs(address.x) + Mathf.Abs(address.y);
                GridDataPlanner.SelectHarvestableData(
                    data.biomeType,
                    data.harvestableInfo,
                    distance);
                return data;
            }

            // Definitions with the same harvestable type add up, e.g. entries of 3 and 2 give 5.
            foreach (var definition in objects)
            {
                if (data.harvestableInfo.TryGetValue(definition.HarvestableType, out int currentCount))
                {
                    data.harvestableInfo[definition.HarvestableType] =
                        currentCount + definition.Count;
                }
                else
                {
                    data.harvestableInfo[definition.HarvestableType] = definition.Count;
                }
            }
            return data;
        }

        public static void PlaceInitialPortals(Map.GridManager gridManager)
        {
            if (gridManager == null)
            {
                throw new System.ArgumentNullException(nameof(gridManager));
            }

            // No Distinct is applied here, so each portal definition is placed even when addresses
            // repeat.
            var definitions = GridCreationMaster.TutorialFixedObjects
                .Where(value =>
                    value.PlacementMode == TutorialPlacementMode.ForcePlacePortal);
            foreach (var definition in definitions)
            {
                gridManager.UniqueObjectPlacers.OnGame.ForcePlacePortalByID(
                    definition.ObjectID,
                    gridManager.GetParentGrid(definition.Address),
                    null);
            }
        }
    }
}
