/*
 * Computes where an item view sits inside a conveyor cell and which two points it travels between.
 * Each slot's path is split at the slot center. The start edge is where the item entered: a cell
 * edge, or the midpoint with the slot it came from. The goal edge is where it leaves: the midpoint
 * with the next slot, or the output cell edge for Terminal. GetCurrentPosition interpolates along
 * that path from progress, and RefreshViewEdgesAfterRotate rebuilds both edges for occupied slots
 * after the conveyor's direction changes.
 */
using Map.Directions;
using UnityEngine;

namespace Map.FieldItem {
    public static class ConveyorSlotViewUtil {
        /// <summary>
        /// Progress 0 to 0.5 maps the start edge to the slot center, and 0.5 to 1 maps the center
        /// to the goal edge. For example, 0.75 gives t2 = 0.5, halfway from center to goal.
        /// Vector3.Lerp clamps t, so values past 1 stay at the goal edge.
        /// </summary>
        public static Vector3 GetCurrentPosition(
            Vector3 slotStartEdge,
            Vector3 slotMidPoint,
            Vector3 slotEndEdge,
            float progress)
        {
            // 50 % 地点まで：slotStartEdge → slotMidPoint
            if (progress <= ConveyorSlotParams.SlotDistance * 0.5f)
            {
                float t1 = progress / (ConveyorSlotParams.SlotDistance * 0.5f); // 0‥1
                return Vector3.Lerp(slotStartEdge, slotMidPoint, t1);
            }

            // 50 % 以降：slotMidPoint → slotEndEdge
            float t2 = (progress - (ConveyorSlotParams.SlotDistance * 0.5f)) / (ConveyorSlotParams.SlotDistance * 0.5f);
            return Vector3.Lerp(slotMidPoint, slotEndEdge, t2);
        }

        public static (Vector3, Vector3) CalcEdgeOnPullFromOtherCell(
            int slotID,
            Direction4 goingDirection,
            RelativeDirection pullFromDir,
            Vector3[] edgePositions,
            Vector3[] slotPositions) {
            // pullFromDir is relative to the conveyor's heading, so it is turned into an absolute
            // Direction4 to pick the cell edge the item enters from.
            Vector3 newEdgeOnPull = edgePositions[(int)DirectionCalc.GetDirection4FromRelative(goingDirection, pullFromDir)];
            
            int slotIDPushTarget = ConveyorSlotParams.GetSlotToPush(slotID);
            // The goal is halfway between this slot and the slot GetSlotToPush names; for the
            // start slots that is their mid slot.
            Vector3 newEdgeOnPush = Vector3.Lerp(slotPositions[slotID], slotPositions[slotIDPushTarget], 0.5f);
            return (newEdgeOnPull, newEdgeOnPush);
        }   
        
        public static (Vector3, Vector3) CalcEdgeOnPullInConveyor(
            int slotID,
            int slotIDPullTarget,
            Direction4 goingDirection,
            Vector3[] edgePositions,
            Vector3[] slotPositions) {
            int slotIDPushTarget = ConveyorSlotParams.GetSlotToPush(slotID);
            // Terminal (push target -1) exits through the cell edge in the going direction; slots
            // with a push target end at the midpoint toward it.
            return slotIDPushTarget == -1
                ? CalcEdgeOnPullToCellEdge(slotID, slotIDPullTarget, goingDirection, edgePositions, slotPositions)
                : CalcEdgeOnPullBetweenSlots(slotID, slotIDPullTarget, slotIDPushTarget, slotPositions);
        }
        
        public static (Vector3, Vector3) CalcEdgeOnPullBetweenSlots(
            int slotID,
            int slotIDPullTarget,
            int slotIDPushTarget,
            Vector3[] slotPositions) {
            // The start edge is the midpoint shared with the source slot. When the source's push
            // target is this slot, that is also the goal edge the source used, so the view does
            // not jump at the hand-over.
            Vector3 newEdgeOnPull = Vector3.Lerp(slotPositions[slotIDPullTarget], slotPositions[slotID], 0.5f);
            Vector3 newEdgeOnPush = Vector3.Lerp(slotPositions[slotID], slotPositions[slotIDPushTarget], 0.5f);
            return (newEdgeOnPull, newEdgeOnPush);
        }
        
        public static (Vector3, Vector3) CalcEdgeOnPullToCellEdge(
            int slotID,
            int slotIDPullTarget,
            Direction4 outputDirection,
            Vector3[] edgePositions,
            Vector3[] slotPositions) {
            Vector3 newEdgeOnPull = Vector3.Lerp(slotPositions[slotIDPullTarget], slotPositions[slotID], 0.5f);
            // Uses the output direction as an absolute Direction4 directly, unlike the
            // pull-from-other-cell case, which converts a relative direction.
            Vector3 newEdgeOnPush = edgePositions[(int)outputDirection];
            return (newEdgeOnPull, newEdgeOnPush);
        }
        
