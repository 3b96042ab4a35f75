/*
 * Shows a preview mask for one global cell on every TilemapPlacer whose tilemap contains it: the
 * parent's own placer, plus the neighbour or diagonal placers when the cell lies on an edge.
 * Placers that report HasPreviewErased after ShowTileMask are kept in _currentPlacers, and
 * ClearMask later hides exactly those. A repeat call for the same address does nothing while every
 * tracked placer still reports erased. _nextPlacers is a reused scratch list, so collecting the
 * placers allocates nothing per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// 踏破可能範囲の表示を抹消エリア表示タイルマップへ反映するクラスです。
    /// </summary>
    public class TileMaskDisplayManager
    {
        /// <summary>
        /// Same parent-to-index shift as TileDisplayManager; parent -5 maps to index 0.
        /// </summary>
        private const int ParentOffset = 5;
        /// <summary>
        /// Used as the low edge threshold: only child 0 counts as the left or bottom edge.
        /// </summary>
        private const uint ChildOffset = 1;
        private const int GridMax = 20;

        private readonly TilemapPlacer[,] _placerInstances;
        /// <summary>
        /// Capacity 9 covers the own placer plus up to eight neighbours.
        /// </summary>
        private readonly List<TilemapPlacer> _currentPlacers = new List<TilemapPlacer>(9);
        private readonly List<TilemapPlacer> _nextPlacers = new List<TilemapPlacer>(9);
        /// <summary>
        /// True only when the last ShowMask tracked at least one placer; together with
        /// _currentAddress, it decides whether a call can be skipped.
        /// </summary>
        private bool _hasCurrentAddress;
        private Vector2Int _currentAddress;

        public TileMaskDisplayManager(TilemapPlacer[,] placerInstances)
        {
            _placerInstances = placerInstances;
        }

        /// <summary>
        /// 指定した座標にSpriteMaskを表示する
        /// </summary>
        public void ShowMask(Vector2Int globalAddress)
        {
            // The skip needs the same address and every tracked placer still erased; if any was
            // destroyed or lost its preview, the mask is rebuilt.
            if (_hasCurrentAddress && _currentAddress == globalAddress && AreCurrentPlacersAllErased())
            {
                return;
            }

            // Hides the old placers first, so a placer that covered the previous cell but not this
            // one does not keep its mask.
            ClearMask();
            CollectPlacers(globalAddress, _nextPlacers);
            for (int i = 0; i < _nextPlacers.Count; i++)
            {
                var placer = _nextPlacers[i];
                // Unity's null check also catches placers that have been destroyed.
                if (!placer)
                {
                    continue;
                }
                placer.ShowTileMask(globalAddress);
                // Only placers reporting an erased preview are tracked, so ClearMask only calls
                // HideTileMask on these.
                if (placer.HasPreviewErased)
                {
                    _currentPlacers.Add(placer);
                }
            }
            // Emptied so the scratch list holds no placer references between calls.
            _nextPlacers.Clear();
            _currentAddress = globalAddress;
            // If no placer erased anything, the flag stays false and the next call with the same
            // address runs in full.
            _hasCurrentAddress = _currentPlacers.Count > 0;
        }

        /// <summary>
        /// 現在表示しているマスク領域を全て非表示にする
        /// </summary>
        public void ClearMask()
        {
            // Destroyed placers are skipped; the list is still cleared afterwards.
            for (int i = 0; i < _currentPlacers.Count; i++)
            {
                var placer = _currentPlacers[i];
                if (!placer)
                {
                    continue;
                }
                placer.HideTileMask();
            }
            _currentPlacers.Clear();
            _hasCurrentAddress = false;
        }

        /// <summary>
        /// 対象座標のFogを扱うTilemapPlacerを収集する
        /// </summary>
        private void CollectPlacers(Vector2Int globalAddress, List<TilemapPlacer> output)
        {
            // The output list is cleared first, so callers may pass in a list that still holds
            // items.
            output.Clear();
            var (parentAddress, childAddress) = GridManager.GetLocalAddress(globalAddress);
            var basePlacerAddress = GetTilemapAddressFromParentAddress(parentAddress);

            // 常にpivot側は現在領域の取り消し範囲として扱う
            AddPlacerWithMask(basePlacerAddress, 0, 0, output);

            // 現在領域の辺に触れる場合のみ隣接Placerも収集する
            var right = childAddress.x >= GridMax - 1;
            // The thresholds differ from TileDisplayManager: the low edge is child 0 only, the
            // high edge 19 or more; child (0, 19) also collects the left, top and top-left
            // placers.
            var left = childAddress.x < ChildOffset;
            var top = childAddress.y >= GridMax - 1;
            var bottom = childAddress.y < ChildOffset;

            if (right)
            {
                AddPlacerWithMask(basePlacerAddress, 1, 0, output);
            }
            if (left)
            {
                AddPlacerWithMask(basePlacerAddress, -1, 0, output);
            }
            if (top)
            {
                AddPlacerWithMask(basePlacerAddress, 0, 1, output);
            }
            if (bottom)
            {
                AddPlacerWithMask(basePlacerAddress, 0, -1, output);
            }

            if (right && top)
            {
                AddPlacerWithMask(basePlacerAddress, 1, 1, output);
            }
            if (right && bottom)
            {
                AddPlacerWithMask(basePlacerAddress, 1, -1, output);
            }
            if (left && top)
            {
                AddPlacerWithMask(basePlacerAddress, -1, 1, output);
            }
            if (left && bottom)
            {
                AddPlacerWithMask(basePlacerAddress, -1, -1, output);
            }
        }

        /// <summary>
        /// 有効範囲内のPlacerのみを収集する
        /// </summary>
        private void AddPlacerWithMask(Vector2Int basePlacerAddress, int dx, int dy, List<TilemapPlacer> output)
        {
            var placerAddress = basePlacerAddress;
            placerAddress.x += dx;
            placerAddress.y += dy;
            // Offsets that leave the array are ignored, as are null slots.
            if (placerAddress.x < 0 || placerAddress.y < 0 || placerAddress.x >= _placerInstances.GetLength(0) || placerAddress.y >= _placerInstances.GetLength(1))
            {
                return;
            }
            var placer = _placerInstances[placerAddress.x, placerAddress.y];
            // Contains is a linear scan, but the list never holds more than nine items.
            if (!placer || output.Contains(placer))
            {
                return;
            }
            output.Add(placer);
        }

        /// <summary>
        /// 現在表示している全PlacerがErase済みかを判定する
        /// </summary>
        private bool AreCurrentPlacersAllErased()
        {
            // An empty list returns false, so ShowMask never skips when nothing is tracked.
            if (_currentPlacers.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < _currentPlacers.Count; i++)
            {
                var placer = _currentPlacers[i];
                if (!placer || !placer.HasPreviewErased)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 親グリッドアドレスをタイルマップ配列のアドレスへ変換する
        /// </summary>
        private Vector2Int GetTilemapAddressFromParentAddress(Vector2Int parentAddress)
        {
            var address = parentAddress;
            address.x += ParentOffset;
            address.y += ParentOffset;
            return address;
        }
    }
}
