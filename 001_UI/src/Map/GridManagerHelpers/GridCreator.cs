/*
 * Builds one parent grid at an address, or returns the grid already there. A new grid gets its
 * child grids created asynchronously in x-then-z order, optionally yielding to the player loop
 * every few children. It is then registered with the manager and linked both ways to any of its
 * four direct neighbours found in the array. Neighbour links exist before the purchase check runs,
 * and owned neighbours are then asked to retry unique-object placement without being awaited.
 */
using System;
using UnityEngine;
using Map.GridManagerHelpers;
using Map.Directions;
using VolumetricFogAndMist2;
using Cysharp.Threading.Tasks;
using System.Threading;
using Map.Biome;

namespace Map.GridManagerHelpers
{
    public class GridCreator
    {
        private readonly float _parentGridSize;
        private readonly int _childGridCountPerSide;

        
        public GridCreator(float parentGridSize, int childGridCountPerSide)
        {
            _parentGridSize = parentGridSize;
            _childGridCountPerSide = childGridCountPerSide;
        }

        /// <summary>
        /// ct is only passed to the yield, so cancellation takes effect only at yield points; with
        /// childYieldChunk 0 there are none and ct is never observed.
        /// </summary>
        public async UniTask<ParentGrid> CreateParentGrid(
            GridManager gridManager,
            ParentGrid[,] parentGrids,
            Vector2Int gridPosition,
            BiomeType biome,
            VolumetricFog unexploredFogVolume,
            VolumetricFog gridOwnFogVolume,
            VolumetricFog mapEdgeFogVolume,
            GameObject childGridCubePrefab,
            CancellationToken ct = default,
            int childYieldChunk = 0)
        {

            // For an existing grid the biome, fog and prefab arguments are ignored and nothing is
            // re-linked.
            var existingGrid = GridManagerGetters.GetParentGrid(gridPosition, parentGrids);
            if (existingGrid != null)
            {
                
                return existingGrid;
            }

            var newGrid = new ParentGrid(
                gridPosition,
                biome,
                _parentGridSize,
                _childGridCountPerSide,
                gridManager.UniqueObjectPlacers.OnGame);

                var childGrids = await InitializeChildGrids(
                    newGrid,
                    unexploredFogVolume,
                    gridOwnFogVolume,
                    mapEdgeFogVolume,
                    childGridCubePrefab,
                    ct,
                    childYieldChunk);
                // Child grids are attached before the grid is registered and linked, so neighbours
                // never see a grid without its children.
                newGrid.RegisterChildGrid(childGrids);

                gridManager.SetParentGrid(gridPosition, newGrid);

                RegisterNeighbors(parentGrids, newGrid);
                newGrid.TrySetCanPurchaseFromNeighbors();

                // Each retry is started with Forget, so this method returns before those
                // placements finish.
                foreach (var neighbor in newGrid.Neighbors.Values)
                {
                    if (neighbor != null && neighbor.IsOwn)
                    {
                        neighbor.RetryPlaceUniqueObjectsAsync().Forget();
                    }
                }

            return newGrid;
        }

        private async UniTask<ChildGrid[,]> InitializeChildGrids(
            ParentGrid parentGrid,
            VolumetricFog unexploredFogVolume,
            VolumetricFog gridOwnFogVolume,
            VolumetricFog mapEdgeFogVolume,
            GameObject childGridCubePrefab,
            CancellationToken ct = default,
            int yieldChunkSize = 0)
        {
            // count runs across the whole n×n loop: with n 4 and yieldChunkSize 5, it yields after
            // the 5th, 10th and 15th child, three yields for 16 children.
            int n = _childGridCountPerSide;
            var childGrids = new ChildGrid[n, n];
            int count = 0;

            for (int x = 0; x < n; x++)
            {
                for (int z = 0; z < n; z++)
                {
                    var localAddress = new Vector2Int(x, z);
                    // Each child's world position is read from the object the parent supplies for
                    // that local address.
                    var childGridObject = parentGrid.GetChildGridObject(localAddress);
                    var childGrid = await ChildGrid.CreateAsync(
                        parentGrid,
                        localAddress,
                        childGridObject.transform.position,
                        childGridObject,
                        unexploredFogVolume,
                        gridOwnFogVolume,
                        mapEdgeFogVolume,
                        childGridCubePrefab);

                    childGrids[x, z] = childGrid;

                    if (yieldChunkSize > 0 && (++count % yieldChunkSize) == 0)
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                }
            }

            return childGrids;
        }

        /// <summary>
        /// Checks the four Direction4 values 0 to 3. Each neighbour found is linked in both
        /// directions: the new grid sees it in direction d, and it sees the new grid in the
        /// opposite of d. Missing neighbours are skipped.
        /// </summary>
        private void RegisterNeighbors(ParentGrid[,] parentGrids, ParentGrid grid)
        {
            var gridAddr = grid.Address;

            for (int i = 0; i < 4; i++)
            {
                var direction4 = (Direction4)i;
                var neighborCandidateAddr = gridAddr + DirectionCalc.DIRECTION4_VECTOR2_INT[direction4];
                var neighbor = GridManagerGetters.GetParentGrid(neighborCandidateAddr, parentGrids);

                if (neighbor != null)
                {
                    grid.SetNeighbor(direction4, neighbor);
                    neighbor.SetNeighbor(DirectionCalc.GetOpposite(direction4), grid);
                }
            }
        }
    }
}
