/*
 * Drag-box pickup of map objects. A press records the ground start point and opens an empty
 * selection. Each hold tick stretches a rectangle effect between that point and the cursor. On
 * release, physics colliders inside the padded box are collected, and each pickup target is
 * returned to the player inventory. It then plays one collect sound, emits a pickup type and
 * destroys the rectangle. InitializeAsync must finish before a hold, because the rectangle is
 * created from the prefab it loads.
 */
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.Summon.UnSummon;
using Map;
using Map.FieldItem;
using Map.MapObjects;
using R3;
using UI.Cursor;
using UI.Interaction;
using UnityEngine;

namespace Items.Equip
{
    /// <summary>
    /// インベントリで表し切れない空間に存在するオブジェクトの吸い込み
    /// </summary>
    public class MapObjectVacuumer
    {
        private GameObject _gridTargetPrefab;
        private Vector3 _startPosition;
        private readonly CursorHitChecker _cursorHitChecker;
        private Vector3 _cursorPosition;
        private List<IPickUpAble> _selectedPickUpAbleList;
        private GameObject _selectionRect;
        /// <summary>
        /// Emits once per completed release, with None if nothing was classified.
        /// </summary>
        private readonly Subject<PickupType> _onVacuum = new();
        /// <summary>
        /// Fixed height of the selection box, so it has thickness even on flat ground.
        /// </summary>
        private const float YOffset = 0.05f;
        private readonly ConveyorTransportManager _conveyorTransportManager;
        /// <summary>
        /// Flipped on every JudgePickupType call, alternating which category is tested first.
        /// </summary>
        private bool _judgeFromConveyor;

        public Observable<PickupType> OnVacuum => _onVacuum;

        public MapObjectVacuumer(ConveyorTransportManager conveyorTransportManager, CursorHitChecker inCursorHitChecker)
        {
            _conveyorTransportManager = conveyorTransportManager;
            _cursorHitChecker = inCursorHitChecker;
        }

        public async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var op = await AddressablesLoader.LoadAssetAsync<GameObject>("Assets/Prefab/Effect/GridVacuum.prefab");
            _gridTargetPrefab = op;
        }


        /// <summary>
        /// Both phases are checked separately, so a request carries at most one of these actions.
        /// </summary>
        public void OnSubAction(UIOperationRequest context)
        {
            if (context.Phase == UIOperationPhase.Performed)
            {
                PerformAction();
            }

            if (context.Phase == UIOperationPhase.Released)
            {
                OnHoldRelease();
            }
        }

        public void OnHoldAction(float holdCounter)
        {
            PerformHoldAction(holdCounter);
        }

        public void CancelHoldAction()
        {
            PerformHoldCancelAction();
        }

        private void OnHoldRelease()
        {
            PerformHoldEndAction();
        }

        public UniTask PerformAction()
        {
            if (_cursorHitChecker == null)
            {
                return UniTask.CompletedTask;
            }

            _startPosition = _cursorHitChecker.HitGroundPosition;

            // A fresh list marks a selection as started, and PerformHoldEndAction does nothing
            // while it is null.
            _selectedPickUpAbleList = new List<IPickUpAble>();

            return UniTask.CompletedTask;
        }

        public void PerformHoldAction(float holdCounter)
        {
            if (_cursorHitChecker == null)
            {
                return;
            }

            _cursorPosition = _cursorHitChecker.HitGroundPosition;

            // Example: a start at (0,0,0) and a cursor at (4,0,2) give center (2,0,1) and size
            // (4,0.05,2).
            var center = (_startPosition + _cursorPosition) / 2;
            var size = new Vector3
            (
                Mathf.Abs(_cursorPosition.x - _startPosition.x),
                YOffset,
                Mathf.Abs(_cursorPosition.z - _startPosition.z)
            );

            // Unity's object check is false after Destroy, so a new rectangle is created after a
            // previous release cleared it.
            if (!_selectionRect)
            {
                _selectionRect = Object.Instantiate(_gridTargetPrefab, center, Quaternion.identity);
            }
            else
            {
                _selectionRect.transform.position = center;
            }

            _selectionRect.transform.localScale = size;
        }

