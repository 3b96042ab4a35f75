/*
 * Shared base for equips that summon a fam from a catalyst item. It takes inventory access, the
 * summon strategy and asset addresses when constructed, and CreateAsync must finish loading the
 * prefab and preview before any summon. SetCursorState stores the cursor checker that the other
 * methods rely on and decides usability from stock and target cell. Placement gestures carry a
 * generation counter that is bumped on every begin and end, and results that come back from an
 * older gesture are ignored. While the straight-placement modifier is held, the cursor's target is
 * snapped to a row or column through a fixed anchor cell.
 */
using System;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Fams.Summon.Strategy;
using Map;
using Map.MapObjects.PureClass;
using R3;
using UI.Cursor;
using UI.SelectableWindow.Managers;
using UnityEngine;
using Input.PlayerAction;
using Items.Inventory;

namespace Items.Equip.EditIfEquipsAdd.Equips
{
    public abstract class SummonCatalystEquip : IEquip, ICreatePutPreview
    {
        private readonly InventoryWithdrawer _playerWithdrawer;
        protected readonly InventoryIndex playerIndex;
        private bool _isUsable;
        public readonly SummonStrategyDistributor summonStrategyDistributor;
        protected CursorHitChecker cursorHitChecker;
        protected GridManager gridManager;
        private readonly FamType _famType;
        private bool _isPlacementGestureActive;
        private bool _isPastePlacementGesture;
        /// <summary>
        /// The counter only increases, so a value captured during one gesture never equals the
        /// value of a later one.
        /// </summary>
        private int _placementGestureGeneration;
        private bool _wasStraightPlacementPressed;
        /// <summary>
        /// True while the modifier is held but the cursor has not yet moved far enough from the
        /// anchor to pick an axis.
        /// </summary>
        private bool _isStraightPlacementPending;
        private StraightPlacementAxis _straightPlacementAxis;
        private bool _hasLastPlacementAddress;
        private Vector2Int _lastPlacementAddress;
        private bool _hasStraightPlacementAnchor;
        private Vector2Int _straightPlacementAnchor;
        public const int DisposeCount = 1;
        private readonly string _prefabAddress;
        private readonly string _previewAddress;
        public abstract UniTask<MapObject> PerformAction();
        public abstract UniTask<MapObject> PerformHoldAction(float holdCounter);
        public abstract void PerformHoldEndAction();
        /// <summary>
        /// When true, SetCursorState reports the equip as unusable while the selected slot's count
        /// is zero or less.
        /// </summary>
        protected virtual bool RequiresSelectedItemStock => true;
        public FamType GetFamType() => _famType;
        public bool IsPastePlacementGestureActive => _isPlacementGestureActive && _isPastePlacementGesture;
        /// <summary>
        /// When true, UpdatePlacementModifiers leaves the adjusted cursor address untouched, except
        /// during paste gestures.
        /// </summary>
        protected virtual bool UsesCustomAdjustedPlacementAddress => false;

        /// <summary>
        /// Returns this, so the initializer can await many CreateAsync calls together.
        /// </summary>
        public async UniTask<SummonCatalystEquip> CreateAsync()
        {
            await UniTask.WhenAll(
                summonStrategyDistributor.SummonStrategy.LoadFam(_prefabAddress),
                summonStrategyDistributor.SummonStrategy.LoadPreview(_previewAddress));

            return this;
        }

        protected SummonCatalystEquip(InventoryManager playerInventory, FamType famType, GridManager gridManager, InventoryUIManager uiManager)
        {
            _famType = famType;
            this.gridManager = gridManager;

            playerIndex = playerInventory.GetIndex();
            _playerWithdrawer = playerInventory.GetWithdrawer();

            summonStrategyDistributor = new SummonStrategyDistributor(famType, gridManager, uiManager);

            //アドレスは生成時点で確保しておく
            var data = FamMaster.Instance.ParamsOnBoot[famType];
            _prefabAddress = data.PrefabAddress;
            _previewAddress = data.PreviewAddress;
        }

        public void PerformHoldCancelAction()
        {
            PerformHoldEndAction();
        }

