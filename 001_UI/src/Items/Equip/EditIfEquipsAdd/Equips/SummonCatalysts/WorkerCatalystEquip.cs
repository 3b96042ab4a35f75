/*
 * Summons a worker at the cursor for both tap and hold actions. Each summon checks that placement
 * is possible, replaces any conveyor-like object, summons, and on success uses up the item and
 * records the placement for modifiers.
 */
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using global::UI.Cursor;
using global::UI.SelectableWindow.Managers;
using Items.Inventory;
using Map;
using Map.MapObjects.PureClass;

namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public class WorkerCatalystEquip : SummonCatalystEquip
    {
        public WorkerCatalystEquip(InventoryManager playerInventory, FamType famType, GridManager gridManager,
            InventoryUIManager uiManager) : base(playerInventory, famType, gridManager, uiManager)
        {
        }

        /// <summary>
        /// isSpawnFailedMessage chooses whether failures show a message: taps pass true and holds
        /// pass false.
        /// </summary>
        public async UniTask<MapObject> SummonItem(bool isSpawnFailedMessage, int placementGestureGeneration)
        {
            if (cursorHitChecker == null)
            {
                throw new System.NullReferenceException("cursorHitChecker is null");
            }

            // The check runs before replacement, so nothing at the cursor is replaced when
            // placement is not possible.
            if (!summonStrategyDistributor.CheckEnable(cursorHitChecker, 1, isSpawnFailedMessage))
            {
                return null;
            }

            summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
            var result =
                await summonStrategyDistributor.CallStrategyWithCheckAsync(cursorHitChecker, 1, isSpawnFailedMessage);
            // The item is used and the placement recorded only when a map object came back.
            if (result != null)
            {
                UseItem();
                RecordPlacementForModifiers(result, placementGestureGeneration);
            }

            return result;
        }

        public override async UniTask<MapObject> PerformAction()
        {
            // The gesture generation is captured when the action starts, before the summon is
            // awaited.
            return await SummonItem(true, CapturePlacementGestureGeneration());
        }

        public override async UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            return await SummonItem(false, CapturePlacementGestureGeneration());
        }

        /// <summary>
        /// Hold summons finish one by one, so nothing is left to do when the hold ends.
        /// </summary>
        public override void PerformHoldEndAction()
        {
        }
    }
}
