/*
 * Holds the fixed layout and tuning values for a nine-slot conveyor cell: one center slot plus two
 * slots on each of four routes, a table giving each slot's direction and step count from the
 * center, and a mapping from each slot to the slot its item moves into next.
 */
using Map.Directions;
using System;
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>
    /// スロットベルトコンベアのパラメータ設定
    /// </summary>
    public static class ConveyorSlotParams
    {
        public const float ConveyorDefaultTransportCountPerSec = 2f;

        public const float Conveyor2DefaultTransportCountPerSec = 8f;

        /// <summary>
        /// Progress cap used when the slot ahead is occupied, so a waiting item stops just short of
        /// the 1.0 hand-over point instead of crossing it.
        /// </summary>
        public const float ProgressOnStuck = 0.99f;
        /// <summary>
        /// 隣のスロットとの距離
        /// </summary>
        public const float SlotDistance = 1f;

        /// <summary>
        /// スロットの長さ
        /// </summary>
        public const float SlotLength = 0.2f;

        public const float CountSlotRows = 5f;

        public const float MaxItemThroughputMultiplier = 5f;

        /// <summary>
        /// Values index the slot arrays, and items flow from a start slot through its mid slot to
        /// Center, then Next and Terminal. For example, LeftStart 7 → LeftMid 4 → Center 2 → Next 1
        /// → Terminal 0, after which GetSlotToPush returns -1, meaning the item leaves the cell.
        /// </summary>
        public enum SlotId
        {
            Terminal = 0,
            Next = 1,
            Center = 2,
            BackMid = 3,
            LeftMid = 4,
            RightMid = 5,
            BackStart = 6,
            LeftStart = 7,
            RightStart = 8,
        }

        private const int CountSlotsRoute = 2;
        
        private const int CountRoutes = 4;

        private const int CountCenterSlot = 1;

        /// <summary>
        /// Equals CountSlotsRoute * CountRoutes + CountCenterSlot: 2 * 4 + 1 = 9.
        /// </summary>
        public const int CountAllSlot = 9;

        /// <summary>
        /// Indexed by SlotId value: each entry is the relative direction from the center slot and
        /// how many slot steps away it lies, with Center as Invalid and 0.
        /// </summary>
        public static ValueTuple<RelativeDirection, float>[] slotIDDirections =
        {
            (RelativeDirection.Forward, 2f),
            (RelativeDirection.Forward, 1f),
            (RelativeDirection.Invalid, 0f),

            (RelativeDirection.Back, 1f),
            (RelativeDirection.Left, 1f),
            (RelativeDirection.Right, 1f),

            (RelativeDirection.Back, 2f),
            (RelativeDirection.Left, 2f),
            (RelativeDirection.Right, 2f),
        };

        /// <summary>
        /// 0番目はターミナルスロット。そのため-1
        /// 1番目はネクストスロットで、1ブロック目
        /// 2番目はセンタースロットで、2ブロック目
        ///
        /// 3,4,5は、3.back、0.left、0.rightのスロット
        /// 6,7,8が、3.back、0.left、0.righの始点スロット
        ///
        /// </summary>
        public static int GetSlotToPush(int slotId) => (SlotId)slotId switch
        {
            SlotId.Terminal => -1,
            SlotId.Next => 0,
            SlotId.Center => 1,
            SlotId.BackMid => 2,
            SlotId.LeftMid => 2,
            SlotId.RightMid => 2,
            SlotId.BackStart => 3,
            SlotId.LeftStart => 4,
            SlotId.RightStart => 5,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
