/*
 * Places conveyor-type fams by a press, a paste or a hold-drag, where the drag grows a line one
 * grid cell at a time toward the cursor. A press or paste summons once; a hold summons at the
 * cursor first, and each later hold call steps one cell from the last placed conveyor toward the
 * cursor, overrides the put direction with the opposite of the drag direction, and turns the
 * previous piece at corners. The drag fields and route list are shared by these paths and wiped by
 * ResetConveyorDragState, which also bumps a generation counter. Async summons compare the
 * generation they captured so a summon finishing after a reset records nothing. Route addresses
 * are shown as a temporary flow hint through the grid's ConveyorTransportManager.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Input.PlayerAction;
using Items.Inventory;
using Map;
using Map.Directions;
using Map.MapObjects.PureClass;
using UI.Cursor;
using UI.SelectableWindow.Managers;
using UnityEngine;
namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public abstract class ConveyorRootCatalystEquip : SummonCatalystEquip
    {
        /// <summary>
        /// Set when a conveyor is recorded. While true, CheckIsUsable passes and hold calls extend
        /// the drag instead of starting a new placement.
        /// </summary>
        private bool _isConveyorDragActive;
        /// <summary>
        /// Drag direction that led to the last placed piece, or Invalid before any piece is
        /// recorded. A different next direction marks a corner.
        /// </summary>
        private Direction4 _lastDragDirection = Direction4.Invalid;
        /// <summary>
        /// Global address of the last recorded conveyor, where each drag step starts. Reset leaves
        /// it as is, but it is only read while a drag is active.
        /// </summary>
        private Vector2Int _lastPlacedAddress;
        private FamObject _lastPlacedFamObject;
        /// <summary>
        /// Route cells in placement order. A repeat of the last cell replaces that point, while a
        /// cell revisited later is appended again.
        /// </summary>
        private readonly List<ConveyorPlacementRoutePoint> _placementRoutePoints = new();
        /// <summary>
        /// Reused buffer that collects the distinct route addresses for the flow hint.
        /// </summary>
        private readonly List<Vector2Int> _placementRouteAddressBuffer = new();
        /// <summary>
        /// Incremented on every reset. Async summons capture it and skip recording if it has
        /// changed by the time they finish.
        /// </summary>
        private int _conveyorDragStateGeneration;

        public ConveyorRootCatalystEquip(InventoryManager playerInventory, FamType famType,
            GridManager gridManager, InventoryUIManager uiManager)
            : base(playerInventory, famType, gridManager, uiManager)
        {
        }

        protected override bool UsesCustomAdjustedPlacementAddress => true;

        /// <summary>
        /// Once a drag is under way, the base check is bypassed so the hold can keep extending the
        /// line.
        /// </summary>
        protected override bool CheckIsUsable(CursorHitChecker hitChecker)
        {
            return _isConveyorDragActive || base.CheckIsUsable(hitChecker);
        }

        /// <summary>
        /// A press always starts fresh: it takes a new generation, clears the route, lets the
        /// distributor replace a conveyor-like object under the cursor, then summons with a failure
        /// message shown.
        /// </summary>
        public override async UniTask<MapObject> PerformAction()
        {
            int placementGestureGeneration = CapturePlacementGestureGeneration();
            int dragStateGeneration = ResetConveyorDragState();
            BeginPlacementRoute();
            summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
            return await SummonItem(true, Direction4.Invalid, dragStateGeneration, placementGestureGeneration);
        }

        /// <summary>
        /// A paste summons once without drag bookkeeping, records the conveyor (which refreshes the
        /// flow hint), then resets, so a paste never leaves a drag active.
        /// </summary>
        public async UniTask<MapObject> PerformPasteAction()
        {
            int placementGestureGeneration = CapturePlacementGestureGeneration();
            int dragStateGeneration = ResetConveyorDragState();
            UpdatePlacementModifiers();
            BeginPlacementRoute();
            summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
            MapObject summonedMapObject = await SummonItemWithoutDragState(true);
            RecordPlacementForModifiers(summonedMapObject, placementGestureGeneration);
            // If something reset the drag state during the await, the newer state is left alone.
            if (!IsCurrentConveyorDragStateGeneration(dragStateGeneration)) return summonedMapObject;

            if (summonedMapObject is FamObject summonedFamObject)
            {
                RecordPlacedConveyor(summonedFamObject, Direction4.Invalid);
            }
            ResetConveyorDragState();
            UpdatePlacementModifiers();

            return summonedMapObject;
        }

        /// <summary>
        /// The current generation is read without a reset, so drag state from earlier hold calls in
        /// this hold persists.
        /// </summary>
        public override async UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            int dragStateGeneration = _conveyorDragStateGeneration;
            int placementGestureGeneration = CapturePlacementGestureGeneration();
            // With no drag yet, the hold places at the cursor. No failure message is shown because
            // this path runs repeatedly.
            if (!_isConveyorDragActive)
            {
                BeginPlacementRoute();
                summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
                return await SummonItem(false, Direction4.Invalid, dragStateGeneration,
                    placementGestureGeneration);
            }

            return await SummonNextConveyorOnDrag(dragStateGeneration, placementGestureGeneration);
        }

        /// <summary>
        /// Releasing the hold ends the drag, so the next press starts a new line.
        /// </summary>
        public override void PerformHoldEndAction()
        {
            ResetConveyorDragState();
        }

        /// <summary>
        /// Example: last placed (2,5), target (4,7). The x axis is closed first, giving next (3,5),
        /// drag East and placement West. Later calls give (4,5), then (4,6) heading North, where
        /// the piece at (4,5) is turned to South, then (4,7). Each call places at most one cell and
        /// returns null when there is nothing to do.
        /// </summary>
        private async UniTask<MapObject> SummonNextConveyorOnDrag(int dragStateGeneration, int placementGestureGeneration)
        {
            if (cursorHitChecker == null)
                throw new NullReferenceException("cursorHitChecker is null");
            if (cursorHitChecker.HitChildGrid == null)
                return null;
            // Running out of items ends the drag here, not only after a summon.
            if (playerIndex.GetCurrentItemCount() <= 0)
            {
                ResetConveyorDragState();
                return null;
            }

            Vector2Int targetAddress = GetStraightPlacementTargetAddress(cursorHitChecker.HitChildGrid.GlobalAddress);
            // The cursor is still on the last placed cell, so there is no step to take.
            if (targetAddress == _lastPlacedAddress)
                return null;

            Vector2Int nextAddress = GetNextAddressTowardCursor(_lastPlacedAddress, targetAddress);
            Direction4 dragDirection = GetDragDirectionFromDelta(nextAddress - _lastPlacedAddress);
            if (dragDirection == Direction4.Invalid)
                return null;

            Direction4 placementDirection = DirectionCalc.GetOpposite(dragDirection);
            if (placementDirection == Direction4.Invalid)
                return null;

            // While the suppress modifier is held, the put direction is not overridden and the
            // previous piece is not turned.
            bool isSuppressAutoDirection = IsSuppressConveyorDragPressed();
            // Points the hit checker's adjusted address at the next cell before the object lookup,
            // replacement, enable check and summon that take the hit checker.
            cursorHitChecker.SetAdjustedChildGridGlobalAddress(nextAddress);
            if (!isSuppressAutoDirection)
            {
                gridManager.MapObjectPlacer.PutDirection.Override(placementDirection);
            }
            MapObject targetMapObject = cursorHitChecker.GetAdjustedMapObject(nextAddress);
            // An object that cannot be replaced ends the drag at this cell. The last placed
            // conveyor is returned instead of null.
            if (TryFinishAtNonReplaceableObject(targetMapObject, dragDirection, placementDirection,
                    isSuppressAutoDirection))
            {
                return _lastPlacedFamObject;
            }

            summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
            // A failed check returns null but keeps the drag active, so the next hold call
            // retries.
            if (!summonStrategyDistributor.CheckEnable(cursorHitChecker, 1, false))
                return null;

            // The previous piece is turned only after the step has passed the enable check, so a
            // blocked cell leaves it unchanged.
            if (!isSuppressAutoDirection)
            {
                RotateLastPlacedConveyorIfTurned(dragDirection, placementDirection);
            }
            return await SummonItem(false, dragDirection, dragStateGeneration, placementGestureGeneration);
        }

        /// <summary>
        /// The item is consumed only after the strategy returns a summoned object. A stale
        /// generation returns the object without recording it, and an empty stack ends the drag
        /// after recording.
        /// </summary>
        private async UniTask<MapObject> SummonItem(bool isSpawnFailedMessage, Direction4 dragDirection,
            int dragStateGeneration, int placementGestureGeneration)
        {
            if (cursorHitChecker == null)
                throw new NullReferenceException("cursorHitChecker is null");

            FamObject summonedFamObject = await summonStrategyDistributor.CallStrategyWithCheckAsync(
                cursorHitChecker, 1, isSpawnFailedMessage);
            if (summonedFamObject == null)
                return null;

            UseItem();
            if (!IsCurrentConveyorDragStateGeneration(dragStateGeneration)) return summonedFamObject;

            RecordPlacedConveyor(summonedFamObject, dragDirection);
            RecordPlacementForModifiers(summonedFamObject, placementGestureGeneration);
            if (playerIndex.GetCurrentItemCount() <= 0)
            {
                ResetConveyorDragState();
            }
            return summonedFamObject;
        }

        /// <summary>
        /// Summons and consumes one item without touching any drag or route state. The paste path
        /// uses it.
        /// </summary>
        private async UniTask<MapObject> SummonItemWithoutDragState(bool isSpawnFailedMessage)
        {
            if (cursorHitChecker == null)
                throw new NullReferenceException("cursorHitChecker is null");

            FamObject summonedFamObject = await summonStrategyDistributor.CallStrategyWithCheckAsync(
                cursorHitChecker, 1, isSpawnFailedMessage);
            if (summonedFamObject == null) return null;

            UseItem();
            return summonedFamObject;
        }

        /// <summary>
        /// Returns true only when the cell holds an object that ConveyorReplacementPolicy will not
        /// replace for this fam type. Before resetting, it turns the previous piece toward that
        /// cell. An empty or replaceable cell returns false.
        /// </summary>
        private bool TryFinishAtNonReplaceableObject(MapObject targetMapObject, Direction4 nextDragDirection,
            Direction4 nextPlacementDirection, bool isSuppressAutoDirection)
        {
            if (targetMapObject == null)
                return false;
            if (ConveyorReplacementPolicy.CanReplace(GetFamType(), targetMapObject))
                return false;

            if (!isSuppressAutoDirection)
            {
                RotateLastPlacedConveyorIfTurned(nextDragDirection, nextPlacementDirection);
            }
            ResetConveyorDragState();
            return true;
        }

        private bool IsConveyorFamType(FamType targetFamType)
        {
            return FamTypes.CONVEYOR_FAM_TYPES.Contains(targetFamType);
        }

        /// <summary>
        /// Only conveyor fam types start or continue a drag. For the first piece (Invalid drag
        /// direction), the last drag direction is taken as the opposite of the piece's facing, so
        /// that facing decides whether the next step is a corner.
        /// </summary>
        private void RecordPlacedConveyor(FamObject summonedFamObject, Direction4 dragDirection)
        {
            if (!IsConveyorFamType(summonedFamObject.GetFamType()))
                return;

            _isConveyorDragActive = true;
            _lastPlacedAddress = summonedFamObject.GetAddressGrid().GlobalAddress;
            _lastPlacedFamObject = summonedFamObject;
            _lastDragDirection = dragDirection != Direction4.Invalid
                ? dragDirection
                : DirectionCalc.GetOpposite(summonedFamObject.GetCurrentDirection());
            // Keeps the adjusted cursor address on the piece just placed, which is where the next
            // step starts.
            cursorHitChecker.SetAdjustedChildGridGlobalAddress(_lastPlacedAddress);
            AppendOrUpdatePlacementRoute(_lastPlacedAddress, GetConveyorGoingDirection(summonedFamObject));
            RefreshPlacementLine();
        }

        /// <summary>
        /// Turns the previous piece only when its drag direction is known and differs from the next
        /// one. For example, last East and next North rotates it to South. The route point is then
        /// rewritten with the new going direction.
        /// </summary>
        private bool RotateLastPlacedConveyorIfTurned(Direction4 nextDragDirection, Direction4 nextPlacementDirection)
        {
            if (_lastDragDirection == Direction4.Invalid)
                return false;
            if (_lastDragDirection == nextDragDirection)
                return false;
            if (!RotateLastPlacedConveyorToPlacementDirection(nextPlacementDirection))
                return false;

            _lastDragDirection = nextDragDirection;
            UpdateLastRoutePointFromPlacedConveyor();
            RefreshPlacementLine();
            return true;
        }

        /// <summary>
        /// Rotates by the clockwise step count from the current facing to the target. It returns
        /// false when there is nothing to rotate, the object is not a conveyor, or the target is
        /// Invalid.
        /// </summary>
        private bool RotateLastPlacedConveyorToPlacementDirection(Direction4 targetPlacementDirection)
        {
            if (_lastPlacedFamObject == null)
                return false;
            if (!IsConveyorFamType(_lastPlacedFamObject.GetFamType()))
                return false;
            if (targetPlacementDirection == Direction4.Invalid)
                return false;

            Direction4 currentDirection = _lastPlacedFamObject.GetCurrentDirection();
            if (currentDirection == targetPlacementDirection)
                return false;

            int steps = DirectionCalc.GetClockwiseSteps(currentDirection, targetPlacementDirection);
            if (steps == 0)
                return false;

            _lastPlacedFamObject.RotateDirection(steps);
            return true;
        }

        /// <summary>
        /// Moves exactly one cell, along x until the columns match and then along y. Equal
        /// addresses return the start unchanged.
        /// </summary>
        private Vector2Int GetNextAddressTowardCursor(Vector2Int from, Vector2Int to)
        {
            Vector2Int delta = to - from;
            if (delta.x != 0)
                return from + new Vector2Int(Math.Sign(delta.x), 0);
            if (delta.y != 0)
                return from + new Vector2Int(0, Math.Sign(delta.y));
            return from;
        }

        /// <summary>
        /// +x maps to East and +y to North. A zero delta yields Invalid, which makes the drag step
        /// return null.
        /// </summary>
        private Direction4 GetDragDirectionFromDelta(Vector2Int delta)
        {
            if (delta.x > 0) return Direction4.East;
            if (delta.x < 0) return Direction4.West;
            if (delta.y > 0) return Direction4.North;
            if (delta.y < 0) return Direction4.South;
            return Direction4.Invalid;
        }

        private static bool IsSuppressConveyorDragPressed()
        {
            return PlacementModifierInput.IsConveyorDragSuppressed();
        }

        private void BeginPlacementRoute()
        {
            _placementRoutePoints.Clear();
            _placementRouteAddressBuffer.Clear();
        }

        /// <summary>
        /// Invalid and Num are not real going directions and are ignored. A point at the same
        /// address as the last one is replaced, which is how a rotation updates its cell.
        /// </summary>
        private void AppendOrUpdatePlacementRoute(Vector2Int address, Direction4 goingDirection)
        {
            if (goingDirection == Direction4.Invalid || goingDirection == Direction4.Num)
                return;

            if (_placementRoutePoints.Count > 0)
            {
                int lastIndex = _placementRoutePoints.Count - 1;
                if (_placementRoutePoints[lastIndex].Address == address)
                {
                    _placementRoutePoints[lastIndex] = new ConveyorPlacementRoutePoint(address, goingDirection);
                    return;
                }
            }
            _placementRoutePoints.Add(new ConveyorPlacementRoutePoint(address, goingDirection));
        }

        private void UpdateLastRoutePointFromPlacedConveyor()
        {
            if (_lastPlacedFamObject == null) return;
            ChildGrid addressGrid = _lastPlacedFamObject.GetAddressGrid();
            if (addressGrid == null) return;

            AppendOrUpdatePlacementRoute(addressGrid.GlobalAddress, GetConveyorGoingDirection(_lastPlacedFamObject));
        }

        /// <summary>
        /// A conveyor's going direction is the opposite of its current facing. A null conveyor
        /// yields Invalid, which AppendOrUpdatePlacementRoute ignores.
        /// </summary>
        private static Direction4 GetConveyorGoingDirection(FamObject conveyor)
        {
            if (conveyor == null) return Direction4.Invalid;
            return DirectionCalc.GetOpposite(conveyor.GetCurrentDirection());
        }

        /// <summary>
        /// Removes duplicate addresses while keeping first-visit order. An empty route stops the
        /// flow hint instead of showing an empty one.
        /// </summary>
        private void RefreshPlacementLine()
        {
            _placementRouteAddressBuffer.Clear();
            if (_placementRoutePoints.Count <= 0)
            {
                gridManager.ConveyorTransportManager.StopTemporaryFlowHint();
                return;
            }

            foreach (ConveyorPlacementRoutePoint routePoint in _placementRoutePoints)
            {
                if (!_placementRouteAddressBuffer.Contains(routePoint.Address))
                {
                    _placementRouteAddressBuffer.Add(routePoint.Address);
                }
            }

            if (_placementRouteAddressBuffer.Count <= 0)
            {
                gridManager.ConveyorTransportManager.StopTemporaryFlowHint();
                return;
            }

            gridManager.ConveyorTransportManager
                .ShowTemporaryFlowHintForAddresses(_placementRouteAddressBuffer);
        }

        /// <summary>
        /// Returns the new generation so callers can start an action with it. Anything that
        /// captured an older value will then skip its recording.
        /// </summary>
        private int ResetConveyorDragState()
        {
            _conveyorDragStateGeneration++;
            _isConveyorDragActive = false;
            _lastDragDirection = Direction4.Invalid;
            _lastPlacedFamObject = null;
            _placementRoutePoints.Clear();
            _placementRouteAddressBuffer.Clear();
            cursorHitChecker?.ClearAdjustedChildGridGlobalAddress();
            return _conveyorDragStateGeneration;
        }

        private bool IsCurrentConveyorDragStateGeneration(int dragStateGeneration)
        {
            return dragStateGeneration == _conveyorDragStateGeneration;
        }

        /// <summary>
        /// One placed route cell with the direction its conveyor carries items.
        /// </summary>
        private struct ConveyorPlacementRoutePoint
        {
            public Vector2Int Address;
            public Direction4 GoingDirection;

            public ConveyorPlacementRoutePoint(Vector2Int address, Direction4 goingDirection)
            {
                Address = address;
                GoingDirection = goingDirection;
            }
        }
    }
}
