/*
 * Builds non-initial ParentGrids one at a time from a queue while RunAsync runs, and lets callers
 * move a grid forward or build it immediately. _pendingSet mirrors the queued addresses so
 * duplicates are rejected. _loadingSet marks grids under construction, so a second request waits
 * instead of building twice. Each build creates the grid, places random, harvestable and fixed
 * objects, renders its tilemap, and applies depth, in that order. Once RunAsync has exited and no
 * build is in progress, the child grid prefab is released once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using GameState;
using Map.Directions;
using Map.Initializer;
using Map.Ownership;
using Map.Tilemaps;
using R3;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// Initial 以外の ParentGrid をキャンセル可能に順次生成する。
    /// 購入されたグリッドの隣接グリッドは優先度を上げる。
    /// </summary>
    public class GridStreamingLoader
    {
        private readonly GridManager _gridManager;
        private readonly GridInitializer _gridInitializer;
        private readonly TilemapManager _tilemapManager;
        private readonly LandPurchaseManager _landPurchaseManager;
        private readonly ZDepthManager _zDepthManager;
        /// <summary>
        /// This value and _tileBlockChunkSize are passed straight to RenderSingleGridAsync.
        /// </summary>
        private readonly float _frameBudgetSeconds;
        private readonly int _tileBlockChunkSize;

        /// <summary>
        /// Set only when RunAsync ends. Together with _hasReleasedChildGridPrefab, it limits the
        /// prefab release to one call after streaming.
        /// </summary>
        private bool _releasePrefabWhenIdle;
        private bool _hasReleasedChildGridPrefab;

        /// <summary>
        /// グリッド生成開始前に待つフレーム数
        /// </summary>
        private const int YieldFramesBetweenGrids = 60;
        /// <summary>
        /// The placement chunk size used for queued builds. Immediate builds pass 0.
        /// </summary>
        private const int ChildGridYieldChunk = 40;

        /// <summary>
        /// The queue is taken from the front by RunAsync. Urgent entries are moved to the front.
        /// </summary>
        private readonly LinkedList<(Vector2Int address, InitialPointData data)> _queue = new();
        /// <summary>
        /// Holds exactly the addresses currently in _queue, so membership checks avoid scanning the
        /// list.
        /// </summary>
        private readonly HashSet<Vector2Int> _pendingSet = new();
        /// <summary>
        /// Addresses whose build has started and not yet finished.
        /// </summary>
        private readonly HashSet<Vector2Int> _loadingSet = new();

        public GridStreamingLoader(
            GridManager gridManager,
            GridInitializer gridInitializer,
            TilemapManager tilemapManager,
            LandPurchaseManager landPurchaseManager,
            ZDepthManager zDepthManager,
            float frameBudgetSeconds,
            int tileBlockChunkSize
        )
        {
            _gridManager = gridManager;
            _gridInitializer = gridInitializer;
            _tilemapManager = tilemapManager;
            _landPurchaseManager = landPurchaseManager;
            _zDepthManager = zDepthManager;
            _frameBudgetSeconds = frameBudgetSeconds;
            _tileBlockChunkSize = tileBlockChunkSize;
        }

        /// <summary>
        /// Addresses already pending are skipped. Grids that are already built or loading are not
        /// filtered here; RunAsync skips built ones when it reaches them.
        /// </summary>
        public void Enqueue(IEnumerable<(Vector2Int address, InitialPointData data)> deferredGrids)
        {
            foreach (var entry in deferredGrids)
            {
                if (_pendingSet.Contains(entry.address)) continue;
                _queue.AddLast(entry);
                _pendingSet.Add(entry.address);
            }
        }

        /// <summary>
        /// Does nothing unless the address is pending. Otherwise it moves the entry to the front so
        /// RunAsync takes it next, using a linear scan of the queue.
        /// </summary>
        public void RequestUrgent(Vector2Int address)
        {
            if (!_pendingSet.Contains(address)) return;

            for (var node = _queue.First; node != null; node = node.Next)
            {
                if (node.Value.address != address) continue;
                _queue.Remove(node);
                _queue.AddFirst(node.Value);
                return;
            }
        }

        /// <summary>
        /// 指定グリッドを即座に生成する。キューに残っていれば取り除く。
        /// </summary>
        public async UniTask<ParentGrid> LoadNowAsync(Vector2Int address, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            var existing = _gridManager.GetParentGrid(address);
            if (existing != null) return existing;

            // If another build of this address is running, this polls once per frame. If that
            // build ends without producing a grid, the method goes on to build it here.
            while (_loadingSet.Contains(address))
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
                existing = _gridManager.GetParentGrid(address);
                if (existing != null) return existing;
            }

            // Returns null when the initializer has no data for the address.
            if (!_gridInitializer.TryGetGridData(address, out var data)) return null;

            // Removing the address from the queue stops RunAsync from picking it up later.
            RemovePending(address);
            // Immediate builds skip both the 60-frame delay and the chunked yields.
            return await LoadGridInternalAsync(address, data, ct, yieldBetweenPlacements: false, delayBeforeLoad: false);
        }

        public async UniTask RunAsync(CancellationToken ct)
        {
            // The purchase subscription is disposed through the token registration, so it stays
            // active until ct is cancelled.
            var subscription = _landPurchaseManager.OnPurchased.Subscribe(OnGridPurchased);
            ct.Register(() => subscription.Dispose());

            try
            {
                while (_queue.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    var (address, data) = _queue.First.Value;
                    _queue.RemoveFirst();
                    _pendingSet.Remove(address);

                    // Already built, for example by LoadNowAsync. The loop waits one frame and
                    // moves on.
                    if (_gridManager.GetParentGrid(address) != null)
                    {
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                        continue;
                    }

                    await LoadGridInternalAsync(address, data, ct, yieldBetweenPlacements: true, delayBeforeLoad: true);
                }
            }
            finally
            {
                // Runs on completion, cancellation or error, allowing the prefab to be released
                // once any in-flight builds finish.
                _releasePrefabWhenIdle = true;
                TryReleaseChildGridPrefab();
            }
        }

        private void OnGridPurchased(ParentGrid purchased)
        {
            // Casts 0 through 3 to Direction4 and offsets the purchased address by each direction
            // vector. Each pending neighbour goes to the front, so the one handled last ends up
            // first.
            for (int i = 0; i < 4; i++)
            {
                var dir = (Direction4)i;
                var neighbour = purchased.Address + DirectionCalc.DIRECTION4_VECTOR2_INT[dir];
                RequestUrgent(neighbour);
            }
        }

        private async UniTask<ParentGrid> LoadGridInternalAsync(
            Vector2Int address,
            InitialPointData data,
            CancellationToken ct,
            bool yieldBetweenPlacements,
            bool delayBeforeLoad
        )
        {
            ct.ThrowIfCancellationRequested();

            var existing = _gridManager.GetParentGrid(address);
            if (existing != null) return existing;

            // Add returns false when another call is already building this address. This call then
            // waits and returns whatever that build produced, which may be null.
            if (!_loadingSet.Add(address))
            {
                while (_loadingSet.Contains(address))
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, ct);
                }

                return _gridManager.GetParentGrid(address);
            }

            try
            {
                // The delay runs after the address is marked as loading, so a LoadNowAsync call
                // for it waits through the delay too.
                if (delayBeforeLoad)
                {
                    for (int i = 0; i < YieldFramesBetweenGrids; i++)
                    {
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                    }
                }
                
                var prefab = _gridInitializer.ChildGridCubePrefab;
                // Without the prefab nothing is built and the caller receives null.
                if (prefab == null)
                {
                    Debug.LogWarning("[GridStreamingLoader] null ChildGridCubePrefab. Streaming interrupted.");
                    return null;
                }

                // 0 is passed for immediate builds, which place without yielding.
                int placementChunkSize = yieldBetweenPlacements ? ChildGridYieldChunk : 0;
                var parentGrid = await _gridManager.CreateParentGrid(
                    address,
                    data.biomeType,
                    ct,
                    prefab,
                    placementChunkSize);

                // Random placements are prepared before harvestables and fixed objects are placed
                // on the new grid.
                _gridManager.MapObjectPlacer.PrepareInitialRandomPlacements(
                    parentGrid,
                    data.RandomPlacementCount,
                    StaticStateHolders.CurrentGameMode.Get);

                await _gridManager.MapObjectPlacer.PlaceOnCreateGridAsync(
                    parentGrid,
                    data.harvestableInfo,
                    StaticStateHolders.CurrentGameMode.Get,
                    ct,
                    yieldBetweenPlacements);

                await _gridManager.MapObjectPlacer.PlaceFixedObjectsAsync(
                    parentGrid,
                    data.fixedPlacements,
                    StaticStateHolders.CurrentGameMode.Get,
                    ct,
                    yieldBetweenPlacements);

                // Adding 5 converts the parent address to tilemap array indices, matching the
                // offset in GridManagerGetters.GetParentGrid.
                int x = address.x + 5;
                int y = address.y + 5;

                await _tilemapManager.RenderSingleGridAsync(
                    x,
                    y,
                    parentGrid,
                    _gridManager.TilemapGrid.transform,
                    ct,
                    frameBudgetSeconds: _frameBudgetSeconds,
                    tileBlockChunkSize: _tileBlockChunkSize
                );

                // If PlacerInstances is null, the null-conditional makes placer null, and it is
                // passed on as null.
                var placer = _tilemapManager.PlacerInstances?[x, y];
                _zDepthManager.ApplyDepthToSingle(placer, x, y);

                return parentGrid;
            }
            finally
            {
                // Clearing the loading mark in finally lets waiting callers continue even after a
                // failed or cancelled build. It also lets the prefab release happen.
                _loadingSet.Remove(address);
                TryReleaseChildGridPrefab();
            }
        }

        /// <summary>
        /// Releases only after RunAsync has ended and no build is in progress, and at most once.
        /// </summary>
        private void TryReleaseChildGridPrefab()
        {
            if (_hasReleasedChildGridPrefab) return;
            if (!_releasePrefabWhenIdle) return;
            if (_loadingSet.Count > 0) return;

            AddressablesLoader.Release("Assets/3d/Prefab/ChildGridCubes.prefab");
            _hasReleasedChildGridPrefab = true;
        }

        /// <summary>
        /// Removes the address from both the set and the queue. It does nothing if the address is
        /// not pending.
        /// </summary>
        private void RemovePending(Vector2Int address)
        {
            if (!_pendingSet.Remove(address)) return;

            for (var node = _queue.First; node != null; node = node.Next)
            {
                if (node.Value.address != address) continue;
                _queue.Remove(node);
                return;
            }
        }
    }
}