        public void PerformHoldEndAction()
        {
            if (_cursorHitChecker == null)
            {
                return;
            }

            if (_selectedPickUpAbleList == null)
            {
                return;
            }

            _cursorPosition = _cursorHitChecker.HitGroundPosition;
            var center = (_startPosition + _cursorPosition) / 2;
            var gridSize = GridSizeMeasure.CHILD_SIZE * 0.93f;
            var size = new Vector3
            (
                Mathf.Abs(_cursorPosition.x - _startPosition.x),
                YOffset,
                Mathf.Abs(_cursorPosition.z - _startPosition.z)
            );
            // The padding of 0.93 child cells in x and z means a click without a drag still tests
            // about one cell around the start point.
            size += new Vector3(gridSize, 0, gridSize);

            // OverlapBox takes half extents, hence size / 2.
            var centerCollider = Physics.OverlapBox(center, size / 2);
            foreach (var col in centerCollider)
            {
                col.TryGetComponent(out IPickUpAble pickUpAble);
                // Several colliders on one object resolve to one entry, so each object is picked
                // up once.
                if (pickUpAble != null && !_selectedPickUpAbleList.Contains(pickUpAble))
                {
                    _selectedPickUpAbleList.Add(pickUpAble);
                }
            }

            var pickUpType = PickupType.None;
            var playSoundID = "None";
            foreach (var pressUpAble in _selectedPickUpAbleList)
            {
                StopConveyorPlacementLineIfPickedRouteConveyor(pressUpAble);

                //アイテムをインベントリに戻す処理
                var itemID = pressUpAble.PickUpAndGetItemID(Items.Inventory.InventoryManager
                        .playerInventory.GetDepositor(),
                    _conveyorTransportManager, false);
                // The first item ID that is not "None" picks the sound, and later items don't
                // change it.
                if (playSoundID == "None" && itemID != "None")
                {
                    playSoundID = itemID;
                }

                // The type comes from the first item that classifies as something other than None.
                // Each JudgePickupType call along the way flips the priority flag.
                if (pickUpType == PickupType.None)
                {
                    pickUpType = JudgePickupType(itemID);
                }
            }
            if (playSoundID != "None")
            {
                Sounds.FamObjectVoicePlayer.PlayCollect(playSoundID);
            }

            _onVacuum.OnNext(pickUpType);

            PerformHoldCancelAction();
        }

        private void StopConveyorPlacementLineIfPickedRouteConveyor(IPickUpAble pickUpAble)
        {
            // Only FamDestroyer targets whose paid item is a conveyor catalyst clear the flow hint
            // at their address.
            if (pickUpAble is not FamDestroyer famObject)
            {
                return;
            }

            var famSummonPropertyKeeper = famObject.famSummonPropertyKeeper;
            if (famSummonPropertyKeeper == null)
            {
                return;
            }

            //使用済みの経路コンベア設置アイテムを回収する時だけ、既設コンベアから始まる未使用経路の仮想線を消す
            if (!FamTypes.CONVEYOR_CATALYSTS.Contains(famSummonPropertyKeeper.paidItemCount.ItemID))
            {
                return;
            }

            _conveyorTransportManager.StopTemporaryFlowHintIfContains(famSummonPropertyKeeper.globalAddress);
        }


        /// <summary>
        /// Clearing the list means a later release without a new press is ignored.
        /// </summary>
        private void PerformHoldCancelAction()
        {
            Object.Destroy(_selectionRect);
            _selectedPickUpAbleList = null;
        }

        /// <summary>
        /// The flag matters only for an ID found in both catalyst sets. Such an ID classifies as
        /// Conveyor on one call and as Fam on the next.
        /// </summary>
        private PickupType JudgePickupType(string itemID)
        {
            bool IsConveyor()
            {
                return FamTypes.CONVEYOR_CATALYSTS.Contains(itemID);
            }

            bool IsCharacterFam()
            {
                return FamTypes.CHARACTER_FAM_CATALYSTS.Contains(itemID);
            }

            var pickUpType = PickupType.None;
            if (_judgeFromConveyor)
            {
                if (IsConveyor())
                {
                    pickUpType = PickupType.Conveyor;
                }
                else if (IsCharacterFam())
                {
                    pickUpType = PickupType.Fam;
                }
            }
            else
            {
                if (IsCharacterFam())
                {
                    pickUpType = PickupType.Fam;
                }
                else if (IsConveyor())
                {
                    pickUpType = PickupType.Conveyor;
                }
            }

            _judgeFromConveyor = !_judgeFromConveyor;
            return pickUpType;
        }
    }
}
