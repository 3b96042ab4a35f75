/*
 * Plans terrain data for every parent grid in a fixed square around the origin and spawns only the
 * grids near the origin at start. CreateMap first settles the origin's data. It then fills a
 * per-address dictionary ring by ring outward by Manhattan distance, so each grid can read its
 * inner neighbours. Next it loads a shared child-cube prefab, creates the nearby parent grids
 * concurrently and queues placements on them. The dictionary is kept for lookups, deferred grids
 * and fixed-object placement. InitializeAsync must run first; until then the query methods return
 * false or nothing.
 */
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Map.Biome;
using Map.GridManagerHelpers;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.AddressableAssets;
using GameRule.SpecialMission;
using Harvestable;
using JetBrains.Annotations;
using Map.PlacerHelpers;
using Tutorial.InGameTutorial;
using Utage;
using Random = UnityEngine.Random;

namespace Map.Initializer
{
    public class GridInitializer
    {
        /// <summary>
        /// Half-width of the planned square: addresses run from -5 to 5 on each axis, 121 grids in
        /// all.
        /// </summary>
        private const int GridLength = 5;
        /// <summary>
        /// Highest ring filled; the square's corners are at Manhattan distance 10, so rings 1 to 10
        /// cover every grid.
        /// </summary>
        private const int MaxDistance = 10;
        private const string ChildGridCubesAddress = "Assets/3d/Prefab/ChildGridCubes.prefab";
        private readonly Vector2Int _initialMapGrid = Vector2Int.zero;
        private readonly Vector2Int _northEastMapGrid = new(GridLength, GridLength);
        private readonly GridManager _gridManager;
        private readonly Vector2Int _southWestMapGrid = new(-GridLength, -GridLength);
        /// <summary>
        /// Planned data per parent address, null until CreateMap runs.
        /// </summary>
        private Dictionary<Vector2Int, InitialPointData> _eachGridData;
        public bool TryGetGridData(Vector2Int address, out InitialPointData data)
        {
            if (_eachGridData != null && _eachGridData.TryGetValue(address, out data)) return true;
            data = null;
            return false;
        }
        // 初期ロード半径の外側にある遅延生成格子。
        public IEnumerable<(Vector2Int address, InitialPointData data)> GetDeferredGrids()
        {
            if (_eachGridData == null) yield break;
            foreach (var kv in _eachGridData)
            {
                // Uses the same Manhattan test as CreateMap with the opposite sense, so each
                // planned grid is either spawned at start or yielded here, never both. The radius
                // is read when the sequence is enumerated.
                if (Mathf.Abs(kv.Key.x) + Mathf.Abs(kv.Key.y) <= _initialLoadRadius) continue;
                yield return (kv.Key, kv.Value);
            }
        }
        private GameObject _childGridCubePrefab;
        /// <summary>
        /// Manhattan radius of grids spawned at start. The default of 5 reaches the square's edge
        /// midpoints such as (5, 0) but not corners such as (5, 5).
        /// </summary>
        private int _initialLoadRadius;
        // 事前ロード済みの子グリッド cube Prefab。InitializeAsync で取得する。
        public GameObject ChildGridCubePrefab => _childGridCubePrefab;
        public GridInitializer(GridManager gridManager)
        {
            _gridManager = gridManager;
        }