        /// <summary>
        /// 回転後にStartEdgeとGoalEdgeを再計算する処理
        /// </summary>
        public static void RefreshViewEdgesAfterRotate(
            ConveyorSlotLogic[] slots,
            Direction4 goingDirection,
            Vector3[] edgePositions,
            Vector3[] slotPositions
        ) {
            for (int slotID = 0; slotID < slots.Length; slotID++) {
                var slot = slots[slotID];

                // Empty slots and slots whose view is gone are skipped; only edges are rewritten,
                // and progress is left as it is.
                if (slot.Count > 0)
                {
                    ConveyorSlotView view = slot.View;

                    void ApplyEdgesFromOtherCell(RelativeDirection pullFromDir)
                    {
                        (Vector3 start, Vector3 end) =
                            CalcEdgeOnPullFromOtherCell(slotID, goingDirection, pullFromDir, edgePositions, slotPositions);
                        view.SetStartEdge(start);
                        view.SetGoalEdge(end);
                    }

                    if (view)
                    {
                        switch ((ConveyorSlotParams.SlotId)slotID)
                        {
                            case ConveyorSlotParams.SlotId.BackStart:
                                ApplyEdgesFromOtherCell(RelativeDirection.Back);
                                break;
                            case ConveyorSlotParams.SlotId.LeftStart:
                                ApplyEdgesFromOtherCell(RelativeDirection.Left);
                                break;
                            case ConveyorSlotParams.SlotId.RightStart:
                                ApplyEdgesFromOtherCell(RelativeDirection.Right);
                                break;
                            default:
                                // The source slot is worked out from the fixed slot chain rather
                                // than read from the slot.
                                int visualPullTargetSlotId = GetVisualPullTargetSlotId();
                                (Vector3 newEdgeOnPull, Vector3 newEdgeOnPush) = CalcEdgeOnPullInConveyor(slotID, visualPullTargetSlotId, goingDirection, edgePositions, slotPositions);
                                view.SetStartEdge(newEdgeOnPull);
                                view.SetGoalEdge(newEdgeOnPush);
                                break;

                                int GetVisualPullTargetSlotId()
                                {
                                    switch ((ConveyorSlotParams.SlotId)slotID)
                                    {
                                        case ConveyorSlotParams.SlotId.Terminal:
                                            return (int)ConveyorSlotParams.SlotId.Next;
                                        case ConveyorSlotParams.SlotId.Next:
                                            return (int)ConveyorSlotParams.SlotId.Center;
                                        case ConveyorSlotParams.SlotId.BackMid:
                                            return (int)ConveyorSlotParams.SlotId.BackStart;
                                        case ConveyorSlotParams.SlotId.LeftMid:
                                            return (int)ConveyorSlotParams.SlotId.LeftStart;
                                        case ConveyorSlotParams.SlotId.RightMid:
                                            return (int)ConveyorSlotParams.SlotId.RightStart;
                                    }

                                    // Center can be fed from any of the three mid slots. The
                                    // candidate whose segment to the center lies closest to the
                                    // view's current position wins. On a tie the earlier candidate
                                    // is kept, starting from BackMid.
                                    if (slotID == (int)ConveyorSlotParams.SlotId.Center)
                                    {
                                        Vector3 viewWorldPos = view.transform.position;
                                        int bestPullTargetID = (int)ConveyorSlotParams.SlotId.BackMid;
                                        float bestDistance = float.PositiveInfinity;
                                        Vector3 centerSlotPos = slotPositions[slotID];

                                        int[] candidates =
                                        {
                                            (int)ConveyorSlotParams.SlotId.BackMid,
                                            (int)ConveyorSlotParams.SlotId.LeftMid,
                                            (int)ConveyorSlotParams.SlotId.RightMid
                                        };

                                        foreach (int midSlotID in candidates)
                                        {
                                            Vector3 midSlotPos = slotPositions[midSlotID];
                                            float distance = DistancePointToSegment(viewWorldPos, midSlotPos, centerSlotPos);
                                            if (distance < bestDistance)
                                            {
                                                bestDistance = distance;
                                                bestPullTargetID = midSlotID;
                                            }
                                        }

                                        return bestPullTargetID;
                                    }

                                    return (int)ConveyorSlotParams.SlotId.Center;
                                }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Projects p onto segment a-b and clamps the parameter to 0..1, so a point beyond b is
        /// measured against b itself.
        /// </summary>
        private static float DistancePointToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Vector3.Dot(p - a, ab) / Vector3.Dot(ab, ab);
            t = Mathf.Clamp01(t); // 線分の中でクランプ
            Vector3 closest = a + ab * t;
            return Vector3.Distance(p, closest);
        }
    }
}
