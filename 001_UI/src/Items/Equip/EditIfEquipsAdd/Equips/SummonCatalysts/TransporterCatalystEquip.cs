/*
 * Summons a transporter at the cursor and then gives it a transport process. If the
 * connect-to-last-exit modifier is held, a snapshot of the last exit is taken before the summon,
 * and the new transporter is linked to that exit. Otherwise, or if linking fails, a new process
 * starts at the transporter's address using the current carrying range.
 */
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using global::UI.Cursor;
using global::UI.SelectableWindow.Managers;
using Items.Inventory;
using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.PlacerHelpers;

namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public class TransporterCatalystEquip : SummonCatalystEquip
    {
        public TransporterCatalystEquip(InventoryManager playerInventory, FamType famType, GridManager gridManager, InventoryUIManager uiManager) : base(playerInventory, famType, gridManager, uiManager)
        {
        }

        public override async UniTask<MapObject> PerformAction()
        {
            // cursorHitChecker comes from the base class and must be set before an action runs.
            if (cursorHitChecker == null)
            {
                throw new System.NullReferenceException("cursorHitChecker is null");
            }
            var processor = gridManager.MapObjectPlacer.TransporterSummonProcessor;
            // The range is read here, before the summon, so the snapshot can be checked against
            // it.
            bool hasCurrentCarryingRange = TryGetCurrentCarryingRange(out var currentCarryingRange);
            bool connectToLastExit = false;
            TransporterSummonProcessor.LastExitPlacementSnapshot lastExitSnapshot = default;

            // A snapshot is only tried when the modifier is held and a range is known.
            // InvalidDestination stops the action before anything is summoned or used up, and any
            // other result other than Available falls back to normal placement.
            if (Input.PlayerAction.PlacementModifierInput.IsConnectToLastTransporterExitPressed()
                && hasCurrentCarryingRange)
            {
                var destination = cursorHitChecker.GetTargetGlobalAddress();
                var result = processor.TryCreateLastExitPlacementSnapshot(
                    destination, currentCarryingRange, out lastExitSnapshot);
                if (result == TransporterSummonProcessor.LastExitPlacementSnapshotResult.InvalidDestination)
                {
                    BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                    return null;
                }

                connectToLastExit = result == TransporterSummonProcessor.LastExitPlacementSnapshotResult.Available;
            }

            // Any conveyor-like object at the cursor is replaced before the summon is attempted.
            summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker);
            var familiar = await summonStrategyDistributor.CallStrategyWithCheckAsync(cursorHitChecker, 1, true);
            if (familiar != null)
            {
                // The item is used up only once the summon returned an object.
                UseItem();
            }
            else
            {
                return null;
            }

            // A result that is not a transporter returns null, after the item has already been
            // used.
            if (familiar is not TransporterObject transporter)
            {
                return null;
            }

            // When linking to the snapshot succeeds, no new process is created.
            if (connectToLastExit && processor.TryConnectToLastExitSnapshot(transporter, lastExitSnapshot))
            {
                return familiar;
            }

            // The range is read again after the await. If it is now unavailable, the snapshot's
            // range is used only when linking was requested; otherwise the method returns null.
            if (!TryGetCurrentCarryingRange(out var carryingRange))
            {
                if (!connectToLastExit)
                {
                    return null;
                }

                carryingRange = lastExitSnapshot.CarryingRange;
            }

            var transporterAddress = transporter.GetAddressGrid().GlobalAddress;
            processor.CreateNewProcess(transporterAddress, carryingRange, transporter);
            return familiar;
        }

        public override UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            return UniTask.FromResult<MapObject>(null);
        }

        public override void PerformHoldEndAction()
        {
        }

        protected override bool CheckIsUsable(CursorHitChecker hitChecker)
        {
            return true;
        }

        /// <summary>
        /// Returns false with a range of 0 when FamParamsManager has no instance or has no
        /// transporter carrying-range parameter.
        /// </summary>
        private static bool TryGetCurrentCarryingRange(out float carryingRange)
        {
            carryingRange = default;
            var paramManager = FamParamsManager.Instance;
            if (paramManager == null
                || !paramManager.TryGetParam(FamType.Transporter, FamParamName.CarryingRange, out var runtimeParam))
            {
                return false;
            }

            carryingRange = runtimeParam.GetCurrentValue();
            return true;
        }
    }
}