        /// <summary>
        /// UpdatePlacementModifiers reads the modifier at once, so if it is already held, a
        /// straight-line selection starts with the cursor cell as anchor, because the last
        /// placement was just cleared.
        /// </summary>
        public void BeginPlacementGesture()
        {
            _isPastePlacementGesture = false;
            _placementGestureGeneration++;
            _isPlacementGestureActive = true;
            _hasLastPlacementAddress = false;
            _wasStraightPlacementPressed = false;
            ResetStraightPlacementState();
            cursorHitChecker?.ClearAdjustedChildGridGlobalAddress();
            UpdatePlacementModifiers();
        }

        /// <summary>
        /// Bumping the generation here makes summons that finish after the gesture ends skip their
        /// recording.
        /// </summary>
        public void EndPlacementGesture()
        {
            _isPastePlacementGesture = false;
            _placementGestureGeneration++;
            _isPlacementGestureActive = false;
            _hasLastPlacementAddress = false;
            _wasStraightPlacementPressed = false;
            ResetStraightPlacementState();
            cursorHitChecker?.ClearAdjustedChildGridGlobalAddress();
        }

        /// <summary>
        /// UpdatePlacementModifiers runs again after the paste flag is set, because the
        /// custom-address check depends on that flag. The returned disposable ends the gesture only
        /// while its captured generation is still current, so disposing it after another gesture
        /// has started does nothing.
        /// </summary>
        public IDisposable BeginPastePlacementGesture()
        {
            PerformHoldEndAction();
            BeginPlacementGesture();
            _isPastePlacementGesture = true;
            UpdatePlacementModifiers();
            var generation = _placementGestureGeneration;

            return Disposable.Create(() =>
            {
                if (!IsCurrentPlacementGestureGeneration(generation))
                {
                    return;
                }

                PerformHoldEndAction();
                EndPlacementGesture();
            });
        }

        public void UpdatePlacementModifiers()
        {
            SynchronizeStraightPlacementInput();

            if (!_isPlacementGestureActive || cursorHitChecker == null)
            {
                return;
            }

            if (UsesCustomAdjustedPlacementAddress && !_isPastePlacementGesture)
            {
                return;
            }

            var rawChildGrid = cursorHitChecker.HitChildGrid;
            if (_straightPlacementAxis == StraightPlacementAxis.None || rawChildGrid == null)
            {
                cursorHitChecker.ClearAdjustedChildGridGlobalAddress();
                return;
            }

            // Example: with the anchor at (3,5) and the axis horizontal, a cursor at (7,9) is
            // adjusted to (7,5).
            cursorHitChecker.SetAdjustedChildGridGlobalAddress(
                GetStraightPlacementTargetAddress(rawChildGrid.GlobalAddress));
        }

        protected int CapturePlacementGestureGeneration()
        {
            return _placementGestureGeneration;
        }

        protected bool IsCurrentPlacementGestureGeneration(int placementGestureGeneration)
        {
            return _isPlacementGestureActive && placementGestureGeneration == _placementGestureGeneration;
        }

        /// <summary>
        /// This reads the modifier first, so the axis used is the one current at this call.
        /// </summary>
        protected Vector2Int GetStraightPlacementTargetAddress(Vector2Int rawAddress)
        {
            SynchronizeStraightPlacementInput();

            return _straightPlacementAxis switch
            {
                StraightPlacementAxis.Horizontal => new Vector2Int(rawAddress.x, _straightPlacementAnchor.y),
                StraightPlacementAxis.Vertical => new Vector2Int(_straightPlacementAnchor.x, rawAddress.y),
                _ => rawAddress
            };
        }

        protected void RecordPlacementForModifiers(MapObject placedMapObject, int placementGestureGeneration)
        {
            if (!IsCurrentPlacementGestureGeneration(placementGestureGeneration))
            {
                return;
            }

            var placedChildGrid = placedMapObject?.GetAddressGrid();
            if (placedChildGrid == null)
            {
                return;
            }

            _hasLastPlacementAddress = true;
            _lastPlacementAddress = placedChildGrid.GlobalAddress;

            // The first placement becomes the anchor only when the modifier is held, the axis is
            // still undecided and no anchor was set at press time.
            if (!_wasStraightPlacementPressed || !_isStraightPlacementPending || _hasStraightPlacementAnchor)
            {
                return;
            }

            _hasStraightPlacementAnchor = true;
            _straightPlacementAnchor = _lastPlacementAddress;
        }

