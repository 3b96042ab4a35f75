/*
 * Summon equip for fams that take a single cell. A tap summons once and shows the spawn-failure
 * message, while each hold tick summons again at the cursor without it. A set of addresses stops
 * the same cell from being summoned twice within one gesture. The set is cleared when a tap starts
 * and when a hold ends.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Fams.Summon.Strategy;
using Items.Inventory;
using Map;
using Map.MapObjects.PureClass;
using UnityEngine;
using UI.SelectableWindow.Managers;

// ReSharper disable once CheckNamespace
namespace Items.Equip.EditIfEquipsAdd.Equips
{
    //ここで取り扱うFamは全部１マスしか占有しないFam
    public abstract class SingleSummonFamCatalystEquip : SummonCatalystEquip
    {
        /// <summary>
        /// Global addresses already summoned during the current tap or hold.
        /// </summary>
        private readonly HashSet<Vector2Int> _summonedAddressesInGesture = new();

        protected SingleSummonFamCatalystEquip(InventoryManager playerInventory, FamType famType, GridManager gridManager, InventoryUIManager uiManager)
            : base(playerInventory, famType, gridManager, uiManager)
        {
        }

        public override async UniTask<MapObject> PerformAction()
        {
            _summonedAddressesInGesture.Clear();
            // The generation is captured before the await, so SummonItem can tell whether the
            // gesture ended or restarted while the summon was in flight.
            var placementGestureGeneration = CapturePlacementGestureGeneration();

            //単発召喚時は、isSpawnFailedMessageを常にtrueにする
            return await SummonItem(true, placementGestureGeneration);
        }


        public override async UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            var placementGestureGeneration = CapturePlacementGestureGeneration();
            return await SummonItem(false, placementGestureGeneration);
        }

        public override void PerformHoldEndAction()
        {
            _summonedAddressesInGesture.Clear();
        }

        private async UniTask<FamObject> SummonItem(bool isSpawnFailedMessage, int placementGestureGeneration)
        {
            if (cursorHitChecker == null)
            {
                throw new System.NullReferenceException("cursorHitChecker is null");
            }

            // The check is keyed on the cursor's target address, so a hold that stays on one cell
            // summons there only once.
            if (IsAlreadySummonedInCurrentGesture())
            {
                return null;
            }

            FamObject summoned = null;
            // An occupied cell stops the summon unless the distributor manages to replace a
            // conveyor-like object there first.
            if (cursorHitChecker.IsHitGridOccupied() && !summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker))
            {
                return null;
            }

            //召喚時はぶっちゃけWand以外は値が変わることはないが、カーソルに応じて数を変えれるように> ここで探す
            const int unUsedNumber = 1;
            summoned = await summonStrategyDistributor.CallStrategyWithCheckAsync(cursorHitChecker, unUsedNumber, isSpawnFailedMessage);
            if (summoned != null)
            {
                // The item is withdrawn whenever a summon succeeds, but the result is recorded
                // only if the gesture is still the same one, so a late result cannot seed a newer
                // gesture's address set or straight-line anchor.
                UseItem();
                if (IsCurrentPlacementGestureGeneration(placementGestureGeneration))
                {
                    RecordSummonedAddress(summoned);
                    RecordPlacementForModifiers(summoned, placementGestureGeneration);
                }
            }

            return summoned;
        }

        private bool IsAlreadySummonedInCurrentGesture()
        {
            var targetAddress = GetTargetAddress();
            return targetAddress.HasValue && _summonedAddressesInGesture.Contains(targetAddress.Value);
        }

        private Vector2Int? GetTargetAddress()
        {
            return cursorHitChecker.GetTargetGlobalAddress();
        }

        private void RecordSummonedAddress(FamObject summoned)
        {
            var summonedAddressGrid = summoned.GetAddressGrid();
            // A summoned fam without an address grid is not recorded, so its cell stays open to
            // another summon in this gesture.
            if (summonedAddressGrid == null)
            {
                return;
            }

            _summonedAddressesInGesture.Add(summonedAddressGrid.GlobalAddress);
        }
    }
}
