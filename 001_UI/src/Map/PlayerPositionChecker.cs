/*
 * Answers questions about a world position through the grid manager: which parent grid it is in,
 * whether it may be entered, and which child grids lie within a square range. It also marks nearby
 * map objects as found and refreshes the resource summary for the player's parent grid. The
 * constructor records the newest instance as the static Instance.
 */
using System.Collections.Generic;
using Harvestable;
using Map.MapObjects.PureClass;
using Utility.SaveData;
using UnityEngine;

namespace Map
{
    public class PlayerPositionChecker
    {
        public static PlayerPositionChecker Instance { get; private set; }
        readonly GridManager _gridManager;
        private readonly MapObjectSummaryCreator _mapObjectSummaryCreator;
        
        /// <summary>
        /// Chains to the private constructor, so every instance built this way replaces Instance.
        /// </summary>
        public PlayerPositionChecker(GridManager gridManager, MapObjectSummaryCreator mapObjectSummaryCreator) : this()
        {
            this._gridManager = gridManager;
            this._mapObjectSummaryCreator = mapObjectSummaryCreator;
        }

        public ParentGrid GetOnPlayerParentGrid(Vector3 playerPosition) => _gridManager.GetParentGridFromWorldPosition(playerPosition);

        PlayerPositionChecker()
        {
            Instance = this;
        }
        
        /// <summary>
        /// 「所有」または「購入可能」かを判定
        /// </summary>
        public bool CanEnter(Vector3 toEnterPosition)
        {
            var grid = _gridManager.GetParentGridFromWorldPosition(toEnterPosition);
            // A position outside any parent grid cannot be entered. Otherwise owned or purchasable
            // grids can be entered.
            if (grid == null) return false;
            return grid.IsOwn || grid.CanPurchase;
        }

        public void RefreshHarvestableSummary(Vector3 toEnterPosition)
        {
            _mapObjectSummaryCreator.RefreshView(GetOnPlayerParentGrid(toEnterPosition));
        }

        /// <summary>
        /// ワールド位置から四角形の範囲で検索
        /// </summary>
        public List<ChildGrid> SearchSquareRange(Vector3 toEnterPosition, int inFindRange)
        {
            var grid = _gridManager.GetChildGridFromWorldPosition(toEnterPosition);
            // Returns null rather than an empty list, so callers must check for null.
            if (grid == null) return null; //Global範囲外またはグリッドなし

            return _gridManager.GetChildGridsInRange(grid.GlobalAddress, inFindRange);
        }
        
        public Vector2Int? GetGlobalAddressFromWorldPosition(Vector3 worldPosition)
        {
            var grid = _gridManager.GetChildGridFromWorldPosition(worldPosition);
            if (grid == null)
                return null;
            return grid.GlobalAddress;
        }
        /// <summary>
        /// プレイヤー周辺の MapObject を「見つかった」としてマークし、
        /// 資源サマリーを更新する。
        /// </summary>
        public void FindNearbyObject(Vector3 toEnterPosition, List<ChildGrid> inFoundGrids)
        {
            if (inFoundGrids == null) return;

            // One discovery batch wraps the whole loop, and `using` ends it on exit.
            using var _ = EncyclopediaDiscoveryService.BeginBatch();
            
            foreach (var grid in inFoundGrids)
            {
                grid.FindThisGrid(); // グリッドの探索済みフラグをON

                var childAddress = grid.GlobalAddress;
                var mapObj = _gridManager.GetMapObjectDictionary().GetMapObject(childAddress);
                if (mapObj != null && !mapObj.IsFound())
                {
                    mapObj.FindThisObject();
                    // The summary is refreshed once for each newly found object, always for the
                    // parent grid at the player's position rather than the object's grid.
                    RefreshHarvestableSummary(toEnterPosition);
                }
            }
        }
    }
}
