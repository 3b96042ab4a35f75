/*
 * EquipActionHandler links the item selected in the player's inventory to cursor display and map
 * actions. When the selected cell moves or its item changes, it resolves an equip through
 * EquipTypeService, or uses the transporter-exit equip while put-exit mode is active. It then
 * rebuilds the preview and recomputes the cursor from CursorHitChecker's hit. Main, paste and hold
 * actions refresh the target for summon catalysts, ask EquipActionExecutionPolicy whether to run,
 * and await the equip's action while a running flag is set. These paths share one voice-gesture
 * state that limits the summon voice per gesture and plays a drag voice on the fifth fam
 * placement. Most entry points return early until InitializeAsync has finished.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Items.Inventory;
using Map.MapObjects.Mono;
using Map.MapObjects.PureClass;
using Fams.EditIfFamAdd;
using UI.Cursor;
using R3;
using UI.Cursor.Preview;
using Input.PlayerAction;
using Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts;
using Sounds;
using Items.Equip.EditIfEquipsAdd.Equips;
using Items.Tag;

namespace Items.Equip
{
    /// <summary>
    /// ユーザーアクション処理クラス
    /// </summary>
    public class EquipActionHandler : IDisposable
    {
        #region Fields

        /// <summary>
        /// Resolves item IDs to equips. Its wand-skill predicate is false while the sleep
        /// controller reports sleeping or woke this frame.
        /// </summary>
        private readonly EquipTypeService _equipTypeService;
        private readonly CursorViewSwitcher _cursorViewSwitcher;
        private readonly InventoryDB _playerInventoryDB;
        private readonly InventoryIndex _playerIndex;

        // Equip
        private IEquip _iEquip;
        /// <summary>
        /// Used in place of the selected item's equip while put-exit mode is active. It is fetched
        /// once in InitializeAsync, which throws if the fetch does not give a
        /// TransporterExitCatalystEquip.
        /// </summary>
        private TransporterExitCatalystEquip _putExitEquip;
        /// <summary>
        /// Last state from the equip's SetCursorState, or Default after SetNoTargetCursorState.
        /// ShouldShowTileMask reads its showPreview flag.
        /// </summary>
        private CursorState _cursorState;

        // Manual UI
        private readonly UI.ManualUI.ManualUIManager _manualUIManager;
        private readonly UI.OverlayPutExitMode _overlayPutExitMode;

        // UI systems
        private readonly CursorHitChecker _cursorHitChecker;
        private readonly Map.PlacerHelpers.TransporterSummonProcessor _transporterSummonProcessor;
        /// <summary>
        /// Replaced in RefreshCursorState for equips that implement ICreatePutPreview. The snapper
        /// reads it through a lambda, so it sees the value current at each call.
        /// </summary>
        private GameObject _previewInstance;
        private readonly PutPreviewSnapper _putPreviewSnapper;
        private readonly PutPreviewUpdater _putPreviewUpdater;
        private readonly TileMaskPreviewOperator _tileMaskPreviewOperator;

        // Action state
        private bool _canUse;
        /// <summary>
        /// True for the whole await of a main or paste action. It is passed to the execution policy
        /// and checked by OnSwitchModePerformed.
        /// </summary>
        private bool _isMainActionRunning;
        /// <summary>
        /// True for the whole await of a hold action. It is passed to the hold policy and checked
        /// by OnSwitchModePerformed.
        /// </summary>
        private bool _isHoldActionRunning;
        /// <summary>
        /// True between BeginSummonVoiceGesture and EndSummonVoiceGesture. Outside a gesture, every
        /// enabled summon plays its voice.
        /// </summary>
        private bool _isSummonVoiceGestureActive;
        /// <summary>
        /// Set by the first summon voice inside a gesture, so later summons in that gesture stay
        /// silent.
        /// </summary>
        private bool _hasPlayedSummonVoiceInGesture;
        /// <summary>
        /// Set once the drag voice has played, so it plays at most once per gesture.
        /// </summary>
        private bool _hasPlayedSummonDragVoiceInGesture;
        /// <summary>
        /// FamObject placements counted in the current gesture. Reaching 5 triggers the drag voice.
        /// </summary>
        private int _summonVoiceGesturePlacedCount;

        // Input
        private readonly RotateAbleInput _rotateAbleInput;

        // ライフサイクル管理
        private bool _isInitialized = false;
        /// <summary>
        /// Lets Dispose run its unsubscriptions only once.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Cancels wand casting when sleep starts. It is disposed in Dispose.
        /// </summary>
        private readonly IDisposable _sleepSubscription;

        /// <summary>
        /// Exposes the hit checker that the snapper and tile mask operator also read.
        /// </summary>
        public CursorHitChecker GetCursorHitChecker()
        {
            return _cursorHitChecker;
        }

        #endregion

        public EquipActionHandler(
            PutPreviewManager putPreviewManager, CursorViewSwitcher switcher, Items.Inventory.InventoryManager playerInventory,
            Map.GridManager gridManager, UI.SelectableWindow.Managers.InventoryUIManager uiManager,
            UI.ManualUI.ManualUIManager manualUIManager,
            GameState.SleepController sleepController,
            UI.OverlayPutExitMode overlayPutExitMode)
        {
            // _canUse follows the inventory window's selection and gates the exit range view, main
            // and hold actions, and mode switching. This subscription is tied to
            // GameStateManager.Instance, not to Dispose.
            playerInventory.GetWindow().IsSelected
                .Subscribe(isSelected => _canUse = isSelected)
                .AddTo(GameState.GameStateManager.Instance);

            _equipTypeService = new
                EquipTypeService(playerInventory, gridManager, uiManager,
                () => !sleepController.IsSleepingOrWokeThisFrame);
            _cursorViewSwitcher = switcher;
            _playerInventoryDB = playerInventory.GetDB();
            _playerIndex = playerInventory.GetIndex();

            _cursorHitChecker = new CursorHitChecker(gridManager);
            // Throws before Initialize is called when no overlay is given.
            _overlayPutExitMode = overlayPutExitMode ?? throw new ArgumentNullException(nameof(overlayPutExitMode));
            _overlayPutExitMode.Initialize();
            _transporterSummonProcessor = gridManager.MapObjectPlacer.TransporterSummonProcessor;
            // This handler and the switch-mode handler below are both removed in Dispose.
            _transporterSummonProcessor.PutExitModeChanged += OnPutExitModeChanged;
            PlayerMapInteractionInputRouter.Instance.SwitchModePerformed += OnSwitchModePerformed;
            // One updater on a new GameObject is shared by the snapper, the tile mask operator and
            // RefreshCursorState.
            PutPreviewUpdater putPreviewUpdater = new GameObject("PutPreviewUpdater").AddComponent<PutPreviewUpdater>();
            // Receives lambdas instead of values so it reads the preview and equip that
            // RefreshCursorState swaps in later.
            _putPreviewSnapper = new PutPreviewSnapper
            (
                putPreviewManager,
                () => _previewInstance,
                () => _iEquip,
                _cursorHitChecker,
                gridManager,
                putPreviewUpdater
            );
            _putPreviewUpdater = putPreviewUpdater;
            // ShouldShowTileMask is passed as a delegate, so the operator asks it each time
            // instead of caching a value.
            _tileMaskPreviewOperator = new TileMaskPreviewOperator
            (
                putPreviewUpdater,
                _cursorHitChecker,
                gridManager,
                ShouldShowTileMask
            );
            // UpdateCursorSet is the callback. It does nothing until InitializeAsync completes.
            _rotateAbleInput = new RotateAbleInput(putPreviewManager, UpdateCursorSet);
            _rotateAbleInput.SubscribeRotation();
            _manualUIManager = manualUIManager;
            manualUIManager.SetWandSkillExecutor(gridManager.WandSkillExecutor);
            // Any wand casting in progress is cancelled when sleep begins.
            _sleepSubscription = sleepController.SleepStarting
                .Subscribe(_ => CancelWandSkillCasting());
        }

        public async UniTask InitializeAsync(CancellationToken ct)
        {
            // A repeat call does not re-fetch or subscribe twice.
            if (_isInitialized) return;

            ct.ThrowIfCancellationRequested(); // 初期化開始前のチェック

            // The tag-to-catalyst map must be built first, because FetchIEquip throws for summon
            // catalysts until then.
            await _equipTypeService.InitializeAsync(ct); // サービスの初期化を待ち、キャンセルチェック

            _putExitEquip = _equipTypeService.FetchIEquip("Summon-TransporterExit") as TransporterExitCatalystEquip;
            if (_putExitEquip == null)
                throw new InvalidOperationException("TransporterExitCatalystEquip is not initialized.");

            // Cell events are observed only from here on, so no equip is resolved before
            // initialization.
            SubscribeCellID();
            // Set last, so a throw above leaves the handler inert and a later call retries the
            // whole setup.
            _isInitialized = true;
        }

        /// <summary>
        /// Recomputes the cursor from this frame's hit. With no target it shows the default cursor.
        /// On an occupied cell it shows the manipulator effect, or the equip's cursor for a summon
        /// catalyst that cannot interrupt. On an empty cell it shows the equip's own cursor.
        /// </summary>
        public void UpdateCursorSet()
        {
            // 初期化チェック
            if (!_isInitialized) return;

            // The hit is refreshed first so every check below uses this call's result from the
            // active camera.
            _cursorHitChecker.UpdateHit(UI.CameraManager.Instance.ActiveCamera);
            // The rotate target is cleared on every call and set again below only for an occupied
            // IRotateAble target.
            _rotateAbleInput.ResetRotateObject();
            // The last exit's range is shown only when all five hold: window selected, a grid hit,
            // not paused, a transporter catalyst equipped, and the connect modifier pressed.
            _transporterSummonProcessor.UpdateLastExitRangeView
            (
                _canUse &&
                _cursorHitChecker.HitChildGrid != null &&
                !GameState.ZALRALIATimeScale.IsPausing() &&
                _iEquip is TransporterCatalystEquip &&
                PlacementModifierInput.IsConnectToLastTransporterExitPressed()
            );
            // 配置修飾入力の状態を更新
            if (_iEquip is SummonCatalystEquip adjustablePutEquip) adjustablePutEquip.UpdatePlacementModifiers();

            // ターゲットがない場合は即座にリターン
            if (_cursorHitChecker.HitChildGrid == null)
            {
                // Having no hit grid at all also clears the tile mask and interactable state.
                SetNoTargetCursorState();
                return;
            }

            Map.ChildGrid targetChildGrid = _cursorHitChecker.GetTargetChildGrid();
            if (targetChildGrid == null)
            {
                // A hit grid can still fail to resolve to a target child grid. That case is
                // handled the same way.
                SetNoTargetCursorState();
                return;
            }

            // 占有状態確認
            bool willOccupy = _cursorHitChecker.IsHitGridOccupied();

            // 召喚カタリストの場合は召喚による割り込み可否で判定する
            bool willOrbit = _iEquip is SummonCatalystEquip summonEquip
                ? _cursorHitChecker.WillSummonInterrupt(summonEquip.GetFamType())
                : willOccupy;

            // マップオブジェクトの情報を取得
            MapObject targetMapObject = _cursorHitChecker.GetTargetMapObject();

            // Craft / Rotate 操作可否
            bool canInteractContextually = targetMapObject is ICraftAble;
            _cursorViewSwitcher.SetInteractable(canInteractContextually);

            // 占有状態による処理分岐
            if (willOccupy)
            {
                // 召喚で割り込めない場合は通常のカーソル表示
                if (!willOrbit)
                {
                    // Example: a non-conveyor summon catalyst over an occupied cell it cannot
                    // interrupt hides the manipulator and uses its own cursor, skipping rotation.
                    // For non-summon equips willOrbit equals willOccupy, so they never enter this
                    // branch.
                    if (_iEquip is not ConveyorRootCatalystEquip &&
                        _iEquip is SummonCatalystEquip)
                    {
                        _cursorViewSwitcher.ManipulatorEffect.gameObject.SetActive(false);
                        CursorSet();
                        return;
                    }
                }

                // IsVacuum returns false, so this block runs for every occupied target reaching
                // here.
                if (!IsVacuum())
                {
                    _cursorViewSwitcher.CursorReset();
                    _cursorViewSwitcher.ManipulatorEffect.gameObject.SetActive(true);

                    // The manipulator is placed at the target cell's world position after the
                    // cursor is reset.
                    Vector3 targetWorldPos = targetChildGrid.WorldPosition;
                    _cursorViewSwitcher.ManipulatorEffect.SetPosition(targetWorldPos);
                }

                // 回転可能なMapObjectをチェック
                if (targetMapObject is IRotateAble rotateAble)
                {
                    _rotateAbleInput.SetRotateObject(rotateAble);
                    _cursorViewSwitcher.ManipulatorEffect.ShowRotateArrow(true);
                }
                else
                {
                    _cursorViewSwitcher.ManipulatorEffect.ShowRotateArrow(false);
                }

                // Occupied targets return here without calling CursorSet.
                return;
            }

            // 未占有の場合
            _cursorViewSwitcher.ManipulatorEffect.gameObject.SetActive(false);

            // Without an equip, the cursor view is left with whatever state it last received.
            if (_iEquip == null)
            {
                return;
            }

            CursorSet();
        }

        /// <summary>
        /// Resets to Default and clears the tile mask, so neither the showPreview flag nor the mask
        /// carries over from the previous target.
        /// </summary>
        private void SetNoTargetCursorState()
        {
            _cursorState = CursorState.Default;
            _tileMaskPreviewOperator.Clear();
            _cursorViewSwitcher.SetInteractable(false);

            // Uses Unity's implicit bool, which is false for a destroyed or unassigned effect.
            if (_cursorViewSwitcher.ManipulatorEffect)
                _cursorViewSwitcher.ManipulatorEffect.gameObject.SetActive(false);
            _cursorViewSwitcher.UpdateCursorSet(_cursorState);
        }

        public bool IsVacuum()
        {
            // Returns false for every call.
            return false;
        }

        /// <summary>
        /// True only when initialized, holding a wand, and the wand itself consumed the cancel.
        /// </summary>
        public bool TryConsumeCastingCancelAction()
        {
            if (!_isInitialized) return false;
            return _iEquip is WandEquip wand && wand.TryConsumeCastingCancelAction();
        }

        /// <summary>
        /// Called on sleep start. For any other equip it does nothing.
        /// </summary>
        private void CancelWandSkillCasting()
        {
            if (_iEquip is WandEquip wand)
                wand.PerformHoldCancelAction();
        }

        /// <summary>
        /// Clears all per-gesture voice state. OnMainAction calls it after a performed press passes
        /// its checks.
        /// </summary>
        public void BeginSummonVoiceGesture()
        {
            _isSummonVoiceGestureActive = true;
            _hasPlayedSummonVoiceInGesture = false;
            _hasPlayedSummonDragVoiceInGesture = false;
            _summonVoiceGesturePlacedCount = 0;
        }

        /// <summary>
        /// Called from OnHoldCancel and clears the same state as BeginSummonVoiceGesture.
        /// </summary>
        public void EndSummonVoiceGesture()
        {
            _isSummonVoiceGestureActive = false;
            _hasPlayedSummonVoiceInGesture = false;
            _hasPlayedSummonDragVoiceInGesture = false;
            _summonVoiceGesturePlacedCount = 0;
        }

        /// <summary>
        /// True only for a preview-creating equip whose preview is active in the hierarchy, and
        /// then only if the last cursor state asked for a preview.
        /// </summary>
        public bool ShouldShowTileMask()
        {
            if (!_isInitialized) return false;

            if (_iEquip is ICreatePutPreview)
            {
                if (_previewInstance != null && _previewInstance.activeInHierarchy)
                {
                    return _cursorState.showPreview;
                }
            }

            return false;
        }

        /// <summary>
        /// A Performed phase starts voice and placement gestures and fires the action without
        /// awaiting it. It returns true only in that case. Released runs the hold-end path and
        /// returns false.
        /// </summary>
        public bool OnMainAction(UI.Interaction.UIOperationRequest context)
        {
            if (!_isInitialized) return false;
            if (_iEquip == null) return false;

            if (context.Phase == UI.Interaction.UIOperationPhase.Performed)
            {
                if (!TryPrepareMainAction())
                    return false;

                // The gesture begins only after the checks pass, so a refused press leaves the
                // previous gesture state unchanged.
                BeginSummonVoiceGesture();
                if (_iEquip is SummonCatalystEquip summonEquip)
                    summonEquip.BeginPlacementGesture();

                // Fire-and-forget. Exceptions are logged inside ExecutePreparedMainActionAsync
                // instead of surfacing here.
                ExecutePreparedMainActionAsync().Forget();
                return true;
            }

            // 長押しリリース時にホールド終了アクションを実行
            if (context.Phase == UI.Interaction.UIOperationPhase.Released)
            {
                OnHoldRelease();
            }

            return false;
        }

        /// <summary>
        /// メインアクションを実行する（完了を待たない）
        /// </summary>
        public void ExecuteMainAction()
        {
            // Unlike OnMainAction, this starts neither a voice gesture nor a placement gesture.
            if (!TryPrepareMainAction())
                return;

            ExecutePreparedMainActionAsync().Forget();
        }

        /// <summary>
        /// メインアクションを非同期で実行する（完了を待つバージョン）
        /// </summary>
        public async UniTask<MapObject> ExecuteMainActionAsync()
        {
            if (!TryPrepareMainAction())
                return null;

            return await ExecutePreparedMainActionAsync();
        }

        /// <summary>
        /// Shared body of main actions. Exceptions are logged and returned as null, and the running
        /// flag is cleared in finally even on failure.
        /// </summary>
        private async UniTask<MapObject> ExecutePreparedMainActionAsync()
        {
            _isMainActionRunning = true;
            try
            {
                // Registered before each run, so the summon strategy reports enabled summons to
                // this handler's voice method.
                EnsureSummonVoiceCallback();
                // The direction is synced before PerformAction so placement uses the latest
                // modifier state.
                SynchronizePlacementDirectionBeforeAction();
                var mapObject = await _iEquip.PerformAction();
                // A null or non-FamObject result does not count toward the drag voice.
                RegisterSummonPlacement(mapObject);
                return mapObject;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
            finally
            {
                _isMainActionRunning = false;
            }
        }

        public bool IsPastePlacementGestureActive =>
            _iEquip is SummonCatalystEquip summonEquip && summonEquip.IsPastePlacementGestureActive;

        /// <summary>
        /// Returns the summon equip's gesture handle, or null for any other equip. Callers must
        /// handle null.
        /// </summary>
        public IDisposable BeginPastePlacementGesture()
        {
            RefreshCurrentTargetBeforeAction();
            return _iEquip is SummonCatalystEquip summonEquip
                ? summonEquip.BeginPastePlacementGesture()
                : null;
        }

        /// <summary>
        /// Paste uses the paste policy, which weighs world-input blocking and pause instead of
        /// _canUse. It shares _isMainActionRunning, so paste and main actions exclude each other.
        /// Conveyor root catalysts use their own paste action without a direction sync.
        /// </summary>
        public async UniTask<MapObject> ExecutePasteActionAsync()
        {
            RefreshCurrentTargetBeforeAction();
            if (!CanExecutePasteAction())
                return null;

            _isMainActionRunning = true;
            try
            {
                EnsureSummonVoiceCallback();
                MapObject mapObject;
                if (_iEquip is ConveyorRootCatalystEquip conveyorRoot)
                {
                    mapObject = await conveyorRoot.PerformPasteAction();
                }
                else
                {
                    SynchronizePlacementDirectionBeforeAction();
                    mapObject = await _iEquip.PerformAction();
                }
                RegisterSummonPlacement(mapObject);
                return mapObject;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
            finally
            {
                _isMainActionRunning = false;
            }
        }

        private bool CanExecuteMainAction()
        {
            // Usability counts as false when no equip is held.
            return EquipActionExecutionPolicy.CanExecuteMain(
                _isInitialized,
                _iEquip != null,
                _iEquip?.IsUsable() ?? false,
                HasRequiredCurrentTarget(),
                _canUse,
                _isMainActionRunning
            );
        }

        private bool CanExecutePasteAction()
        {
            return EquipActionExecutionPolicy.CanExecutePaste(
                _isInitialized,
                _iEquip != null,
                _iEquip?.IsUsable() ?? false,
                HasRequiredCurrentTarget(),
                GameplayWorldInputPolicy.IsBlocked,
                GameState.ZALRALIATimeScale.IsPausing(),
                _isMainActionRunning
            );
        }

        private bool TryPrepareMainAction()
        {
            // The target is refreshed first so HasRequiredCurrentTarget sees the current hit.
            RefreshCurrentTargetBeforeAction();
            return CanExecuteMainAction();
        }

        private void SynchronizePlacementDirectionBeforeAction()
        {
            // Conveyor root catalysts and non-summon equips skip the direction sync.
            if (_iEquip is not SummonCatalystEquip summonEquip || _iEquip is ConveyorRootCatalystEquip)
                return;

            summonEquip.UpdatePlacementModifiers();
            _putPreviewSnapper.SynchronizeDirectionBeforePlacement();
        }

        private void RefreshCurrentTargetBeforeAction()
        {
            // Only summon catalysts need a fresh hit before acting.
            if (_iEquip is not SummonCatalystEquip) return;
            UpdateCursorSet();
        }

        private bool CanExecuteHoldAction()
        {
            // Holds are refused during a paste gesture. Unlike main actions, the target is not
            // refreshed first.
            if (IsPastePlacementGestureActive)
                return false;

            return EquipActionExecutionPolicy.CanExecuteHold(
                _isInitialized,
                _iEquip != null,
                _iEquip?.IsUsable() ?? false,
                HasRequiredCurrentTarget(),
                _canUse,
                _isHoldActionRunning
            );
        }

        private bool HasRequiredCurrentTarget()
        {
            // Example: a wand with nothing under the cursor passes, while a summon catalyst needs
            // a hit grid.
            return _iEquip is not SummonCatalystEquip || _cursorHitChecker?.HitChildGrid != null;
        }

        /// <summary>
        /// ホールドアクションを実行する
        /// </summary>
        public void OnHoldAction(float holdCounter)
        {
            if (!CanExecuteHoldAction())
                return;

            ExecuteHoldActionAsync(holdCounter).Forget();
        }

        /// <summary>
        /// Runs as UniTaskVoid. Exceptions are logged and the running flag is cleared in finally.
        /// </summary>
        private async UniTaskVoid ExecuteHoldActionAsync(float holdCounter)
        {
            _isHoldActionRunning = true;
            try
            {
                EnsureSummonVoiceCallback();
                SynchronizePlacementDirectionBeforeAction();
                var mapObject = await _iEquip.PerformHoldAction(holdCounter);
                RegisterSummonPlacement(mapObject);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            finally
            {
                _isHoldActionRunning = false;
            }
        }

        /// <summary>
        /// ホールドアクションをリリースする（長押し終了時）
        /// </summary>
        private void OnHoldRelease()
        {
            if (IsPastePlacementGestureActive)
                return;

            _iEquip?.PerformHoldEndAction();
            if (_iEquip is SummonCatalystEquip summonEquip)
                summonEquip.EndPlacementGesture();
        }

        public void CancelHoldAction()
        {
            // The exit range view is hidden even when the unforced cancel below is skipped by an
            // active paste gesture.
            _transporterSummonProcessor.HideLastExitRangeView();
            OnHoldCancel(false);
        }

        /// <summary>
        /// ホールドアクションをキャンセルする（入力キー解除時）
        /// </summary>
        private void OnHoldCancel(bool force = false)
        {
            if (!force && IsPastePlacementGestureActive)
                return;

            _iEquip?.PerformHoldCancelAction();
            if (_iEquip is SummonCatalystEquip summonEquip)
                summonEquip.EndPlacementGesture();
            EndSummonVoiceGesture();
        }

        /// <summary>
        /// Outside a gesture every call plays the voice. Inside one, only the first call plays, and
        /// later ones return until the gesture is reset.
        /// </summary>
        private void PlaySummonVoiceOnEnabled(FamType famType)
        {
            if (!_isSummonVoiceGestureActive)
            {
                FamObjectVoicePlayer.PlaySummon(famType);
                return;
            }

            if (_hasPlayedSummonVoiceInGesture)
                return;

            FamObjectVoicePlayer.PlaySummon(famType);
            _hasPlayedSummonVoiceInGesture = true;
        }

        private void EnsureSummonVoiceCallback()
        {
            if (_iEquip is not SummonCatalystEquip summonEquip)
                return;

            // Points the summon strategy's enabled callback at this handler. It is called on each
            // refresh and before each action.
            summonEquip.summonStrategyDistributor.SetSummonEnabledCallback(PlaySummonVoiceOnEnabled);
        }

        /// <summary>
        /// Example: during one gesture the fifth FamObject placement plays the drag voice. The
        /// sixth and later placements play nothing until a new gesture resets the flags.
        /// </summary>
        private void RegisterSummonPlacement(MapObject mapObject)
        {
            if (mapObject is not FamObject)
                return;

            if (!_isSummonVoiceGestureActive)
                return;

            _summonVoiceGesturePlacedCount++;
            if (_hasPlayedSummonDragVoiceInGesture || _summonVoiceGesturePlacedCount < 5)
                return;

            FamObjectVoicePlayer.PlaySummonDrag();
            _hasPlayedSummonDragVoiceInGesture = true;
        }

        /// <summary>
        /// Callers ensure _iEquip is non-null. The result is stored so ShouldShowTileMask can read
        /// it.
        /// </summary>
        private void CursorSet()
        {
            var currentItemID = _playerIndex.GetCurrentItemID();
            _cursorState = _iEquip.SetCursorState(currentItemID, _cursorHitChecker);
            _cursorViewSwitcher.UpdateCursorSet(_cursorState);
        }

        private void SubscribeCellID()
        {
            // セル変更時にのみ preview を再生成
            _playerInventoryDB.OnCellChanged
                .Where(x => x.CellId == _playerIndex.GetCurrentSelectedID() && x.NewItemID != x.OldItemID)
                .Subscribe(x => { OnCellIDChanged(x.CellId); })
                .AddTo(GameState.GameStateManager.Instance);

            // Moving the selection emits the new cell ID, which triggers the same refresh.
            _playerIndex.onMove
                .Subscribe(OnCellIDChanged)
                .AddTo(GameState.GameStateManager.Instance);
        }

        private void OnCellIDChanged(int newCellID)
        {
            // The manual view is updated before the equip is swapped.
            _manualUIManager.UpdateView(_playerInventoryDB.ItemID(newCellID));

            RefreshCursorState(newCellID);
        }

        private void OnSwitchModePerformed(UI.Interaction.UIOperationRequest _)
        {
            // Ignored while tips block input, before initialization, when the window is not
            // selected, or during pause.
            if (UI.Tips.TipsInputPolicy.IsBlocked) return;
            if (!_isInitialized || !_canUse || GameState.ZALRALIATimeScale.IsPausing())
                return;

            // 手が塞がってる時は処理を行わない
            if (_isMainActionRunning || _isHoldActionRunning) return;

            // Acts as a toggle: an active put-exit mode is cancelled here. Otherwise the mode is
            // entered only if the current item resolves to a TransporterCatalystEquip.
            if (_transporterSummonProcessor.IsPutExitModeActive)
            {
                _transporterSummonProcessor.CancelPutExitMode();
                return;
            }

            string itemID = _playerIndex.GetCurrentItemID();
            if (_equipTypeService.FetchIEquip(itemID) is not TransporterCatalystEquip) return;

            _transporterSummonProcessor.EnterStandalonePutExitMode();
        }

        private void OnPutExitModeChanged(Map.PlacerHelpers.TransporterSummonProcessor.PutExitModeState mode)
        {
            // The overlay follows the mode even before initialization. The cursor refresh waits
            // for it.
            if (!_overlayPutExitMode) return;

            _overlayPutExitMode.SetVisible(mode != Map.PlacerHelpers.TransporterSummonProcessor.PutExitModeState.Inactive);

            if (!_isInitialized) return;

            // Entering or leaving the mode swaps _iEquip through a full refresh.
            RefreshCursorState(_playerIndex.GetCurrentSelectedID());
        }

        private void RefreshCursorState(int refreshCellID)
        {
            // Everything below up to the fetch tears down the old equip's state. The forced
            // OnHoldCancel must act on the old equip before it is replaced.
            PlayerMapInteractionInputRouter.Instance.InvalidateEquipmentContext();
            _rotateAbleInput.ResetRotateObject();
            _transporterSummonProcessor.HideLastExitRangeView();
            OnHoldCancel(true); // 装備解除時にホールドアクションをキャンセル
            _cursorHitChecker.ClearAdjustedChildGridGlobalAddress();

            _tileMaskPreviewOperator.Clear();
            _putPreviewSnapper.InvalidateTarget();

            string prefabID = _playerInventoryDB.ItemID(refreshCellID);
            // In put-exit mode the selected item is ignored in favour of the exit equip.
            _iEquip = _transporterSummonProcessor.IsPutExitModeActive ? _putExitEquip : _equipTypeService.FetchIEquip(prefabID);

            // An item ID of "None" resets the cursor, but only outside put-exit mode.
            if (!_transporterSummonProcessor.IsPutExitModeActive && prefabID == "None")
            {
                _cursorViewSwitcher?.CursorReset();
            }

            EnsureSummonVoiceCallback();

            if (_iEquip is ICreatePutPreview createPutPreview)
            {
                var prefab = createPutPreview.GetPreviewPrefab();

                // 召喚カタリストの場合は特別な処理を行う
                if (_iEquip is SummonCatalystEquip summonCatalyst)
                {
                    FamType famType = summonCatalyst.GetFamType();
                    _previewInstance = _cursorViewSwitcher?.CreateFamPreview(prefab, famType);
                }
                else
                {
                    _previewInstance = _cursorViewSwitcher?.CreatePreviewInstance(prefab);
                }
            }

            // The cursor is recomputed with the new equip before the previews are updated.
            UpdateCursorSet();

            _putPreviewUpdater.UpdatePreviews();
        }

        public void Dispose()
        {
            // Removes event handlers and the rotation subscription once. Subscriptions added with
            // AddTo stay tied to GameStateManager.Instance.
            if (_isDisposed) return;
            _isDisposed = true;

            _equipTypeService.Dispose();
            _sleepSubscription?.Dispose();
            PlayerMapInteractionInputRouter.Instance.SwitchModePerformed -= OnSwitchModePerformed;
            _transporterSummonProcessor.PutExitModeChanged -= OnPutExitModeChanged;
            if (_overlayPutExitMode)
                _overlayPutExitMode.SetVisible(false);

            _rotateAbleInput.ResetRotateObject();
            _rotateAbleInput.UnsubscribeRotation();
        }
    }
}
