/*
 * Holds one conveyor slot's item ID, item count and view, plus helpers that place slots and edge
 * points around a cell's world position. Slot centers come from a per-slot table of relative
 * direction and spacing, turned to the cell's heading. Edge points lie half a child-grid size from
 * the center on each of the four map directions.
 */
using Map.Directions;
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>
    /// ベルトコンベアのスロット１個につき１インスタンスのロジック
    /// </summary>
    public class ConveyorSlotLogic
    {
        //スロットにあるアイテム情報とその個数
        public string ItemID => _itemID;
        private string _itemID;
        public void SetItemID(string itemID) => _itemID = itemID;
        
        public int Count => _count;
        private int _count;
        public void SetCount(int count) => _count = count;

        /// <summary>
        /// The view is dereferenced here, so it must not be null; it receives the start and goal
        /// edge points for its movement.
        /// </summary>
        public void SetView(ConveyorSlotView view, Vector3 startEdge, Vector3 goalEdge)
        {
            _view = view;
            view.SetStartEdge(startEdge);
            view.SetGoalEdge(goalEdge);
        }

        public ConveyorSlotView View => _view;
        private ConveyorSlotView _view;

        /// <summary>
        /// The defaults describe an empty slot: item "None", count 0, no view.
        /// </summary>
        public ConveyorSlotLogic(
            string itemID = "None",
            int count = 0,
            ConveyorSlotView view = null)
        {
            _view = view;
            _itemID = itemID;
            _count = count;
        }
        
        /// <summary>
        /// Only drops the view reference; the view is not returned to the pool here.
        /// </summary>
        public void Clear()
        {
            _itemID = "None";
            _count = 0;
            _view = null;
        }
    }

    /// <summary>ベルトコンベアのスロット関係の計算</summary>
    public static class ConveyorSlotMathUtil
    {
        /// <summary>進捗を加算</summary>
        /// <param name="arrayProgress">ベルトコンベア1マス分の進捗</param>
        /// <param name="index">増やしたいスロットのインデックスID</param>
        /// <param name="addValue">増やしたい数</param>
        public static void AddProgress(float[] arrayProgress, int index, float addValue)
        {
            arrayProgress[index] += addValue;
        }
        
        /// <summary>進捗をセット</summary>
        /// <param name="arrayProgress">ベルトコンベア1マス分の進捗</param>
        /// <param name="index">セットしたいスロットのインデックスID</param>
        /// <param name="setValue">セットしたい値</param>
        public static void SetProgress(float[] arrayProgress, int index, float setValue)
        {
            arrayProgress[index] = setValue;
        }
        
        /// <summary>グリッド上でのスロットの中心座標を計算</summary>
        public static Vector3 GetSlotCenterPosition(Vector3 childGridPos, int slotID, Direction4 goingDirection)
        {
            var (direction,space) = ConveyorSlotParams.slotIDDirections[slotID];
            if (space == 0) return childGridPos;
            space *= 0.2f;
            var direction4 = DirectionCalc.GetDirection4FromRelative(goingDirection, direction);
            return (DirectionCalc.GetDestination(childGridPos, direction4, space));
        }

        /// <summary>中心から見て東西南北の子グリッドの中点の座標を入れた配列を作る</summary>
        public static void CalcEdgePositions(Vector3 childGridPos, Vector3[] edgePositionsArray)
        {
            var dictionary = DirectionCalc.DIRECTION4_VECTOR2_INT;
            var childGridSize = Map.MapObjects.GridSizeMeasure.CHILD_SIZE / 2f;
            for (var i = 0; i < edgePositionsArray.Length; i++)
            {
                var direction = (Direction4)i;
                var x = dictionary[direction].x * childGridSize;
                var y = dictionary[direction].y * childGridSize;
                edgePositionsArray[i] = new Vector3(childGridPos.x + x, childGridPos.y, childGridPos.z + y);
            }
        }
    }
}
