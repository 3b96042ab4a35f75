/*
 * Works out each frame what the cursor points at on the map. UpdateHit casts a ray from the camera
 * through the mouse or gamepad pointer, records any collider on the MapObjects layer, and resolves
 * where the ray crosses the ground plane into a parent and child grid. An optional adjusted global
 * address can override that hit: every target query (occupancy, ownership, map object, neighbours)
 * reads the adjusted cell while the override is set and the raw hit otherwise. After each update
 * the hovered map object gets enter/exit callbacks, and the info panel and address viewer are
 * refreshed. CursorHitSnapshot freezes the hit state for later use.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Fams;
using GameState;
using Map.MapObjects.PureClass;
using R3;
using UnityEngine.Rendering;

namespace UI.Cursor
{
    using System;
    using Map;
    using Map.GridManagerHelpers;
    using static UnityEngine.Object;
    using CursorHitInformation;
    using Input.PlayerAction;
    using PositionTrackerUIs;
    using Scene;
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Built from a GridManager and registered with GameStateManager, so other code reaches the
    /// live instance through that singleton.
    /// </summary>
    public class CursorHitChecker
    {
        /// <summary>
        /// Taken from the GridManager in the constructor; it maps global addresses to the map
        /// object occupying them.
        /// </summary>
        private readonly MapObjectDictionary _mapObjectDictionary;
        public GridManager GridManager { get; }
        public MapObject HitMapObjectClass { get; private set; }
        public Collider HitMapObjectCollider { get; private set; }
        public GameObject HitMapObjectPivot { get; private set; }
        public ParentGrid HitParentGrid { get; private set; }
        public ChildGrid HitChildGrid { get; private set; }
        /// <summary>
        /// Sentinel for "no cell", used as the adjusted address whenever there is neither a hit
        /// child grid nor an override.
        /// </summary>
        private readonly Vector2Int _defaultAddress = new Vector2Int(int.MaxValue, int.MaxValue);
        public Vector2Int AdjustedChildGridGlobalAddress => _adjustedChildGridGlobalAddress;
        /// <summary>
        /// Written by ResetCache, so HitGroundPosition reads this sentinel whenever the ground
        /// plane was not resolved this frame.
        /// </summary>
        private readonly Vector3 _defaultPosition = new Vector3(int.MaxValue, int.MaxValue, int.MaxValue);
        private readonly LogicalGridPlaneResolver _logicalGridPlaneResolver;
        private Vector3 _hitGroundPosition;
        public Vector3 HitGroundPosition => _hitGroundPosition;

        /// <summary>
        /// Holds either a copy of the hit child grid's address or a value set from outside;
        /// _useAdjustedChildGridGlobalAddress tells which.
        /// </summary>
        private Vector2Int _adjustedChildGridGlobalAddress;
        private bool _useAdjustedChildGridGlobalAddress;
        public bool IsUseAdjustedGlobalAddress => _useAdjustedChildGridGlobalAddress;

        /// <summary>
        /// Turns on the override: until ClearAdjustedChildGridGlobalAddress is called, target
        /// queries use this address instead of the raycast hit, and per-frame updates leave it
        /// alone.
        /// </summary>
        public void SetAdjustedChildGridGlobalAddress(Vector2Int address)
        {
            _adjustedChildGridGlobalAddress = address;
            _useAdjustedChildGridGlobalAddress = true;
        }

        /// <summary>
        /// Drops the override and resyncs to the current hit straight away, so
        /// AdjustedChildGridGlobalAddress does not keep the old overridden value until the next
        /// UpdateHit.
        /// </summary>
        public void ClearAdjustedChildGridGlobalAddress()
        {
            _useAdjustedChildGridGlobalAddress = false;
            _adjustedChildGridGlobalAddress = HitChildGrid?.GlobalAddress ?? _defaultAddress;
        }

        /// <summary>
        /// Called after each hit update; while an override is active it returns without touching
        /// the stored address.
        /// </summary>
        private void UpdateAdjustedChildGridGlobalAddress()
        {
            if (_useAdjustedChildGridGlobalAddress)
            {
                return;
            }

            _adjustedChildGridGlobalAddress = HitChildGrid?.GlobalAddress ?? _defaultAddress;
        }

        /// <summary>
        /// The parent is looked up by position, so this goes through the child grid's world
        /// position; the address must resolve to a child grid because its WorldPosition is read
        /// directly.
        /// </summary>
        public ParentGrid GetParentGridByGlobalAddress(Vector2Int globalAddress)
        {
            return GridManager.GetParentGridFromWorldPosition(GetChildGridByGlobalAddress(globalAddress)
                .WorldPosition);
        }

        public ChildGrid GetChildGridByGlobalAddress(Vector2Int globalAddress)
        {
            return GridManager.GetGridFromAddress(globalAddress);
        }

        /// <summary>
        /// The one place that picks between the override and the raycast hit; it returns null when
        /// the chosen source does not resolve to a grid.
        /// </summary>
        public ChildGrid GetTargetChildGrid()
        {
            if (!IsUseAdjustedGlobalAddress)
                return HitChildGrid;

            return GetChildGridByGlobalAddress(AdjustedChildGridGlobalAddress);
        }

        public Vector2Int? GetTargetGlobalAddress()
        {
            return GetTargetChildGrid()?.GlobalAddress;
        }

        /// <summary>
        /// Null when there is no target cell; otherwise it returns whatever the dictionary holds
        /// for that address, which may be null for an empty cell.
        /// </summary>
        public MapObject GetTargetMapObject()
        {
            var address = GetTargetGlobalAddress();
            if (address == null)
            {
                return null;
            }

            return _mapObjectDictionary.GetMapObject(address.Value);
        }

        public MapObject GetAdjustedMapObject(Vector2Int globalAddress)
        {
            return _mapObjectDictionary.GetMapObject(globalAddress);
        }

        /// <summary>
        /// Uses the same override-or-hit choice as GetTargetChildGrid and reports false when that
        /// gives no cell.
        /// </summary>
        public bool IsHitGridOccupied()
        {
            var hitChildGrid = HitChildGrid;
            if (IsUseAdjustedGlobalAddress)
            {
                hitChildGrid = GridManager.GetGridFromAddress(AdjustedChildGridGlobalAddress);
            }

            if (hitChildGrid == null) return false;
            return hitChildGrid.IsOccupied;
        }

        /// <summary>
        /// Reports whether placing a fam of this type on the targeted cell would run into an
        /// occupant; a missing or empty cell never counts.
        /// </summary>
        public bool WillSummonInterrupt(EditIfFamAdd.FamType placingFamType)
        {
            var hitChildGrid = HitChildGrid;
            if (IsUseAdjustedGlobalAddress)
            {
                hitChildGrid = GridManager.GetGridFromAddress(AdjustedChildGridGlobalAddress);
            }

            if (hitChildGrid == null) return false;

            // Looked up even when the cell is empty, so the policy receives the occupant (possibly
            // null) together with the current modifier state.
            var occupantObject = _mapObjectDictionary.GetMapObject(hitChildGrid.GlobalAddress);

            // 同型コンベア重ね置きは押し流さず続行の正規ルートへ通す。他型は従来どおり侵入扱い。
            bool isSameTypeConveyorOverlap = ConveyorReplacementPolicy.CanReplaceForPlacement(
                placingFamType,
                occupantObject,
                PlacementModifierInput.IsSameTypeConveyorOverwriteAllowed());

            if (isSameTypeConveyorOverlap)
            {
                return false;
            }

            return hitChildGrid.IsOccupied;
        }

        /// <summary>
        /// Ownership flag of the targeted cell; false when there is no cell.
        /// </summary>
        public bool IsOwnHitGrid()
        {
            var hitChildGrid = HitChildGrid;
            if (IsUseAdjustedGlobalAddress)
            {
                hitChildGrid = GridManager.GetGridFromAddress(AdjustedChildGridGlobalAddress);
            }

            if (hitChildGrid == null) return false;
            return hitChildGrid.IsOwn;
        }

        public CursorHitChecker(GridManager gridManager)
        {
            GridManager = gridManager;
            _mapObjectDictionary = gridManager.GetMapObjectDictionary();
            // The resolver gets the grid manager's position-to-child-grid lookup, so ground hits
            // map through the same grid the rest of the map uses.
            _logicalGridPlaneResolver = new LogicalGridPlaneResolver(gridManager.GetChildGridFromWorldPosition);
            GameState.GameStateManager.Instance.SetCursorHitChecker(this);
        }

        /// <summary>
        /// Per-frame entry point. Order matters: grid info first, then the adjusted address mirrors
        /// the fresh hit, and only then do the hover callbacks and info views read both.
        /// </summary>
        public void UpdateHit(Camera camera)
        {
            // Without a camera the hit data is cleared and the adjusted address falls back to the
            // sentinel unless overridden; hover callbacks and info views are not updated on this
            // path.
            if (!camera)
            {
                ResetCache();
                HitMapObjectCollider = null;
                UpdateAdjustedChildGridGlobalAddress();
                return;
            }

            UpdateGridInfo(camera);
            UpdateAdjustedChildGridGlobalAddress();
            UpdateCursorHitInfo();
        }

        /// <summary>
        /// False when no map object pivot is hovered.
        /// </summary>
        public bool IsCursorOverTag(string tag)
        {
            return HitMapObjectPivot && HitMapObjectPivot.CompareTag(tag);
        }

        /// <summary>
        /// Leaves HitMapObjectCollider and HitMapObjectClass alone: callers clear the collider
        /// themselves, and HitMapObjectClass survives so UpdateCursorHitInfo can detect the change
        /// and send OnCursorExit.
        /// </summary>
        private void ResetCache()
        {
            HitMapObjectPivot = null;
            _hitGroundPosition = _defaultPosition;
            HitParentGrid = null;
            HitChildGrid = null;
        }

        private void UpdateGridInfo(Camera camera)
        {
            ResetCache();
            HitMapObjectCollider = null;
            // Until the game timer starts, the hit stays cleared, so nothing is hovered or
            // targeted.
            if (!GameStateManager.Instance.HasTimerStarted) return;

            // Uses the mouse position by default; in gamepad mode the on-screen pointer's
            // transform position serves as the screen point instead.
            var cursorPos = Mouse.current.position.ReadValue();
            if (ZalraliaSceneManager.GetNowOperateType() == ZalraliaSceneManager.OperateType.Gamepad)
                cursorPos = GameStateManager.Instance.GetCursorPointer().transform.position;

            Ray ray = camera.ScreenPointToRay(cursorPos);

            // RaycastHitマスク設定
            int layerMask = 1 << LayerMask.NameToLayer("MapObjects");

            // The collider comes from whatever object the ray strikes, while the grid below comes
            // from the ground plane, so the two can refer to different cells.
            if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, layerMask))
            {
                HitMapObjectCollider = hit.collider;
            }

            // A miss leaves the grid fields null and the ground position at the sentinel.
            if (!_logicalGridPlaneResolver.TryResolve(ray, out var hitGrid))
            {
                return;
            }

            _hitGroundPosition = hitGrid.WorldPosition;
            HitParentGrid = hitGrid.ParentGrid;
            HitChildGrid = hitGrid.ChildGrid;
        }

        private void UpdateCursorHitInfo()
        {
            if (IsHitGridOccupied())
            {
                // Reads the override address when it is set; otherwise HitChildGrid is non-null
                // here, because IsHitGridOccupied returned true.
                var mapObjectInstance = _mapObjectDictionary.GetMapObject(
                    IsUseAdjustedGlobalAddress
                        ? AdjustedChildGridGlobalAddress
                        : HitChildGrid.GlobalAddress);

                // Callbacks fire only when the object changes, with the new object's OnCursorEnter
                // before the previous one's OnCursorExit; getting the same object again fires
                // nothing.
                if (mapObjectInstance != HitMapObjectClass)
                {
                    if (mapObjectInstance is IOnCursor currentObject)
                    {
                        currentObject.OnCursorEnter();
                    }

                    if (HitMapObjectClass is IOnCursor prevObject)
                    {
                        prevObject.OnCursorExit();
                    }
                }

                HitMapObjectClass = mapObjectInstance;
                HitMapObjectPivot = HitMapObjectClass?.pivot;
            }
            else
            {
                // Moving onto an empty cell sends exit to the last hovered object once, then
                // clears it so later empty frames send nothing.
                if (HitMapObjectClass is IOnCursor prevObject)
                {
                    prevObject.OnCursorExit();
                }

                HitMapObjectClass = null;
                HitMapObjectPivot = null;
            }

            // Tag views are closed every frame before the info panel decides what to show.
            CursorHitInfoManager.Instance?.itemOwnTagViewCreator.CloseInfoViews();

            MapObject hoveredPositionTrackerObject = null;
            bool hasPositionTrackerHover = PositionTrackingUIController.Instance &&
                                           PositionTrackingUIController.Instance.TryGetHoveredMapObject(
                                               out hoveredPositionTrackerObject);

            // Info is shown when the pointer is not over UI, or when a position tracker reports a
            // hovered object, which then wins over the map hit. Example: pointer over a tracker
            // entry shows its object; pointer over other UI hides the panel.
            if (!PointerOverFinder.IsPointerOverUI || hasPositionTrackerHover)
            {
                CursorHitInfoManager.Instance?.SetInfo(
                    hasPositionTrackerHover ? hoveredPositionTrackerObject : HitMapObjectClass);
            }
            else
            {
                CursorHitInfoManager.Instance?.HideInfo();
            }

            // The viewer is fetched lazily and cached once its singleton exists.
            if (!_viewer && GridAddressInfo.Instance)
            {
                _viewer = GridAddressInfo.Instance;
            }

            _viewer?.RefreshView(this);
        }

        private GridAddressInfo _viewer;

        /// <summary>
        /// Example: target (10, 4) with offset (1, 0) checks (11, 4). Returns null when there is no
        /// target, the neighbour cell does not exist, or it is empty.
        /// </summary>
        public MapObject GetNeighbourMapObject(Vector2Int offset)
        {
            var targetChildGrid = GetTargetChildGrid();
            if (targetChildGrid == null) return null;

            var neighbourChildGridGlobalAddress = targetChildGrid.GlobalAddress + offset;
            var neighbourChildGrid = GridManager.GetGridFromAddress(neighbourChildGridGlobalAddress);
            if (neighbourChildGrid == null || !neighbourChildGrid.IsOccupied) return null;

            return _mapObjectDictionary.GetMapObject(neighbourChildGridGlobalAddress);
        }

        /// <summary>
        /// Copies the current hit values; HitGroundPosition is not part of the snapshot.
        /// </summary>
        public CursorHitSnapshot CreateSnapshot()
        {
            return new CursorHitSnapshot(
                _mapObjectDictionary,
                HitMapObjectClass,
                HitMapObjectCollider,
                HitMapObjectPivot,
                HitParentGrid,
                HitChildGrid,
                AdjustedChildGridGlobalAddress,
                IsUseAdjustedGlobalAddress);
        }
    }

    /// <summary>
    /// Read-only copy of the hit state, so later code can act on what was targeted at capture time
    /// even after UpdateHit has moved on.
    /// </summary>
    public readonly struct CursorHitSnapshot
    {
        /// <summary>
        /// A shared reference, not a copy, so GetAdjustedMapObject sees the dictionary's contents
        /// at call time.
        /// </summary>
        private readonly MapObjectDictionary _mapObjectDictionary;
        public readonly MapObject HitMapObjectClass;
        public readonly Collider HitMapObjectCollider;
        public readonly GameObject HitMapObjectPivot;
        public readonly ParentGrid HitParentGrid;
        public readonly ChildGrid HitChildGrid;
        public readonly Vector2Int AdjustedChildGridGlobalAddress;
        public readonly bool IsUseAdjustedGlobalAddress;

        public CursorHitSnapshot(
            MapObjectDictionary mapObjectDictionary,
            MapObject hitMapObjectClass,
            Collider hitMapObjectCollider,
            GameObject hitMapObjectPivot,
            ParentGrid hitParentGrid,
            ChildGrid hitChildGrid,
            Vector2Int adjustedChildGridGlobalAddress,
            bool isUseAdjustedGlobalAddress)
        {
            _mapObjectDictionary = mapObjectDictionary;
            HitMapObjectClass = hitMapObjectClass;
            HitMapObjectCollider = hitMapObjectCollider;
            HitMapObjectPivot = hitMapObjectPivot;
            HitParentGrid = hitParentGrid;
            HitChildGrid = hitChildGrid;
            AdjustedChildGridGlobalAddress = adjustedChildGridGlobalAddress;
            IsUseAdjustedGlobalAddress = isUseAdjustedGlobalAddress;
        }

        /// <summary>
        /// Null when the snapshot is default-constructed and has no dictionary. It looks up the
        /// adjusted address whether or not IsUseAdjustedGlobalAddress is set, and that address is
        /// the sentinel if nothing was hit.
        /// </summary>
        public MapObject GetAdjustedMapObject()
        {
            return _mapObjectDictionary?.GetMapObject(AdjustedChildGridGlobalAddress);
        }
    }
}
