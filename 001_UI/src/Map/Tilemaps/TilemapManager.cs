/*
 * Builds the map's tilemaps: one TilemapPlacer instance per non-null parent grid, cloned from the
 * prefab that matches the grid's biome. Each placer is filled over its children's address range
 * grown by one cell, in async work spread across frames, and is stored in PlacerInstances at the
 * same [x, y] as in parentGrids. A full render then creates TileDisplayManager and
 * TileMaskDisplayManager over that array. Each render call runs LoadPlacers to build the
 * biome-to-prefab table and UnloadPlacers to drop it afterwards. Replacing the array clears both
 * managers, because they hold the old array.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Map.Biome;
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// タイルマップを管理するクラス
    /// </summary>
    public class TilemapManager : MonoBehaviour
    {
        /// <summary>
        /// Matched by GameObject name to BiomeTypes.GetTilemapPrefabName; prefabs without a
        /// TilemapPlacer component are ignored.
        /// </summary>
        [SerializeField] private GameObject[] _placerPrefabs;
        /// <summary>
        /// Indexed by (int)BiomeType with 7 slots; a slot stays null when no prefab matched.
        /// </summary>
        private TilemapPlacer[] _placersSorted;  // バイオームタイプ順にソートされたPlacer配列
        private bool _loaded;   // Placer読み込み済みフラグ

        // プレハブ名からPlacerを引くDictionary
        private readonly Dictionary<string, TilemapPlacer> _placerPrefabMap = new();

        // マップ生成済みオブジェクトの追跡
        private readonly List<TilemapPlacer> _initializedPlacers = new();

        /// <summary>
        /// Has the same shape as parentGrids; a slot is null where no parent grid was rendered.
        /// </summary>
        public TilemapPlacer[,] PlacerInstances { get; private set; }
        private TileDisplayManager _tileDisplayManager;
        private TileMaskDisplayManager _tileMaskDisplayManager;

        /// <summary>
        /// Null until the first RenderTilesAsync completes, and again after the array is replaced.
        /// </summary>
        public TileDisplayManager TileDisplayManager => _tileDisplayManager;

        /// <summary>
        /// タイル配置先のインスタンス配列をサイズ単位で確保する
        /// </summary>
        public void InitializePlacerInstances(int rows, int cols)
        {
            // 同サイズの場合は再確保しない
            if (PlacerInstances != null &&
                PlacerInstances.GetLength(0) == rows &&
                PlacerInstances.GetLength(1) == cols)
            {
                // A same-size array is kept as it is, with its entries and managers; nothing is
                // cleared.
                return;
            }

            PlacerInstances = new TilemapPlacer[rows, cols];
            // The managers still point at the old array, so they are dropped; the next
            // RenderTilesAsync creates new ones.
            _tileDisplayManager = null;
            _tileMaskDisplayManager = null;
        }

        /// <summary>
        /// タイルマップを和集合サイズ(子指定)で生成する
        /// 親グリッド内の子配置は per-child API で事前に行われている前提
        /// </summary>
        public async UniTask RenderTilesAsync(
            ParentGrid[,] parentGrids,
            Transform parent,
            CancellationToken ct,
            float frameBudgetSeconds = 0.004f,
            int tileBlockChunkSize = 32)
        {
            // Builds the prefab table again on every call, since UnloadPlacers clears it after
            // each render.
            LoadPlacers();

            int parentRows = parentGrids.GetLength(0);
            int parentCols = parentGrids.GetLength(1);
            // Only used to size _initializedPlacers up front.
            int total = parentRows * parentCols;            

            // インスタンス配列を確保
            if (PlacerInstances == null)
            {
                PlacerInstances = new TilemapPlacer[parentRows, parentCols];
            }
            else if (PlacerInstances.GetLength(0) != parentRows || PlacerInstances.GetLength(1) != parentCols)
            {
                // Display and mask managers made earlier are dropped so they are created again
                // with the new array.
                PlacerInstances = new TilemapPlacer[parentRows, parentCols];
                _tileDisplayManager = null;
                _tileMaskDisplayManager = null;
            }

            // Lists every instance made during this call, so the finally block can restore their
            // renderers even after a cancel or exception.
            _initializedPlacers.Clear();
            if (_initializedPlacers.Capacity < total)
            {
                _initializedPlacers.Capacity = total;
            }

            float last = Time.realtimeSinceStartup;

            try
            {
                for (int x = 0; x < parentRows; x++)
                {
                    for (int y = 0; y < parentCols; y++)
                    {
                        // Checked once per parent; a cancel exits through the finally block only,
                        // so the managers below are not created.
                        ct.ThrowIfCancellationRequested();

                        var parentGrid = parentGrids[x, y];
                        if (parentGrid != null)
                        {
                            // The biome value is the index into _placersSorted, so it must be 0..6
                            // and have a loaded prefab.
                            int biomeIndex = (int)parentGrid.Biome;

                            var placer = Instantiate(_placersSorted[biomeIndex], parent);
                            // Rendering stays hidden while tiles are placed, and the finally block
                            // restores it.
                            placer.SetRendererEnabled(false);
                            _initializedPlacers.Add(placer);

                            // 親グリッドの Rect を計算
                            int minAddressX = int.MaxValue;
                            int maxAddressX = int.MinValue;
                            int minAddressY = int.MaxValue;
                            int maxAddressY = int.MinValue;
                            var childGrids = parentGrid.ChildGrids;
                            int maxX = childGrids.GetUpperBound(0);
                            int maxY = childGrids.GetUpperBound(1);
                            for (int cx = childGrids.GetLowerBound(0); cx <= maxX; cx++)
                            {
                                for (int cy = childGrids.GetLowerBound(1); cy <= maxY; cy++)
                                {
                                    var v = childGrids[cx, cy].GlobalAddress;
                                    if (v.x < minAddressX) minAddressX = v.x;
                                    if (v.x > maxAddressX) maxAddressX = v.x;
                                    if (v.y < minAddressY) minAddressY = v.y;
                                    if (v.y > maxAddressY) maxAddressY = v.y;
                                }
                            }

                            // 1グリッド外側へ拡張
                            int expand = 1;
                            minAddressX -= expand;
                            maxAddressX += expand;
                            minAddressY -= expand;
                            maxAddressY += expand;

                            int width = maxAddressX - minAddressX + 1;
                            int height = maxAddressY - minAddressY + 1;

                            // The placer spreads its own work over frames, using the same budget
                            // and chunk size.
                            await placer.InitialPlaceBlockAsync(
                                minAddressX, minAddressY,
                                width, height,
                                ct,
                                frameBudgetSeconds,
                                tileBlockChunkSize);

                            // 成果物配列の保持
                            PlacerInstances[x, y] = placer;

                            // 全体としてフレーム予算を消費したら譲る(取りこぼし防止)
                            if (Time.realtimeSinceStartup - last >= frameBudgetSeconds)
                            {
                                last = Time.realtimeSinceStartup;
                                await UniTask.Yield(PlayerLoopTiming.Update, ct);
                            }
                        }
                    }
                }
            }
            finally
            {
                for (int i = 0; i < _initializedPlacers.Count; i++)
                {
                    var placer = _initializedPlacers[i];
                    if (placer)
                    {
                        // Paired with SetRendererEnabled(false); destroyed instances are skipped.
                        placer.RestoreRendererEnabled();
                    }
                }
            }

            // Manager側の生成タイミング(参照可能時点)
            if (_tileDisplayManager == null)
            {
                _tileDisplayManager = new TileDisplayManager(PlacerInstances);
            }
            if (_tileMaskDisplayManager == null)
            {
                _tileMaskDisplayManager = new TileMaskDisplayManager(PlacerInstances);
            }

            // 読み込んだプレハブ参照の解放
            UnloadPlacers();
        }

        /// <summary>
        /// 単一の親グリッド分のタイルマップを生成する
        /// </summary>
        public async UniTask RenderSingleGridAsync(
            int x,
            int y,
            ParentGrid parentGrid,
            Transform parent,
            CancellationToken ct,
            float frameBudgetSeconds = 0.004f,
            int tileBlockChunkSize = 32)
        {
            // A null grid returns before the prefab table is loaded, so there is nothing to
            // unload.
            if (parentGrid == null)
            {
                return;
            }

            LoadPlacers();

            try
            {
                int biomeIndex = (int)parentGrid.Biome;
                // Takes the prefab by biome index, as RenderTilesAsync does.
                var placer = Instantiate(_placersSorted[biomeIndex], parent);
                placer.SetRendererEnabled(false);

                // 親グリッドの Rect を計算(単一グリッドなので直接計算)
                int minAddressX = int.MaxValue;
                int maxAddressX = int.MinValue;
                int minAddressY = int.MaxValue;
                int maxAddressY = int.MinValue;
                var childGrids = parentGrid.ChildGrids;
                int maxX = childGrids.GetUpperBound(0);
                int maxY = childGrids.GetUpperBound(1);
                for (int cx = childGrids.GetLowerBound(0); cx <= maxX; cx++)
                {
                    for (int cy = childGrids.GetLowerBound(1); cy <= maxY; cy++)
                    {
                        var v = childGrids[cx, cy].GlobalAddress;
                        if (v.x < minAddressX) minAddressX = v.x;
                        if (v.x > maxAddressX) maxAddressX = v.x;
                        if (v.y < minAddressY) minAddressY = v.y;
                        if (v.y > maxAddressY) maxAddressY = v.y;
                    }
                }

                // 1グリッド外側へ拡張
                int expand = 1;
                minAddressX -= expand;
                maxAddressX += expand;
                minAddressY -= expand;
                maxAddressY += expand;

                int width = maxAddressX - minAddressX + 1;
                int height = maxAddressY - minAddressY + 1;

                // The inner finally restores rendering if placement throws; the outer one still
                // releases the prefab table.
                try
                {
                    await placer.InitialPlaceBlockAsync(
                        minAddressX, minAddressY,
                        width, height,
                        ct,
                        frameBudgetSeconds,
                        tileBlockChunkSize);
                }
                finally
                {
                    placer.RestoreRendererEnabled();
                }

                // インスタンス配列に保存
                if (PlacerInstances != null && x < PlacerInstances.GetLength(0) && y < PlacerInstances.GetLength(1))
                {
                    // Replaces whatever was in this slot, then clears the shown mask, since the
                    // tracked placers may now be out of date.
                    PlacerInstances[x, y] = placer;
                    // 表示中のMaskをクリアする
                    _tileMaskDisplayManager?.ClearMask();
                }
            }
            finally
            {
                // 読み込んだプレハブ参照の解放
                UnloadPlacers();
            }
        }

        /// <summary>
        /// Does nothing until RenderTilesAsync has created the mask manager, or after the array has
        /// been replaced.
        /// </summary>
        public void ShowPreviewMask(Vector2Int globalAddress)
        {
            if (_tileMaskDisplayManager == null)
            {
                return;
            }
            _tileMaskDisplayManager?.ShowMask(globalAddress);
        }

        public void ClearPreviewMask()
        {
            if (_tileMaskDisplayManager == null)
            {
                return;
            }
            _tileMaskDisplayManager?.ClearMask();
        }

        /// <summary>
        /// タイルマップ配置インスタンスを読み込む
        /// </summary>
        private void LoadPlacers()
        {
            // A new array on every load; 7 matches the biome loop below.
            _placersSorted = new TilemapPlacer[7];
            // プレハブ重複防止
            _placerPrefabMap.Clear();
            foreach (var prefab in _placerPrefabs)
            {
                if (prefab && prefab.TryGetComponent<TilemapPlacer>(out var placer))
                {
                    // The dictionary indexer overwrites entries, so of several prefabs with the
                    // same name the last one wins.
                    _placerPrefabMap[prefab.name] = placer;
                }
            }

            for (int i = 0; i < 7; i++)
            {
                // Casts 0..6 to BiomeType and asks for each type's prefab name.
                string name = BiomeTypes.GetTilemapPrefabName((BiomeType)i);
                if (_placerPrefabMap.TryGetValue(name, out var placer))
                {
                    _placersSorted[i] = placer;
                }
                else
                {
                    // A missing prefab is only logged; that slot stays null, and rendering a grid
                    // of that biome then has no prefab to clone.
                    Debug.LogError($"TilemapPlacer prefab not found. Address: {name}");
                }
            }
            _loaded = true;
        }

        /// <summary>
        /// タイルマップ配置インスタンスを解放する
        /// </summary>
        private void UnloadPlacers()
        {
            // Repeat calls return early once the table has been released.
            if (!_loaded)
            {
                return;
            }
            // Dropped after each render, so no prefab references are held between renders.
            _placersSorted = null;
            _placerPrefabMap.Clear();
            _loaded = false;
        }
    }
}
