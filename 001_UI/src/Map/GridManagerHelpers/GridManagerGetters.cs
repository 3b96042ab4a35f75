/*
 * Converts between parent grid addresses, global child addresses, world positions, and the
 * ParentGrid[,] storage. Parent addresses run from -5 to 5 on each axis and are shifted by 5 into
 * 11×11 array indices. Each parent holds 20×20 children, so a global child address is parent×20 +
 * child. World lookups treat each parent as 20 units wide, centred on parent×20 in x and z. Every
 * lookup that falls outside the map returns null instead of throwing.
 */
using System.Collections.Generic;
using Map.MapObjects;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Map.GridManagerHelpers
{
    public static class GridManagerGetters
    {
        /// <summary>
        /// 親グリッド座標から<see cref="ParentGrid"/>を取得した後、子グリッドを取得する場合はこちらのメソッドを使います。
        /// 実際に指定した場合と親グリッド座標の値が異なるため注意が必要です。
        /// <example>
        /// ex.(0,0)->実際に指定する座標は+5され(5,5)
        /// </example>
        /// </summary>
        /// <param name="parentGridAddress">親グリッドの座標</param>
        /// <param name="parentGrids"><see cref="ParentGrid"/>の配列</param>
        /// <returns><paramref name="parentGrids"/>の<paramref name="parentGridAddress"/>の座標の要素</returns>
        public static ParentGrid GetParentGrid(Vector2Int parentGridAddress, ParentGrid[,] parentGrids)
        {
            // The offset maps addresses -5..5 to indices 0..10. For example, (-5,2) reads
            // parentGrids[0,7]. Anything outside that range returns null.
            const int offset = 5;

            var parentGridGlobalPositionNumeric = parentGridAddress.x + offset;
            var parentGridAddressOffsetY = parentGridAddress.y + offset;
            var parentGridGlobalPositionNumeric2 = parentGridGlobalPositionNumeric;
            var parentGridAddressOffsetY2 = parentGridAddressOffsetY;

            return parentGridGlobalPositionNumeric2 is >= 0 and < 11 &&
                   parentGridAddressOffsetY2 is >= 0 and < 11
                ? parentGrids[parentGridGlobalPositionNumeric2, parentGridAddressOffsetY2]
                : null;
        }

        /// <summary>
        /// グローバルな座標を取得します。
        /// </summary>
        /// <param name="parentGridAddress">親グリッドの座標</param>
        /// <param name="childGridAddress">子グリッドの座標</param>
        public static Vector2Int GetGlobalAddress(Vector2Int parentGridAddress, Vector2Int childGridAddress)
        {
            // For example, parent (1,-1) with child (3,4) gives the global address (23,-16).
            var globalPositionNumeric = parentGridAddress.x * 20;
            var addressOffsetY = parentGridAddress.y * 20;

            var globalPositionNumeric2 = globalPositionNumeric + childGridAddress.x;
            var addressOffsetY2 = addressOffsetY;

            addressOffsetY2 += childGridAddress.y;
            return new Vector2Int(globalPositionNumeric2, addressOffsetY2);
        }

        /// <summary>
        /// グローバルな座標からローカルな座標を取得します。
        /// </summary>
        /// <param name="globalAddress">グローバルな座標</param>
        public static (Vector2Int parentGridAddress, Vector2Int childGridAddress) GetLocalAddress(Vector2Int globalAddress)
        {
            // This is the inverse of GetGlobalAddress. Negative coordinates use floor division, so
            // the child part always stays within 0..19.
            const int gridSize = 20;
            int parentX, childX, parentY, childY;
            
            // Non-negative coordinates can use plain integer division and remainder.
            if (globalAddress.x >= 0)
            {
                parentX = globalAddress.x / gridSize;
                childX = globalAddress.x % gridSize;
            }
            else
            {
                // For example, x=-1 gives child 19 and parent (0/20)-1 = -1. x=-20 gives child 0
                // and parent (-19/20)-1 = -1, since -19/20 truncates to 0. x=-21 gives child 19
                // and parent -2.
                childX = (globalAddress.x % gridSize + gridSize) % gridSize;
                parentX = (globalAddress.x + 1) / gridSize - 1;
            }
            
            if (globalAddress.y >= 0)
            {
                parentY = globalAddress.y / gridSize;
                childY = globalAddress.y % gridSize;
            }
            else
            {
                childY = (globalAddress.y % gridSize + gridSize) % gridSize;
                parentY = (globalAddress.y + 1) / gridSize - 1;
            }

            return (new Vector2Int(parentX, parentY), new Vector2Int(childX, childY));
        }
        
        public static ParentGrid GetParentGridFromWorldPosition(Vector3 worldPosition, ParentGrid[,] parentGrids)
        {
            const float parentGridSize = 20;
            // Adding half a parent width before flooring makes world x in [-10,10) map to parent
            // 0. World z is used as the second axis.
            int parentX = Mathf.FloorToInt((worldPosition.x + parentGridSize / 2) / parentGridSize);
            int parentY = Mathf.FloorToInt((worldPosition.z + parentGridSize / 2) / parentGridSize);
            Vector2Int parentGridAddress = new Vector2Int(parentX, parentY);
            return GetParentGrid(parentGridAddress, parentGrids);
        }
        
        /// <summary>
        /// Finds the parent the same way as GetParentGridFromWorldPosition. It then measures the
        /// position from that parent's lower-left corner and divides by CHILD_SIZE to get the child
        /// index.
        /// </summary>
        public static ChildGrid GetChildGridFromWorldPosition(Vector3 worldPosition, ParentGrid[,] parentGrids)
        {
            const float parentGridSize = 20;
            float childGridSize = GridSizeMeasure.CHILD_SIZE;
            const int childGridCount = 20;

            int parentX = Mathf.FloorToInt((worldPosition.x + parentGridSize / 2) / parentGridSize);
            int parentY = Mathf.FloorToInt((worldPosition.z + parentGridSize / 2) / parentGridSize);

            var parentGrid = GetParentGrid(new Vector2Int(parentX, parentY), parentGrids);
            if (parentGrid == null) return null;

            // For example, parent 1 has its origin at 20-10 = 10, so world x 13.5 gives local 3.5.
            float originX = parentX * parentGridSize - parentGridSize / 2;
            float originY = parentY * parentGridSize - parentGridSize / 2;

            float localX = worldPosition.x - originX;
            float localY = worldPosition.z - originY;

            int childX = Mathf.FloorToInt(localX / childGridSize);
            int childY = Mathf.FloorToInt(localY / childGridSize);

            // Check if the calculated childs are within bounds (0 to 19)
            if (childX < 0 || childX >= childGridCount || childY < 0 || childY >= childGridCount)
                return null;

            var childGridAddress = new Vector2Int(childX, childY);
            return parentGrid.GetChildGrid(childGridAddress);
        }
        
        /// <summary>
        /// Returns null when the parent is off the array or when GetChildGrid finds no child.
        /// </summary>
        private static ChildGrid GetChildGridFromGlobalAddress(Vector2Int globalAddress, ParentGrid[,] parentGrids)
        {
            var (parentAddress, childAddress) = GetLocalAddress(globalAddress);

            var parentGrid = GetParentGrid(parentAddress, parentGrids);
            return parentGrid?.GetChildGrid(childAddress);
        }
        
        /// <summary>
        /// 指定した子グリッドから、指定した範囲内の子グリッドを取得します。<br/>
        /// 存在しない子グリッドは結果に含まれません。
        /// </summary>
        public static List<ChildGrid> GetChildGridsInRange(Vector2Int centerChildGridGlobalAddress, int searchRange, ParentGrid[,] parentGrids)
        {
            var result = new List<ChildGrid>();

            // A negative range returns an empty list.
            if (searchRange < 0)
                return result;

            uint unusedSearchRange = (uint)searchRange;
            var centerGlobalGridCount = GridSizeMeasure.CreateSquareGridBoundOffsets(centerChildGridGlobalAddress, unusedSearchRange);
            // Each address from the offset set is resolved on its own, so the search can cross
            // parent boundaries. Addresses off the map are dropped.
            foreach (var grid in centerGlobalGridCount)
            {
                var childGrid = GetChildGridFromGlobalAddress(grid, parentGrids);
                if(childGrid != null)
                    result.Add(childGrid);
            }
            return result;
        }
    }
}