        /// <summary>
        /// On release, the axis and anchor are cleared. On a fresh press, a new selection starts.
        /// While held, it tries to lock an axis. Outside a gesture, the input is ignored entirely.
        /// </summary>
        private void SynchronizeStraightPlacementInput()
        {
            if (!_isPlacementGestureActive)
            {
                return;
            }

            if (!PlacementModifierInput.IsStraightPlacementPressed())
            {
                if (_wasStraightPlacementPressed)
                {
                    ResetStraightPlacementState();
                }

                _wasStraightPlacementPressed = false;
                return;
            }

            if (!_wasStraightPlacementPressed)
            {
                BeginStraightPlacementSelection();
            }

            _wasStraightPlacementPressed = true;
            TryLockStraightPlacementAxis();
        }

        /// <summary>
        /// The anchor is the last placed cell if there is one, else the cell under the cursor. If
        /// neither exists, there is no anchor until RecordPlacementForModifiers sets one.
        /// </summary>
        private void BeginStraightPlacementSelection()
        {
            _isStraightPlacementPending = true;
            _straightPlacementAxis = StraightPlacementAxis.None;

            if (_hasLastPlacementAddress)
            {
                _hasStraightPlacementAnchor = true;
                _straightPlacementAnchor = _lastPlacementAddress;
                return;
            }

            var rawChildGrid = cursorHitChecker?.HitChildGrid;
            _hasStraightPlacementAnchor = rawChildGrid != null;
            if (_hasStraightPlacementAnchor)
            {
                _straightPlacementAnchor = rawChildGrid.GlobalAddress;
            }
        }

        /// <summary>
        /// The axis locks once the cursor leaves the anchor cell and then stays fixed until the
        /// modifier is released. Ties go horizontal: a delta of (2,-2) gives Horizontal and (1,-3)
        /// gives Vertical.
        /// </summary>
        private void TryLockStraightPlacementAxis()
        {
            if (!_isStraightPlacementPending || !_hasStraightPlacementAnchor)
            {
                return;
            }

            var rawChildGrid = cursorHitChecker?.HitChildGrid;
            if (rawChildGrid == null)
            {
                return;
            }

            var delta = rawChildGrid.GlobalAddress - _straightPlacementAnchor;
            if (delta.x == 0 && delta.y == 0)
            {
                return;
            }

            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y))
            {
                _straightPlacementAxis = StraightPlacementAxis.Horizontal;
                _isStraightPlacementPending = false;
                return;
            }

            _straightPlacementAxis = StraightPlacementAxis.Vertical;
            _isStraightPlacementPending = false;
        }

        private void ResetStraightPlacementState()
        {
            _isStraightPlacementPending = false;
            _straightPlacementAxis = StraightPlacementAxis.None;
            _hasStraightPlacementAnchor = false;
        }

        /// <summary>
        /// The stored checker is what PerformAction and UpdatePlacementModifiers use, so this must
        /// run before them. Subclasses that summon throw if it is still null.
        /// </summary>
        public CursorState SetCursorState(string itemID, CursorHitChecker hitChecker)
        {
            cursorHitChecker = hitChecker;

            var count = playerIndex.GetCurrentItemCount();
            if (RequiresSelectedItemStock && count <= 0)
            {
                _isUsable = false;
                return CursorState.Default;
            }

            var cursorState = CursorState.Default;

            _isUsable = CheckIsUsable(hitChecker);
            cursorState.showPreview = _isUsable;
            cursorState.showSprite = false;
            cursorState.previewPrefab = GetPreviewPrefab();

            return cursorState;
        }

        protected void UseItem()
        {
            // Exactly one unit is withdrawn from the selected slot, and a failed withdrawal is
            // only logged.
            if (!_playerWithdrawer.WithdrawSingleBox(1, playerIndex.GetCurrentSelectedID()))
            {
                Debug.LogWarning("Trying to use an item but it doesn't exist");
            }
        }

        /// <summary>
        /// Usable only when a target child cell exists and the checker says this fam type would not
        /// interrupt there.
        /// </summary>
        protected virtual bool CheckIsUsable(CursorHitChecker hitChecker)
        {
            return hitChecker.GetTargetChildGrid() != null && !hitChecker.WillSummonInterrupt(_famType);
        }

        public GameObject GetPreviewPrefab()
        {
            return summonStrategyDistributor.SummonStrategy.GetPreviewPrefab();
        }

        public bool IsUsable()
        {
            return _isUsable;
        }

        private enum StraightPlacementAxis
        {
            None,
            Horizontal,
            Vertical
        }
    }
}