        private async UniTask CreateMap(
            CancellationToken ct,
            GameState.GameMode gameMode
        )
        {
            ct.ThrowIfCancellationRequested();

            // 初期点データ受け取り。
            var indexData = GameState.StaticStateHolders.CurrentInitialPointData.Get(gameMode);
            // Normal and reckoning games replace missing, Undefined or Num origin data with a
            // fresh point from the initial land rule. They store it back so later reads see the
            // same origin.
            if (gameMode is GameState.GameMode.NormalGame or GameState.GameMode.Reckoning)
            {
                if (indexData == null || indexData.biomeType is BiomeType.Undefined or BiomeType.Num)
                {
                    indexData = GridDataPlanner.CreateInitialPointFromInitialLandRule(GridCreationMaster.Repository);
                    GameState.StaticStateHolders.CurrentInitialPointData.SetInGame(indexData);
                }
            }

            // The cast value is passed along for other modes but only read where gameMode is
            // SpecialMission.
            var missionType = gameMode == GameState.GameMode.SpecialMission
                ? GameState.GameStateManager.GetMissionType()
                : (MissionType)(-1);
            IReadOnlyDictionary<Vector2Int, BiomeType> initialSurroundingBiomes = null;
            // Tutorial grids take their data from TutorialGridDataPlanner, so the ring-1 biome
            // plan is made only for other modes. Special missions pass their fixed ring-1 biomes
            // into that plan.
            if (gameMode != GameState.GameMode.TutorialGame)
            {
                var initialSurroundingFixedBiomes =
                    CollectInitialSurroundingFixedBiomes(gameMode, missionType);
                initialSurroundingBiomes = InitialSurroundingBiomePlanner.Plan(
                    indexData.biomeType,
                    initialSurroundingFixedBiomes,
                    GridCreationMaster.Repository);
            }

            var allGrids = new List<Vector2Int>();
            // Lists every address of the square from (-5, -5) to (5, 5).
            for (var x = 0; x <= _northEastMapGrid.x - _southWestMapGrid.x; x++)
            for (var y = 0; y <= _northEastMapGrid.y - _southWestMapGrid.y; y++)
                allGrids.Add(new Vector2Int(_southWestMapGrid.x + x, _southWestMapGrid.y + y));

            _eachGridData = new Dictionary<Vector2Int, InitialPointData>();
            // The origin is ring 0. Rings are then filled in increasing order because each grid
            // beyond ring 1 reads the biomes of its inward neighbours, which must already be
            // stored.
            _eachGridData[_initialMapGrid] = indexData;

            // 全格子の地形・ハーベスタブルデータを計算する。
            for (var i = 0; i < MaxDistance; i++)
                // イモータブルな定義データを作成
                CreateEachGridData(ref _eachGridData, i + 1, allGrids, gameMode, missionType, initialSurroundingBiomes);

            // Loaded once and shared by every parent grid created here.
            _childGridCubePrefab = await AddressablesLoader.LoadAssetAsync<GameObject>(ChildGridCubesAddress);

            ParentGrid[] parentGrids;
            try
            {
                ct.ThrowIfCancellationRequested();
                // 初期ロード半径内の格子のみ生成する
                var createTasks = new List<UniTask<ParentGrid>>();
                foreach (var kv in _eachGridData)
                {
                    // Grids farther than the load radius are skipped and left to GetDeferredGrids.
                    if (Mathf.Abs(kv.Key.x) + Mathf.Abs(kv.Key.y) > _initialLoadRadius) continue;
                    createTasks.Add(_gridManager.CreateParentGrid(kv.Key, kv.Value.biomeType, ct, _childGridCubePrefab, 0));
                }

                // Parent grids are created concurrently; the result order follows createTasks,
                // which is dictionary enumeration order.
                parentGrids = await UniTask.WhenAll(createTasks);
            }
            catch
            {
                // Any failure, including cancellation, releases the prefab and clears the field
                // before rethrowing, so ChildGridCubePrefab is null afterwards.
                AddressablesLoader.Release(ChildGridCubesAddress);
                _childGridCubePrefab = null;
                throw;
            }

            var initialAddress = Vector2Int.zero;
            // For each created grid, random placements are prepared first. Then a delivery-box
            // command is queued at the origin only, followed by a harvestable command.
            foreach (var parentGrid in parentGrids)
            {
                var address = parentGrid.Address;
                var gridData = _eachGridData[address];
                _gridManager.MapObjectPlacer.PrepareInitialRandomPlacements(parentGrid, gridData.RandomPlacementCount, gameMode);
                if (address == initialAddress)
                    _gridManager.MapObjectPlacer.Enqueue(new PlaceInitialDeliveryBoxCommand(parentGrid));
                _gridManager.MapObjectPlacer.Enqueue(new PlaceHarvestableCommand(parentGrid, gridData.harvestableInfo));
            }
        }

