/*
 * Copies a placed fam under the cursor and pastes it repeatedly while the paste input is held. A
 * copy records the fam's catalyst item ID and direction and, for crafters, whether a paste should
 * apply the copied recipe or clear the target's. Paste start gets a gesture generation and runs
 * PasteHoldLoopAsync, which checks each frame that the request is still current and held and then
 * calls ExecutePasteOnceAsync. That attempt works on a snapshot of the copied fields. It either
 * writes the recipe into a matching crafter already at the target cell, or selects the catalyst's
 * inventory slot, places a new fam through the equip handler and applies the recipe to it.
 * Initialize must run first, because it stores every dependency and subscribes to the router.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Fams;
using Items;
using Items.Craft;
using Items.Equip;
using Items.Inventory;
using Map;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using R3;
using UI.Cursor;
using UI.Interaction;
using UI.Cursor.Preview;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;

namespace Input.PlayerAction
{
    /// <summary>
    /// プレイヤーの動作処理Componentの役割を持つクラス
    /// </summary>
    public class CopyPasteInputManager : MonoBehaviour // NOTE: 長時間ある処理の中断を行う処理cancellationは処理の直前に判定する
    {
        /// <summary>
        /// How a paste treats a crafter's recipe. None is used for non-crafter copies, ApplyRecipe
        /// when the copied crafter had a recipe, and ClearRecipe when it had none.
        /// </summary>
        private enum RecipePasteOperation
        {
            None = 0,
            ApplyRecipe = 1,
            ClearRecipe = 2,
        }

        /// <summary>
        /// Outcome sent on OnRecipePasted. An Already value is returned whenever ChangeRecipe
        /// reported something other than Applied or Cleared.
        /// </summary>
        public enum RecipePasteResult
        {
            Applied = 0,
            Cleared = 1,
            AlreadyApplied = 2,
            AlreadyCleared = 3,
        }

        /// <summary>コピー元のFam</summary>
        object _copiedSource;
        /// <summary>コピー操作の通し番号</summary>
        long _copySequence;
        /// <summary>カーソル位置からMapObjectManagerの判定をするクラス</summary>
        CursorHitChecker _cursorChecker;
        UIOperationRequest _pasteRequest;
        /// <summary>グリッド位置からMapObjectを所得するために参照</summary>
        MapObjectDictionary _dict;
        //Actionに関する変数
        /// <summary>コピーして張り付けているレシピのID</summary>
        string _copiedRecipeID = "";
        RecipePasteOperation _copiedRecipeOperation = RecipePasteOperation.None;
        CrafterKind _copiedCrafterKind = CrafterKind.Undefined;
        Subject<RecipePasteResult> _onRecipePasted = new Subject<RecipePasteResult>();
        public Observable<RecipePasteResult> OnRecipePasted { get => _onRecipePasted; }
        readonly Subject<RecipeOperationNotification> _onRecipeCopied = new Subject<RecipeOperationNotification>();
        public Observable<RecipeOperationNotification> OnRecipeCopied => _onRecipeCopied;
        readonly Subject<RecipeOperationNotification> _onRecipePasteSucceeded = new Subject<RecipeOperationNotification>();
        public Observable<RecipeOperationNotification> OnRecipePasteSucceeded => _onRecipePasteSucceeded;
        /// <summary>コピーして張り付けているFamの部品ID</summary>
        string _copiedCatalystID = "";
        /// <summary>貼り付け時に参照するコピー内容のスナップショット</summary>
        readonly struct CopiedFamSnapshot
        {
            public CopiedFamSnapshot(
                string catalystID,
                CrafterKind crafterKind,
                RecipePasteOperation recipeOperation,
                string recipeID,
                object source,
                long copySequence)
            {
                CatalystID = catalystID;
                CrafterKind = crafterKind;
                RecipeOperation = recipeOperation;
                RecipeID = recipeID;
                Source = source;
                CopySequence = copySequence;
            }

            public string CatalystID { get; }
            public CrafterKind CrafterKind { get; }
            public RecipePasteOperation RecipeOperation { get; }
            public string RecipeID { get; }
            public object Source { get; }
            public long CopySequence { get; }
            /// <summary>
            /// A snapshot is empty until a copy has stored a catalyst ID, and ExecutePasteOnceAsync
            /// does nothing for an empty one.
            /// </summary>
            public bool IsEmpty => string.IsNullOrEmpty(CatalystID);
        }
        /// <summary>
        /// The input state machine hands out gesture generations and tracks Idle, Holding and
        /// execution. The other two helpers record, per gesture, which addresses already gave a
        /// notification or a successful placement.
        /// </summary>
        private readonly PasteInputStateMachine _pasteInputState = new PasteInputStateMachine();
        private readonly PasteGestureNotificationState _pasteGestureNotifications = new PasteGestureNotificationState();
        private readonly PastePlacementSuccessState _pastePlacementSuccess = new PastePlacementSuccessState();
        InventoryWindow _inventoryWindow;
        EquipActionHandler _equipActionHandler;
        InventoryDB _inventoryDB;
        CellIndex _playerCellIndex;
        Animator.Spine.Momoko.PlayerAnimationController _playerAnimationController;
        PutDirection _putDirection;
        /// <summary>
        /// Non-null only when the selected slot held the copied catalyst at paste start. While set,
        /// target lookup uses GetTargetChildGrid instead of the plain cursor hit.
        /// </summary>
        IDisposable _pastePlacementGesture;
        /// <summary>
        /// Frames waited between attempts while held. With 1, a paste is tried on every Update.
        /// </summary>
        const int PasteIntervalFrame = 1;

        /// <summary>
        /// Advanced by each copy and by each paste attempt. Notifications carry it so they can be
        /// ordered and matched to the copy they came from.
        /// </summary>
        public long OperationSequence { get; private set; }

        #region init

        /// <summary>
        /// MapObjectに保持している参照を初期化する
        /// </summary>
        public void Initialize(CursorHitChecker cursorHitChecker, MapObjectDictionary mapObjectDictionary, EquipActionHandler equipActionHandler, InventoryDB inventoryDB, CellIndex playerCellIndex, InventoryWindow inventoryWindow, Animator.Spine.Momoko.PlayerAnimationController playerAnimationController, PutDirection putDirection)
        {
            _cursorChecker = cursorHitChecker;
            _dict = mapObjectDictionary;
            _equipActionHandler = equipActionHandler;
            _inventoryDB = inventoryDB;
            _playerCellIndex = playerCellIndex;
            _inventoryWindow = inventoryWindow;
            _playerAnimationController = playerAnimationController;
            _putDirection = putDirection;
            // Subscriptions are made here rather than in OnEnable and are removed only in
            // OnDestroy. Disabling only ends the current gesture.
            PlayerMapInteractionInputRouter mapInteractionInputRouter = PlayerMapInteractionInputRouter.Instance;
            mapInteractionInputRouter.CopyPerformed += OnCopy;
            mapInteractionInputRouter.PasteStarted += OnPasteStarted;
            mapInteractionInputRouter.PasteCanceled += OnPasteCanceled;
            mapInteractionInputRouter.MapInteractionsCanceledByPause += OnMapInteractionsCanceledByPause;
        }
        void OnDisable() => CancelPasteGesture();

        void OnDestroy()
        {
            CancelPasteGesture();
            _pasteInputState.Dispose();
            PlayerMapInteractionInputRouter mapInteractionInputRouter = PlayerMapInteractionInputRouter.Instance;
            mapInteractionInputRouter.CopyPerformed -= OnCopy;
            mapInteractionInputRouter.PasteStarted -= OnPasteStarted;
            mapInteractionInputRouter.PasteCanceled -= OnPasteCanceled;
            mapInteractionInputRouter.MapInteractionsCanceledByPause -= OnMapInteractionsCanceledByPause;
            _onRecipePasted.Dispose();
            _onRecipeCopied.Dispose();
            _onRecipePasteSucceeded.Dispose();
        }
        #endregion

        void OnPasteStarted(UIOperationRequest ctx)
        {
            if (GameplayWorldInputPolicy.IsBlocked) return;
            // If the state machine refuses to start, nothing else happens. On success, the
            // returned generation ties this loop, the placement tracking and the final cleanup to
            // this gesture.
            if ((_pasteInputState.TryStart(out int gestureGeneration)) == false) return;
            _pasteRequest = ctx;
            _pasteGestureNotifications.Reset();
            _pastePlacementSuccess.BeginGesture(gestureGeneration);
            // Placement mode is entered only when the currently selected slot already holds the
            // copied catalyst.
            if (!string.IsNullOrEmpty(_copiedCatalystID)
                && _inventoryDB.ItemID(_playerCellIndex.GetCurrent()) == _copiedCatalystID)
                _pastePlacementGesture = _equipActionHandler.BeginPastePlacementGesture();
            _equipActionHandler.BeginSummonVoiceGesture();
            PasteHoldLoopAsync(gestureGeneration, this.GetCancellationTokenOnDestroy()).Forget();
            _playerAnimationController.SetAnimAction();
        }

        void OnPasteCanceled(UIOperationRequest ctx) => CancelPasteGesture();
        void OnMapInteractionsCanceledByPause() => CancelPasteGesture();

        void CancelPasteGesture()
        {
            // Acts only when the state machine actually leaves a gesture. The summon voice gesture
            // begun at paste start is ended when no placement gesture existed or when it is still
            // active; one that had already gone inactive does not trigger it.
            if (!_pasteInputState.Cancel()) return;
            bool wasPlacementGestureActive = _pastePlacementGesture == null
                || (_equipActionHandler?.IsPastePlacementGestureActive ?? false);
            _pastePlacementGesture?.Dispose();
            _pastePlacementGesture = null;
            if (wasPlacementGestureActive)
                _equipActionHandler?.EndSummonVoiceGesture();
        }

        /// <summary>
        /// Runs once per gesture. The first pass skips the held check so that a quick tap still
        /// pastes once, while later passes stop once the request is no longer held. Blocked input,
        /// a placement gesture that went inactive, or the coordinator moving to another request end
        /// the gesture at once.
        /// </summary>
        async UniTask PasteHoldLoopAsync(int gestureGeneration, CancellationToken token)
        {
            bool firstExecution = true;
            try
            {
                while (this != null)
                {
                    if (GameplayWorldInputPolicy.IsBlocked
                        || (_pastePlacementGesture != null
                            && !_equipActionHandler.IsPastePlacementGestureActive)
                        || !UIInputCoordinator.Current.IsRequestCurrent(in _pasteRequest))
                    {
                        CancelPasteGesture();
                        return;
                    }
                    if (!firstExecution && !UIInputCoordinator.Current.IsRequestHeld(in _pasteRequest))
                    {
                        CancelPasteGesture();
                        return;
                    }
                    firstExecution = false;

                    // An attempt starts only if the state machine accepts this generation.
                    // Exceptions are logged so one failed paste does not end the loop, and
                    // completion is reported in finally while the component still exists.
                    if (_pasteInputState.TryBeginExecution(gestureGeneration))
                    {
                        try
                        {
                            await ExecutePasteOnceAsync(gestureGeneration);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        finally
                        {
                            if (this != null)
                                _pasteInputState.CompleteExecution(gestureGeneration);
                        }
                    }

                    // Once the state leaves Holding, for example through CancelPasteGesture, the
                    // loop ends before the next frame wait.
                    if (_pasteInputState.State != PasteInputState.Holding) return;
                    await UniTask.DelayFrame(PasteIntervalFrame, PlayerLoopTiming.Update, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                // Cleanup runs on every exit path, but only while this generation is still the
                // current one, so an old loop cannot cancel a newer gesture. Unity's bool check
                // skips it after destruction.
                if (this && _pasteInputState.GestureGeneration == gestureGeneration)
                    CancelPasteGesture();
            }
        }

        void OnCopy(UIOperationRequest ctx)
        {
            // Copy is refused while the paste state is not Idle, so the copied fields cannot
            // change in the middle of a gesture.
            if (_pasteInputState.State != PasteInputState.Idle) return;
            if (GameplayWorldInputPolicy.IsBlocked) return;
            //カーソル位置の更新
            _equipActionHandler.UpdateCursorSet();
            ChildGrid childGrid = _cursorChecker.HitChildGrid;
            if (childGrid == null || !childGrid.IsOccupied)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("NoCopyTarget").Forget();
                return;
            }
            if (_dict.GetMapObject(childGrid.GlobalAddress) is not FamObject famObject
                || Fams.FamTypes.CANNOT_COPY_FAM.Contains(famObject.GetFamType()))
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InvalidCopyTarget").Forget();
                return;
            }
            //回転情報
            _putDirection.SetNewDirection(famObject.GetCurrentDirection());
            //Famの型をコピー
            EditIfFamAdd.FamType type = famObject.GetFamType();
            string catalystID = Fams.FamTypes.FAM_CATALYST[type];
            _copiedCatalystID = catalystID;
            // The recipe fields are reset first, so a copy of a non-crafter never carries a recipe
            // from an earlier copy.
            ClearCopiedRecipe();
            //コピーしたFam?がインベントリから消えていたらnew
            ChangeIndex(catalystID);
            //message メッセージ
            string infoMessage;
            if (famObject is CrafterFamObjectBase copiedCrafter)
            {
                _copiedCrafterKind = copiedCrafter.GetKind();
                // The running recipe is normalised first. A crafter with none yields ClearRecipe,
                // so pasting this copy onto a same-kind crafter clears that crafter's recipe.
                Recipe copiedRecipe = RecipeRuntimePolicy.NormalizeForRuntime(copiedCrafter.OnGoingRecipe);
                if (copiedRecipe != null)
                {
                    _copiedRecipeID = copiedRecipe.RecipeID;
                    _copiedRecipeOperation = RecipePasteOperation.ApplyRecipe;
                    infoMessage = Utility.Localization.LocalizedTextGetter.GetMessageData("RecipeCopied");
                    infoMessage = infoMessage.Replace(
                        "<recipe_result_name>",
                        copiedRecipe.Result.Key.GetName());
                }
                else
                {
                    _copiedRecipeOperation = RecipePasteOperation.ClearRecipe;
                    //Famの型のみをコピー
                    infoMessage = Utility.Localization.LocalizedTextGetter.GetMessageData("OnlyFamCopied");
                }
            }
            else
            {
                //Famの型のみをコピー
                infoMessage = Utility.Localization.LocalizedTextGetter.GetMessageData("OnlyFamCopied");
            }
            _copiedSource = famObject;
            // A copy notification uses one number as both operation and copy sequence, with the
            // fam as both source and target.
            _copySequence = ++OperationSequence;
            _onRecipeCopied.OnNext(new RecipeOperationNotification(
                _copySequence,
                _copySequence,
                famObject,
                famObject,
                _copiedCrafterKind,
                _copiedRecipeID,
                placedNew: false));
            infoMessage = infoMessage.Replace(
                "<name_fam>",
                Utility.Localization.LocalizedTextGetter.GetFamName(type));
            //SE
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
            BaseSystem.MessageSpawner.Instance?.SpawnText(infoMessage).Forget();
        }

        /// <summary>
        /// One paste attempt. The copied fields are snapshotted so that values read after the
        /// awaited placement belong to this attempt. An unresolvable recipe stops it before the
        /// cursor is refreshed and a target cell is picked. A matching crafter at the target takes
        /// the recipe without anything being placed. Otherwise an occupied cell must allow
        /// replacement or a rejection is reported, and the selected slot must hold the catalyst
        /// before placement. The recipe is then pasted onto the new fam.
        /// </summary>
        async UniTask ExecutePasteOnceAsync(int gestureGeneration)
        {
            if (GameplayWorldInputPolicy.IsBlocked) return;
            long operationSequence = ++OperationSequence;
            CopiedFamSnapshot snapshot = CaptureCopiedFamSnapshot();
            if (snapshot.IsEmpty) return;
            if (snapshot.RecipeOperation == RecipePasteOperation.ApplyRecipe
                && !TryResolveCopiedRecipe(snapshot, out _))
                return;
            //カーソル位置の更新
            _equipActionHandler.UpdateCursorSet();
            if (_cursorChecker.HitChildGrid == null) return;
            ChildGrid targetChildGrid = _pastePlacementGesture == null
                ? _cursorChecker.HitChildGrid
                : _cursorChecker.GetTargetChildGrid();
            if (targetChildGrid == null) return;
            Vector2Int targetAddress = targetChildGrid.GlobalAddress;
            if (TryPasteRecipeToExistingCrafter(snapshot, targetAddress, operationSequence))
                return;
            // For catalysts that cannot replace an occupied cell, a cell already filled earlier in
            // this gesture is skipped silently instead of being reported as occupied.
            bool trackPlacement = !RecipePasteTargetPolicy.CanAttemptOccupiedReplacement(snapshot.CatalystID);
            if (trackPlacement
                && _pastePlacementSuccess.HasSucceeded(gestureGeneration, targetAddress))
                return;
            if (targetChildGrid.IsOccupied
                && !CanReplaceTargetOnPaste(snapshot, targetAddress))
            {
                NotifyPasteRejected(targetAddress);
                return;
            }
            #region 貼り付け開始
            // 初期化(エラー阻止)
            int selfCurrent = _playerCellIndex.GetCurrent();
            //インベントリ同期(エラー阻止、現在選択しているアイテムの位置を把握)
            if (_inventoryDB.ItemID(selfCurrent) != snapshot.CatalystID) return;
            if (!ChangeIndex(snapshot.CatalystID)) return;
            MapObject newFam = await _equipActionHandler.ExecutePasteActionAsync();
            // Stops if the component was destroyed during the await or nothing was placed. The
            // result address falls back to the target when the new fam has no grid.
            if (this == null || newFam == null) return;
            Vector2Int resultAddress = newFam.GetAddressGrid()?.GlobalAddress ?? targetAddress;
            if (trackPlacement)
                _pastePlacementSuccess.TryRegisterSuccess(gestureGeneration, resultAddress);
            RecipePasteResult? recipeResult = TryPasteRecipeToMapObject(snapshot, newFam);
            if (recipeResult.HasValue)
                NotifyRecipePasted(resultAddress, recipeResult.Value, snapshot, newFam, true, operationSequence);
            #endregion
        }

        CopiedFamSnapshot CaptureCopiedFamSnapshot()
        {
            return new CopiedFamSnapshot(
                _copiedCatalystID,
                _copiedCrafterKind,
                _copiedRecipeOperation,
                _copiedRecipeID,
                _copiedSource,
                _copySequence);
        }

        /// <summary>
        /// False unless the snapshot applies a recipe, a RecipeManagers instance exists, and it
        /// resolves the ID for the copied crafter kind.
        /// </summary>
        static bool TryResolveCopiedRecipe(CopiedFamSnapshot snapshot, out Recipe recipe)
        {
            recipe = null;
            return snapshot.RecipeOperation == RecipePasteOperation.ApplyRecipe
                && RecipeManagers.instance != null
                && RecipeManagers.instance.TryGetRuntimeRecipe(snapshot.CrafterKind, snapshot.RecipeID, out recipe);
        }

        /// <summary>
        /// Replacing an occupied cell is considered only for catalysts the target policy allows.
        /// The conveyor policy then decides from the target object and the same-type overwrite
        /// modifier.
        /// </summary>
        bool CanReplaceTargetOnPaste(CopiedFamSnapshot snapshot, Vector2Int globalAddress)
        {
            if (!RecipePasteTargetPolicy.CanAttemptOccupiedReplacement(snapshot.CatalystID))
                return false;

            MapObject target = _dict.GetMapObject(globalAddress);
            return Fams.ConveyorReplacementPolicy.CanReplaceForPlacement(
                Fams.FamTypes.GetFamTypeFromCatalystID(snapshot.CatalystID),
                target,
                PlacementModifierInput.IsSameTypeConveyorOverwriteAllowed());
        }

        /// <summary>
        /// Tried before any placement. It succeeds only when the object already at the address
        /// accepts the recipe operation.
        /// </summary>
        bool TryPasteRecipeToExistingCrafter(
            CopiedFamSnapshot snapshot,
            Vector2Int globalAddress,
            long operationSequence)
        {
            MapObject mapObject = _dict.GetMapObject(globalAddress);
            RecipePasteResult? result = TryPasteRecipeToMapObject(snapshot, mapObject);
            if (!result.HasValue) return false;

            NotifyRecipePasted(globalAddress, result.Value, snapshot, mapObject, false, operationSequence);
            return true;
        }

        /// <summary>
        /// Null means no recipe change applies: no recipe operation, a non-crafter target, a
        /// different crafter kind, a different fam type by catalyst, or an unresolvable recipe. For
        /// example, a copy of a recipe-less crafter pasted onto the same type gives Cleared, or
        /// AlreadyCleared when ChangeRecipe(null) does not report Cleared.
        /// </summary>
        static RecipePasteResult? TryPasteRecipeToMapObject(CopiedFamSnapshot snapshot, MapObject mapObject)
        {
            if (snapshot.RecipeOperation == RecipePasteOperation.None)
                return null;
            if (mapObject is not CrafterFamObjectBase pastedCrafter
                || snapshot.CrafterKind != pastedCrafter.GetKind())
                return null;

            EditIfFamAdd.FamType pastedType = pastedCrafter.GetFamType();
            string pastedCatalystID = Fams.FamTypes.FAM_CATALYST[pastedType];
            if (snapshot.CatalystID != pastedCatalystID)
                return null;

            if (snapshot.RecipeOperation == RecipePasteOperation.ClearRecipe)
            {
                RecipeChangeResult clearResult = pastedCrafter.ChangeRecipe(null);
                return clearResult == RecipeChangeResult.Cleared
                    ? RecipePasteResult.Cleared
                    : RecipePasteResult.AlreadyCleared;
            }

            if (!TryResolveCopiedRecipe(snapshot, out Recipe copiedRecipe))
                return null;

            RecipeChangeResult changeResult = pastedCrafter.ChangeRecipe(copiedRecipe);
            return changeResult == RecipeChangeResult.Applied
                ? RecipePasteResult.Applied
                : RecipePasteResult.AlreadyApplied;
        }

        void NotifyRecipePasted(
            Vector2Int globalAddress,
            RecipePasteResult result,
            CopiedFamSnapshot snapshot,
            MapObject target,
            bool placedNew,
            long operationSequence)
        {
            // Skipped when the gesture's notification state refuses this address. That state is
            // reset at every paste start.
            if (!_pasteGestureNotifications.TryRegisterRecipeSuccess(globalAddress))
                return;
            _onRecipePasted.OnNext(result);
            // Clear results raise only OnRecipePasted. Applied results also carry the copy's
            // sequence number and source, which links the paste to its copy.
            if (result == RecipePasteResult.Applied || result == RecipePasteResult.AlreadyApplied)
            {
                _onRecipePasteSucceeded.OnNext(new RecipeOperationNotification(
                    operationSequence,
                    snapshot.CopySequence,
                    snapshot.Source,
                    target,
                    snapshot.CrafterKind,
                    snapshot.RecipeID,
                    placedNew));
            }
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        void NotifyPasteRejected(Vector2Int globalAddress)
        {
            if (!_pasteGestureNotifications.TryRegisterRejection(globalAddress))
                return;
            BaseSystem.MessageSpawner.Instance?.SpawnFailed("HitGridOccupied").Forget();
        }

        /// <summary>
        /// Only the recipe part of the copy is reset, and the catalyst ID is kept.
        /// </summary>
        void ClearCopiedRecipe()
        {
            _copiedRecipeID = "";
            _copiedRecipeOperation = RecipePasteOperation.None;
            _copiedCrafterKind = CrafterKind.Undefined;
        }

        /// <summary>
        /// インベントリ同期<br/>
        /// コピー対象がもう存在しなかったら戻ってくる
        /// </summary>
        bool ChangeIndex(string catalystID)
        {
            int count = _inventoryDB.StoragedItems.Count;
            for (int i = 0; i < count; i++)
            {
                (string itemID, int itemNumber) = _inventoryDB.StoragedItems[i]; //現在のインデックスからID、数取得
                if (itemID == catalystID && itemNumber > 0)
                {
                    _playerCellIndex.SetCurrent(i); //インデックス設定(変更)
                    _inventoryWindow.SyncIndex();
                    return true;
                }
            }
            return false;
        }
    }
}
