/*
 * Advances items inside one conveyor cell and pulls new ones in from neighbouring cells, walking
 * the slots from Terminal upward so a downstream slot can empty before the slot behind it tries to
 * fill it. Start slots ask the neighbour on their route's side through an IConveyorSlotPusher,
 * while other slots take the most advanced item among their linked slots. When an item moves, its
 * id, count and view go to the receiving slot and the source slot is cleared. ConveyorSlotViewUtil
 * then supplies the new start and goal edges the view travels between.
 */
using System;
using Map.Directions;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace Map.FieldItem {
    public static class ConveyorSlotPullUtil {
        /// <summary>
        /// 他セルとコンベア内のスロットから引き出す
        /// </summary>
        public static void PullFromConveyor(
            IConveyorSlotPusher[] pullSources,
            ConveyorSlotLogic[] slots,
            float[] slotTransportProgress,
            int[][] slotLinkIDs,
            float pullDistance,
            Direction4 goingDirection,
            Vector3[] slotPositions,
            Vector3[] edgePositions) {
            // One call moves an item by at most one slot distance, so a single hand-over per slot
            // per call is enough.
            if (pullDistance > ConveyorSlotParams.SlotDistance) {
                throw new InvalidOperationException("movementAmount must be < 1f");
            }

            for (int slotID = (int)ConveyorSlotParams.SlotId.Terminal; slotID < slots.Length; slotID++) {
                var slot = slots[slotID];

                // Captured before pulling: an occupied slot still lets its feeder creep forward,
                // but only up to ProgressOnStuck.
                bool canPushToMe = slot.Count <= 0;

                switch ((ConveyorSlotParams.SlotId)slotID) {
                    case ConveyorSlotParams.SlotId.BackStart:
                        PullFromOtherCellLocal(RelativeDirection.Back);
                        break;
                    case ConveyorSlotParams.SlotId.LeftStart:
                        PullFromOtherCellLocal(RelativeDirection.Left);
                        break;
                    case ConveyorSlotParams.SlotId.RightStart:
                        PullFromOtherCellLocal(RelativeDirection.Right);
                        break;
                    default:
                        PullFromConveyorLocal(slotID);
                        break;
                }

                void PullFromOtherCellLocal(RelativeDirection pullFromDir) {
                    PushResult pushResult = PullFromOtherCell(
                        pullSources,
                        canPushToMe,
                        pullFromDir,
                        pullDistance);
                    // A count of zero or less means the neighbour had nothing to hand over or no
                    // neighbour was connected.
                    if (pushResult.Count <= 0)
                        return;

                    (Vector3 newEdgeOnPull, Vector3 newEdgeOnPush) = ConveyorSlotViewUtil.CalcEdgeOnPullFromOtherCell(slotID, goingDirection, pullFromDir,
                        edgePositions, slotPositions);

                    slot.SetItemID(pushResult.ItemId);
                    slot.SetCount(pushResult.Count);
                    slot.SetView(pushResult.View, newEdgeOnPull, newEdgeOnPush);
                    
                    // NewMovementAmount becomes this slot's starting progress, so movement left
                    // over after crossing the cell boundary is kept.
                    ConveyorSlotMathUtil.SetProgress(slotTransportProgress, slotID, pushResult.NewMovementAmount);
                }

                void PullFromConveyorLocal(int thisSlotID) {
                    
                    var linkIDs = slotLinkIDs[thisSlotID];
    
                   
                    int  maxProgressID = -1;
                    float maxProgress    = float.NegativeInfinity;
    
                    // Picks the linked slot with the highest progress among those holding an item,
                    // and only that one item advances in this call. On equal progress the earlier
                    // link wins because the test is strictly greater.
                    for (int i = 0; i < linkIDs.Length; i++) {
                        int linkID = linkIDs[i];
                        if (slots[linkID].Count <= 0) 
                            continue;
                        
                        float progress = slotTransportProgress[linkID];
            
                        if (maxProgressID < 0 || progress > maxProgress) {
                            maxProgressID = linkID;
                            maxProgress    = progress;
                        }
                    }

                    if (maxProgressID < 0)
                        return;

                    // Target occupied: the leading item still moves but is capped, e.g. 0.95 + 0.1
                    // gives 0.99, so it waits at the boundary.
                    if (!canPushToMe) {
                        float nextPullingProgress = slotTransportProgress[maxProgressID] + pullDistance;
                        if (nextPullingProgress > ConveyorSlotParams.ProgressOnStuck) {
                            nextPullingProgress = ConveyorSlotParams.ProgressOnStuck;
                        }

                        ConveyorSlotMathUtil.SetProgress(slotTransportProgress, maxProgressID, nextPullingProgress);
                        return;
                    }

                    ConveyorSlotMathUtil.AddProgress(slotTransportProgress, maxProgressID, pullDistance);

                    // Hand-over happens only once progress reaches 1.
                    if (!(slotTransportProgress[maxProgressID] >= 1f))
                        return;

                    var slotPulling = slots[maxProgressID];
                    string itemIDPulling = slotPulling.ItemID;

                    int count = slotPulling.Count;
                    var viewPulling = slotPulling.View;

                    var newViewPulling = viewPulling;

                    (Vector3 newEdgeOnPull, Vector3 newEdgeOnPush) =
                        ConveyorSlotViewUtil.CalcEdgeOnPullInConveyor(thisSlotID, maxProgressID, goingDirection,
                            edgePositions, slotPositions);

                    slot.SetView(newViewPulling, newEdgeOnPull, newEdgeOnPush);
                    slot.SetItemID(itemIDPulling);
                    slot.SetCount(count);
                    slotPulling.Clear();

                    // Overflow carries into the receiving slot: 0.9 + 0.3 = 1.2 leaves this slot
                    // at 0.2 and resets the emptied source to 0.
                    float newMoveAmt = slotTransportProgress[maxProgressID] - 1f;
                    ConveyorSlotMathUtil.SetProgress(slotTransportProgress, thisSlotID, newMoveAmt);
                    ConveyorSlotMathUtil.SetProgress(slotTransportProgress, maxProgressID, 0f);    
                    
                }
            }
        }

        private static PushResult PullFromOtherCell(
            IConveyorSlotPusher[] pullSources,
            bool canPushToMe,
            RelativeDirection pullFromDir,
            float movementAmount) {
            // pullSources is indexed by the RelativeDirection value; a null entry means no
            // neighbour feeds this side and nothing is pulled.
            IConveyorSlotPusher linkSource = pullSources[(int)pullFromDir];
            if (linkSource == null)
                return PushResult.None;

            return linkSource.Push(canPushToMe, movementAmount);
        }
    }
}