        /// <summary>
        ///     固定物配置: 生成済み格子に固定配置物を追加する。
        /// </summary>
        public async UniTask PlaceFixedObjectsOnLoadedGridsAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_eachGridData == null) return;
            foreach (var kv in _eachGridData)
            {
                ct.ThrowIfCancellationRequested();
                var address = kv.Key;
                var data = kv.Value;
                // Skips grids without fixed placements, and addresses for which GetParentGrid
                // gives null.
                if (data.fixedPlacements == null || data.fixedPlacements.Count == 0) continue;
                var parent = _gridManager.GetParentGrid(address);
                if (parent == null) continue;
                // Grids are handled one at a time with a yield between objects. The game mode is
                // read from the shared state rather than from a parameter.
                await _gridManager.MapObjectPlacer.PlaceFixedObjectsAsync(
                    parent, data.fixedPlacements, GameState.StaticStateHolders.CurrentGameMode.Get, ct, yieldBetweenPlacements: true);
            }
        }

        /// <summary>
        /// Fills only the grids exactly trgDistance Manhattan steps from the origin. For 3, (2, 1)
        /// and (-3, 0) are picked and (2, 2) is not.
        /// </summary>
        private void CreateEachGridData(
            ref Dictionary<Vector2Int, InitialPointData> eachGridData,
            int trgDistance,
            List<Vector2Int> gridList,
            GameState.GameMode gameMode,
            MissionType missionType,
            IReadOnlyDictionary<Vector2Int, BiomeType> initialSurroundingBiomes
        )
        {
            var targetGridList = new List<Vector2Int>();
            foreach (var grid in gridList)
                if (Mathf.Abs(grid.x) + Mathf.Abs(grid.y) == trgDistance)
                    targetGridList.Add(grid);

            foreach (var grid in targetGridList)
            {
                // Tutorialではgridの指定によって生成するモードに分ける
                var indexData = new InitialPointData();

                // Tutorial grids take all their data from TutorialGridDataPlanner and skip the
                // harvestable step below.
                if (gameMode == GameState.GameMode.TutorialGame)
                {
                    indexData = TutorialGridDataPlanner.Create(grid);
                }
                else
                {
                    // Ring 1 must appear in the pre-planned biomes; a missing entry or a missing
                    // plan throws KeyNotFoundException.
                    if (trgDistance == 1)
                    {
                        if (initialSurroundingBiomes == null
                            || !initialSurroundingBiomes.TryGetValue(grid, out indexData.biomeType))
                            throw new KeyNotFoundException($"Initial surrounding biome is not planned: {grid}");
                    }
                    else
                    {
                        var fixedBiomeType = BiomeType.Undefined;
                        // Beyond ring 1, a special-mission fixed biome wins. Otherwise the biome
                        // is chosen from the inward neighbours' biomes, and a neighbour not yet
                        // stored throws.
                        if (gameMode == GameState.GameMode.SpecialMission
                            && SpecialMissionMaster.TryGetBiome(missionType, grid, out fixedBiomeType))
                        {
                            indexData.biomeType = fixedBiomeType;
                        }
                        else
                        {
                            var contributingBiomes = new List<BiomeType>(2);
                            var inwardAddresses = GridGenerationNeighbourResolver.GetInwardAddresses(grid);
                            foreach (var inward in inwardAddresses)
                            {
                                if (!eachGridData.TryGetValue(inward, out var inwardData))
                                    throw new KeyNotFoundException($"Inward neighbour is not generated: target={grid}, neighbour={inward}");

                                contributingBiomes.Add(inwardData.biomeType);
                            }

                            indexData.biomeType = GridDataPlanner.SelectBiomeAdjacentGrid(
                                contributingBiomes,
                                GridCreationMaster.Repository);
                        }
                    }

                    // Equals trgDistance here; harvestable selection uses it as the distance from
                    // the origin.
                    var distanceFromInitialPoint = Mathf.Abs(grid.x) + Mathf.Abs(grid.y);
                    // Special missions take harvestables from mission definitions;
                    // ApplySpecialMissionObjects falls back to normal selection when an address
                    // has none.
                    if (gameMode == GameState.GameMode.SpecialMission)
                        indexData.ApplySpecialMissionObjects(missionType, grid, distanceFromInitialPoint);
                    else
                        GridDataPlanner.SelectHarvestableData(indexData.biomeType, indexData.harvestableInfo, distanceFromInitialPoint);
                }

                eachGridData[grid] = indexData;
            }
        }
        /// <summary>
        /// Returns an empty map outside special missions. Otherwise it holds the ring-1 addresses
        /// that the mission fixes to a biome.
        /// </summary>
        private static IReadOnlyDictionary<Vector2Int, BiomeType> CollectInitialSurroundingFixedBiomes(
            GameState.GameMode gameMode,
            MissionType missionType)
        {
            var fixedBiomes = new Dictionary<Vector2Int, BiomeType>();
            if (gameMode != GameState.GameMode.SpecialMission) return fixedBiomes;

            foreach (var grid in InitialSurroundingBiomePlanner.InitialAdjacentAddresses)
            {
                if (SpecialMissionMaster.TryGetBiome(missionType, grid, out var biomeType))
                    fixedBiomes.Add(grid, biomeType);
            }

            return fixedBiomes;
        }

        /// <summary>
        ///     初期化処理。
        /// </summary>
        public async UniTask InitializeAsync(
            CancellationToken ct,
            GameState.GameMode gameMode,
            int initialLoadRadius = GridLength
        )
        {
            ct.ThrowIfCancellationRequested();

            // Stored before CreateMap, which reads it to decide which grids to spawn.
            _initialLoadRadius = initialLoadRadius;

            await CreateMap(ct, gameMode);
        }
    }
}
