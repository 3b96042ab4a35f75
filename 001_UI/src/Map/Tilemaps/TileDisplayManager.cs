/*
 * Shows or hides one child cell on every TilemapPlacer whose tilemap contains it. Placers sit in a
 * 2D array indexed by parent grid address plus ParentOffset. GridManager.GetLocalAddress splits a
 * global address into parent and child parts. The parent's own placer is always updated. Each
 * placer's tilemap reaches one cell past its parent's children (TilemapManager builds it that
 * way), so a cell near a parent's edge is also handled in the neighbouring and, at corners, the
 * diagonal placers.
 */
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// タイルの表示を管理するクラスです。
    /// </summary>
    public class TileDisplayManager
    {
        /// <summary>
        /// Maps parent addresses to array indices; parent (-2, 3) becomes index (3, 8), and parent
        /// -5 becomes index 0.
        /// </summary>
        private const int ParentOffset = 5;
        private const uint ChildOffset = 1;       // 表示するChildの範囲
        /// <summary>
        /// Used for the edge tests: child x or y of 19 or more counts as the high edge.
        /// </summary>
        private const int GridMax = 20;           // 親グリッドのサイズ(0-20)

        /// <summary>
        /// Indexed [x, y]; slots can be null where no placer was made.
        /// </summary>
        private readonly TilemapPlacer[,] _placerInstances;    // タイルマップを持つGameObjectのインスタンス配列

        public TileDisplayManager(TilemapPlacer[,] placerInstances)
        {
            _placerInstances = placerInstances;
        }

        /// <summary>
        /// 親グリッドのアドレスをタイルマップ配列のアドレスに変換する
        /// + 親グリッドの位置を中心に置く
        /// </summary>
        private Vector2Int GetTilemapAddressFromParentAddress(Vector2Int parentAddress)
        {
            var address = parentAddress;
            address.x += ParentOffset;
            address.y += ParentOffset;
            return address;
        }


        /// <summary>
        /// 指定した座標のChildタイルを表示する
        /// </summary>
        public void EnableTile(bool enable, Vector2Int globalAddress)
        {
            // アドレスの変換
            var (parentAddress, childAddress) = GridManager.GetLocalAddress(globalAddress);
            // Array index of the placer that owns this cell; neighbours are reached by offsetting
            // it.
            var placerAddr = GetTilemapAddressFromParentAddress(parentAddress);

            // 該当Childタイルの表示有無を更新する内部メソッド
            void ProcessPlacer(int dx, int dy)
            {
                var a = placerAddr;
                a.x += dx;
                a.y += dy;
                // Neighbours outside the array are skipped, so parents on the border of the map
                // need no special case.
                if (a.x < 0 || a.y < 0 || a.x >= _placerInstances.GetLength(0) || a.y >= _placerInstances.GetLength(1))
                {
                    return;
                }
                var placer = _placerInstances[a.x, a.y];
                // A null slot means nothing was rendered for that parent.
                if (placer == null)
                {
                    return;
                }

                if (enable)
                {
                    // Recover and Erase take the global address, so each placer finds the cell in
                    // its own tilemap.
                    placer.Recover(globalAddress.x, globalAddress.y);
                }
                else
                {
                    placer.Erase(globalAddress.x, globalAddress.y);
                }
            }

            // 常に親グリッドの表示を更新
            ProcessPlacer(0, 0);

            // 親グリッド境界に位置する場合、隣接グリッドの表示も更新する
            var right = childAddress.x >= GridMax - 1;
            // The low edge is child 0 or 1 and the high edge is 19 or more; for example, child (1,
            // 10) also updates the left placer.
            var left = childAddress.x <= 1;
            var top = childAddress.y >= GridMax - 1;
            var bottom = childAddress.y <= 1;
            if (right)
            {
                ProcessPlacer(1, 0);
            }
            if (left)
            {
                ProcessPlacer(-1, 0);
            }
            if (top)
            {
                ProcessPlacer(0, 1);
            }
            if (bottom)
            {
                ProcessPlacer(0, -1);
            }

            // A corner cell also lies inside the diagonal neighbour's expanded area, so that
            // placer is updated too.
            if (right && top)
            {
                ProcessPlacer(1, 1);
            }
            if (right && bottom)
            {
                ProcessPlacer(1, -1);
            }
            if (left && top)
            {
                ProcessPlacer(-1, 1);
            }
            if (left && bottom)
            {
                ProcessPlacer(-1, -1);
            }
        }
    }
}
