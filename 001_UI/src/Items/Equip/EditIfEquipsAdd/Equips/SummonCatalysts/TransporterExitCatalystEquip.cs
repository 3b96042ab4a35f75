/*
 * Places or picks a transporter exit for the processor's current put-exit mode, and also reacts to
 * the connect-to-last-exit input. The processor's mode and generation counter are captured before
 * any wait and checked again after it, so a session that ended or restarted in the meantime is not
 * changed. No item is used up on any path.
 */
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using global::GameState;
using global::Input.PlayerAction;
using global::UI.Cursor;
using global::UI.Interaction;
using global::UI.SelectableWindow.Managers;
using R3;
using Items.Inventory;
using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.PlacerHelpers;

namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public class TransporterExitCatalystEquip : SummonCatalystEquip
    {
        /// <summary>
        /// This equip does not need the selected item in stock, and PerformAction never calls
        /// UseItem.
        /// </summary>
        protected override bool RequiresSelectedItemStock => false;

        public TransporterExitCatalystEquip(InventoryManager playerInventory, FamType famType, GridManager gridManager,
            InventoryUIManager uiManager) : base(playerInventory, famType, gridManager, uiManager)
        {
            // The router and GameStateManager instances must both exist at construction; the
            // handler is removed when the game state manager is destroyed.
            var connectToLastExitAction = PlayerMapInteractionInputRouter.Instance;
            connectToLastExitAction.ConnectToLastExitPerformed += OnConnectToLastExitPerformed;
            GameStateManager.Instance.OnDestroyed.Subscribe(_ =>
            {
                connectToLastExitAction.ConnectToLastExitPerformed -= OnConnectToLastExitPerformed;
            }).AddTo(GameStateManager.Instance);
        }

        private void OnConnectToLastExitPerformed(UIOperationRequest context)
        {
            var processor = gridManager.MapObjectPlacer.TransporterSummonProcessor;
            // The input only matters while a transporter is waiting to be linked.
            if (processor.CurrentPutExitMode != TransporterSummonProcessor.PutExitModeState.LinkingTransporter)
            {
                return;
            }

            // The generation is captured before the pause request, so a session that changed
            // during the pause is caught by the check below.
            int putExitModeGeneration = processor.PutExitModeGeneration;
            // Only keyboard or gamepad presses end the placement hold automatically; other
            // devices, or a press with no control, pass false.
            bool autoEndsPlacementHold = context.Press.Control?.device is UnityEngine.InputSystem.Keyboard or
                UnityEngine.InputSystem.Gamepad;
            // If the router does not grant the pause, the input is dropped.
            if (!PlayerMapInteractionInputRouter.Instance.RequestMapInteractionExitPause(
                    context,
                    autoEndsPlacementHold))
            {
                return;
            }

            if (!processor.IsCurrentPutExitModeSession(
                    putExitModeGeneration,
                    TransporterSummonProcessor.PutExitModeState.LinkingTransporter))
            {
                return;
            }

            // Only InvalidDestination shows a message; other results stay silent.
            if (processor.TryConnectCurrentProcessToLastExit()
                == TransporterSummonProcessor.CurrentProcessLastExitConnectionResult.InvalidDestination)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
            }
        }

        public override async UniTask<MapObject> PerformAction()
        {
            if (cursorHitChecker == null)
            {
                throw new System.NullReferenceException("cursorHitChecker is null");
            }

            var processor = gridManager.MapObjectPlacer.TransporterSummonProcessor;
            // Mode and generation are read before the await below, so the new exit can be checked
            // against the session that started this action.
            var putExitMode = processor.CurrentPutExitMode;
            int putExitModeGeneration = processor.PutExitModeGeneration;

            // With no put-exit session active, there is nothing to place an exit for.
            if (putExitMode == TransporterSummonProcessor.PutExitModeState.Inactive)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                return null;
            }

            var entryObject = processor.GetEntryObject();
            // Linking mode needs an entry transporter to give the exit to.
            if (putExitMode == TransporterSummonProcessor.PutExitModeState.LinkingTransporter && entryObject == null)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                return null;
            }

            var hitChildGrid = cursorHitChecker.HitChildGrid;
            if (hitChildGrid == null)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                return null;
            }

            var placementAddress = hitChildGrid.GlobalAddress;
            // Only linking mode limits placement to the processor's range bounds; null bounds
            // count as out of range because the check compares with true.
            if (putExitMode == TransporterSummonProcessor.PutExitModeState.LinkingTransporter)
            {
                var rangeBounds = processor.GetRangeBounds();
                if (rangeBounds?.Contains(placementAddress) != true)
                {
                    BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                    return null;
                }
            }

            // An existing exit under the cursor is reused instead of summoning a new one. It must
            // accept a link, and in linking mode the entry must take it before the exit is
            // recorded and the mode completed.
            if (cursorHitChecker.HitMapObjectClass is TransporterExitObject exitObject)
            {
                if (!exitObject.CanLinkTransporter())
                {
                    BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                    return null;
                }

                if (putExitMode == TransporterSummonProcessor.PutExitModeState.LinkingTransporter
                    && !entryObject.TrySetExit(exitObject))
                {
                    BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                    return null;
                }

                processor.RecordAvailableExit(exitObject);
                processor.CompletePutExitMode();
                return exitObject;
            }

            // An occupied cell must be cleared by conveyor replacement, or the action fails; an
            // empty cell skips the replacement attempt.
            if (hitChildGrid.IsOccupied
                && !summonStrategyDistributor.TryReplaceConveyorLikeBeforeSummon(cursorHitChecker))
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                return null;
            }

            var result =
                await summonStrategyDistributor.CallStrategyWithCheckAsync(cursorHitChecker, 1, true);
            if (result is TransporterExitObject newExit)
            {
                // If the session changed during the summon, the new exit is destroyed and null is
                // returned without a message.
                if (!processor.IsCurrentPutExitModeSession(putExitModeGeneration, putExitMode))
                {
                    newExit.DestroyPivot();
                    return null;
                }

                // An exit the entry refuses is destroyed, so no unlinked exit stays on the map.
                if (putExitMode == TransporterSummonProcessor.PutExitModeState.LinkingTransporter
                    && !entryObject.TrySetExit(newExit))
                {
                    newExit.DestroyPivot();
                    BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                    return null;
                }

                // The exit is recorded before the mode is completed, in the same order as the
                // reuse path above.
                processor.RecordAvailableExit(newExit);
                processor.CompletePutExitMode();
                return newExit;
            }
            else
            {
                // Any result other than a new exit, including null, counts as a failed placement.
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidDestination");
                return null;
            }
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
    }
}
