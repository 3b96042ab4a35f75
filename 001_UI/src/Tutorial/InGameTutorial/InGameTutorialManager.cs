/*
 * Runs the in-game tutorial as a per-frame state machine over a sequence of missions.
 * InitializeAsync sets up the mission UI in tutorial mode and otherwise destroys the tutorial
 * objects. SubscribeEvents stores the grid, quest and delivery references and wires the mission
 * observer. TutorialStart resets progress and enters Standby. Each Update feeds progress into
 * _taskClearFlags, marks cleared mission cells and enables the complete button once all are done.
 * The stamp animation passed to the mission UI then finishes, and after an afterglow the sequence
 * advances, with ChangeSequence rebuilding flags, position trackers and queued item handouts for
 * the next mission.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using Items.Delivery;
using Items.Equip;
using Items.Orders;
using Items.ValueCountSettings;
using Map;
using UI.PositionTrackerUIs;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Object = UnityEngine.Object;


namespace Tutorial.InGameTutorial
{
    public class InGameTutorialManager : MonoBehaviour, IPauseSource, IOnWin
    {
        [SerializeField] TutorialMissionObserver _tutorialMissionObserver;
        [SerializeField] Image _taskClearStampImage;
        [SerializeField] Transform _taskClearStampTarget;
        [SerializeField] Scene.Initializer.InGameSceneInitializer _inGameSceneInitializer;
        [SerializeField] TutorialMissionUIController _tutorialMissionUIController;
        /// <summary>
        /// Radius on the XZ plane around _centerPosition within which the move task of Mission_0
        /// counts as cleared.
        /// </summary>
        [SerializeField] float _taskClearRangeMove;
        [SerializeField] Transform _momokoObject;
        [SerializeField] OrderManager _orderManager;
        [SerializeField] TutorialWelcomeUIController _welcomeUIController;
        [SerializeField] UI.LandPurchaseUI.LandPurchaseUIManager _landPurchaseUIManager;
        [SerializeField] CanvasGroup _canvasGroupTimerUI;

        /// <summary>
        /// Seconds of unscaled time to wait after the stamp animation completes before Update
        /// advances to the next sequence.
        /// </summary>
        private const float StampAnimationAfterglow = 2.0f;
        /// <summary>
        /// Minimum unscaled seconds between item deposits. Handing out 4 workers one per step
        /// therefore takes about 0.2 seconds before the Wait state begins.
        /// </summary>
        private const float ItemDistributionInterval = 0.05f;
        private const float AfterItemDistributionTime = 2.0f;
        private const float TimerUiFadeDuration = 0.3f;
        private const int WorkerDistributionNum = 4;
        /// <summary>
        /// Also the clamp ceiling in AddPutWorkerCount, so the equality test in TaskClearCheck is
        /// reached and stays true after extra placements.
        /// </summary>
        private const int RequirePutWorkerCount = 4;
        private const int PutWorkerMissionIndex = 0;
        private const int FirstConveyorDistributionNum = 20;
        private const int CollectIronOreMissionIndex = 0;
        /// <summary>
        /// Clamp ceiling for AddCollectedIronOreCount and the exact count Mission_2 compares
        /// against; it is also handed to the observer in SubscribeEvents.
        /// </summary>
        private const int RequireDeliveryIronOreCount = 50;
        private const int SecondConveyorDistributionNum = 100;
        private const int FastConveyorDistributionNum = 20;
        /// <summary>
        /// WorkerSpeedMissionIndex, ChemicalSaleMissionIndex and FuelSaleMissionIndex pick the
        /// mission cell that UpdateMissionText writes a live count into.
        /// </summary>
        private const int WorkerSpeedMissionIndex = 2;
        private const int FastConveyorRewardNum = 30;
        private const int ChemicalSaleMissionIndex = 0;
        private const int FuelSaleMissionIndex = 1;
        private const int RequireResourceSaleCount = 100;
        private const int CrafterDistributionNum = 2;
        private const int CopySmelterDistributionNum = 2;
        private const int SmelterDistributionNum = 1;

        /// <summary>
        /// One flag per mission cell of the current sequence, rebuilt by CreateTaskFlags on each
        /// sequence change. TaskClearCheck indexes it directly, so its length must match the layout
        /// each case assumes.
        /// </summary>
        private List<bool> _taskClearFlags = new();
        /// <summary>
        /// Groups the map objects that have position trackers, so a single group can be dropped
        /// when its task clears while ChangeSequence drops every group.
        /// </summary>
        private readonly Dictionary<InGameTutorialManager.TutorialTrackerGroup, List<Map.MapObjects.PureClass.MapObject>> _trackedMapObjects = new();
        private static readonly UI.Tips.InGameTipRequest ORDER_UNLOCK_TIP = UI.Tips.InGameTipRequest.FromTipsId("OrderUnlock", null, "InGameMission3_hint_sprite_p1");
        private static readonly UI.Tips.InGameTipRequest LAND_PURCHASE_TIP = UI.Tips.InGameTipRequest.FromTipsId("LandPurchase", null, "InGameMission3_hint_sprite_p2");
        /// <summary>
        /// Unlocked when Mission_3 starts and then drives UpdateFeatureTips on every frame,
        /// including after the tutorial ends.
        /// </summary>
        private readonly TutorialFeatureTipState _featureTipState = new();
        public TutorialCraftMissionProgress CraftMission { get; } = new();
        private readonly TutorialPortalMissionProgress _portalMission = new();
        private readonly TutorialResourceSaleCounter _resourceSaleCounter = new(RequireResourceSaleCount);

        private bool _isPlayInGameTutorial = false;
        /// <summary>
        /// Set only in tutorial mode; while false, Update does nothing at all.
        /// </summary>
        private bool _isCompleteInitialize = false;
        private TutorialSequence _tutorialSequence = TutorialSequence.None;
        private TaskClearAnimState _taskClearAnimState = TaskClearAnimState.None;
        private AddInitItemState _addInitItemState = AddInitItemState.None;
        /// <summary>
        /// Shared unscaled timer, reset on each sequence change, each stamp completion and each
        /// distribution step. Because the afterglow check and UpdateAddInitItems both read it, a
        /// distribution still in progress keeps pushing back the afterglow.
        /// </summary>
        private float _elapsedTime = 0;

        int _distributionsCount = 0;

        /// <summary>
        /// Set in SubscribeEvents to the world centre of the parent grid at (0, 0), and replaced by
        /// SetDeliveryPosition when that is called.
        /// </summary>
        Vector3 _centerPosition;
        ResourceTagsRecorder _tagsRecorder;
        GridManager _gridManager;
        bool _isTimerStart = false;
        /// <summary>
        /// True in every build except exhibition: the timer UI stays hidden until End and
        /// ShouldProgressGameTimer stays false.
        /// </summary>
        bool _usesDeferredTimer;
        Input.PlayerAction.CopyPasteInputManager _copyPasteInputManager;

        bool _isInitTutorialShow;
        bool _isClearMove = false;
        bool _isClearTimeAcceleration = false;
        bool _isClearPause = false;
        int _putWorkerCount = 0;
        bool _isClearVacuum = false;
        int _collectedIronOreCount = 0;
        bool _isClearOrder = false;
        Map.MapObjects.PureClass.UniqueObjects.QuestPortalObject _workerSpeedPortal;
        /// <summary>
        /// Both scales are captured in InitializeAsync so each stamp replay and completion can
        /// restore them.
        /// </summary>
        Vector3 _defaultStampScale;
        Vector3 _defaultTargetScale;

        public void SetPlayInGameTutorialFlag(bool flag) => _isPlayInGameTutorial = flag;
        public bool GetPlayInGameTutorialFlag() => _isPlayInGameTutorial;
        /// <summary>
        /// True both before TutorialStart (None) and after the last mission (End);
        /// CanProgressGameProgress reuses it.
        /// </summary>
        public bool IsTutorialEnd => _tutorialSequence is TutorialSequence.None or TutorialSequence.End;
        public bool IsTimerStart => _isTimerStart;
        public bool IsMission3Active => _tutorialSequence == TutorialSequence.Mission_3;
        public bool IsMission4Active => _tutorialSequence == TutorialSequence.Mission_4;
        /// <summary>
        /// Even after Mission_0 sets _isTimerStart, this stays false in deferred-timer builds.
        /// </summary>
        public bool ShouldProgressGameTimer => !_usesDeferredTimer && _isTimerStart;
        public bool CanProgressGameProgress => IsTutorialEnd;
        public void ClearTimeAccelTask() => _isClearTimeAcceleration = true;
        /// <summary>
        /// Ignored in exhibition builds, where Mission_0 has only two cells and the pause flag has
        /// no cell to mark.
        /// </summary>
        public void ClearPauseTask()
        {
            if(!UsesPauseTutorialTask())
            {
                return;
            }

            _isClearPause = true;
        }
        /// <summary>
        /// For example, five placements leave the count at 4, so Mission_1 stays cleared rather
        /// than overshooting the target.
        /// </summary>
        public void AddPutWorkerCount() => _putWorkerCount = Mathf.Clamp(_putWorkerCount + 1, 0, RequirePutWorkerCount);
        public void ClearVacuumTask() => _isClearVacuum = true;
        public void AddCollectedIronOreCount() => _collectedIronOreCount = Mathf.Clamp(_collectedIronOreCount + 1, 0, RequireDeliveryIronOreCount);
        /// <summary>
        /// Only order completions during Mission_3 count, so orders finished earlier cannot
        /// pre-clear the task.
        /// </summary>
        public void ClearOrder()
        {
            if (!IsMission3Active)
            {
                return;
            }

            _isClearOrder = true;
        }
        /// <summary>
        /// Each call feeds the player's parent-grid address, the portal's parent-grid address, its
        /// found flag and its lease validity into _portalMission. It returns the accumulated
        /// IsFound even when a reference is missing, and returns false outside Mission_3.
        /// </summary>
        public bool ObserveWorkerSpeedPortalDiscovery()
        {
            if (!IsMission3Active)
            {
                return false;
            }

            if (_gridManager && _momokoObject && _workerSpeedPortal != null)
            {
                _portalMission.ObserveDiscovery(
                    _gridManager.GetParentGridFromWorldPosition(_momokoObject.position)?.Address,
                    _workerSpeedPortal.GetAddressGrid()?.ParentGrid.Address,
                    _workerSpeedPortal.IsFound(),
                    _workerSpeedPortal.IsLeaseValid);
            }

            return _portalMission.IsFound;
        }
        /// <summary>
        /// A use counts only once discovery has been observed, so using the portal before being
        /// seen near it does not complete the task.
        /// </summary>
        public void ClearWorkerSpeedByPortal()
        {
            if(_tutorialSequence != TutorialSequence.Mission_3)
            {
                return;
            }

            if (ObserveWorkerSpeedPortalDiscovery())
            {
                _portalMission.CompleteUse();
            }
        }
        /// <summary>
        /// Sales outside Mission_4 are dropped, and Mission_4 resets the counter on entry, so only
        /// sales made during that mission count.
        /// </summary>
        public void AddMission4ResourceSale(bool containsChemical, bool containsFuel, int delta)
        {
            if (_tutorialSequence != TutorialSequence.Mission_4)
            {
                return;
            }

            _resourceSaleCounter.ApplySale(containsChemical, containsFuel, delta);
        }

        /// <summary>
        /// Resets all mission progress and enters Standby. If the sequence is already Standby,
        /// ChangeSequence returns early and the Standby setup is not re-run.
        /// </summary>
        public void TutorialStart()
        {
            _featureTipState.Reset();
            _taskClearFlags = new List<bool>();
            _isClearMove = false;
            _isClearTimeAcceleration = false;
            _isClearPause = false;
            _collectedIronOreCount = 0;
            _putWorkerCount = 0;
            _isClearVacuum = false;
            _isClearOrder = false;
            _portalMission.Reset();
            _resourceSaleCounter.Reset();
            CraftMission.Enter(TutorialCraftMissionProgress.Stage.None, 0);
            _isTimerStart = false;
            _isInitTutorialShow = false;
            ChangeSequence(TutorialSequence.Standby);
        }
        public async UniTask InitializeAsync(GameMode gameMode, CancellationToken ct)
        {
            if (gameMode == GameMode.TutorialGame)
            {
                // The deferred timer follows the build type: exhibition builds show and run the
                // timer from Mission_0, while others wait until End.
                _usesDeferredTimer = BuildDefinition.BuildType.Exhibition != BuildDefinition.CurrentBuild;
                _tutorialMissionObserver.Initialize(this);
                await _tutorialMissionUIController.InitializeAsync(ct);
                // Scales are read after the UI initialization has been awaited, so they reflect
                // the prefab's resting state.
                _defaultStampScale = _taskClearStampImage.transform.localScale;
                _defaultTargetScale = _taskClearStampTarget.localScale;
                SetTimerUIVisible(!_usesDeferredTimer);
                _isCompleteInitialize = true;
            }
            else
            {
                // The normal game UI is shown before the tutorial controller, this manager and the
                // observer are destroyed, since nothing tutorial-related runs outside
                // TutorialGame.
                _tutorialMissionUIController.ShowNormalGameUIList();
                Destroy(_tutorialMissionUIController.gameObject);
                Destroy(this.gameObject);
                Destroy(_tutorialMissionObserver.gameObject);
            }
        }
        void Update()
        {
            if (!_isCompleteInitialize)
            {
                return;
            }

            // Tips run before the sequence check, so once unlocked they keep working after End.
            UpdateFeatureTips();

            if (_tutorialSequence is TutorialSequence.None or TutorialSequence.End)
            {
                return;
            }

            // Unscaled time keeps the afterglow and item handouts advancing while the game's time
            // scale is zero.
            _elapsedTime += Time.unscaledDeltaTime;
            // The return value is unused here. Completion is signalled through TaskClearCheck and
            // OnCompleteAllMission, and the sequence advances only when _taskClearAnimState reaches Complete or
            // Skip.
            IsClear();

            // Complete is set by ClearStampAnimationComplete, which also zeroes _elapsedTime, so
            // this waits StampAnimationAfterglow seconds after the stamp lands.
            if (_taskClearAnimState == TaskClearAnimState.Complete)
            {
                // アニメーション終了後の待機
                if (_elapsedTime > StampAnimationAfterglow)
                {
                    // Restores the player input that PlayClearStampAnimation disabled while the
                    // stamp played.
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    // Advancing by _tutorialSequence + 1 relies on the TutorialSequence enum values being
                    // declared in play order. Inserting or reordering members changes which
                    // mission follows which.
                    ChangeSequence(_tutorialSequence + 1);
                    _taskClearAnimState = TaskClearAnimState.None;
                    _taskClearStampImage.gameObject.SetActive(false);
                }

            }
            else if (_taskClearAnimState == TaskClearAnimState.Skip)
            {
                // アニメーションを再生せず、シーケンス遷移させる
                ChangeSequence(_tutorialSequence + 1);
                _taskClearAnimState = TaskClearAnimState.None;
            }

            // Runs after any sequence change in this frame. Since ChangeSequence zeroes
            // _elapsedTime, the first deposit of a new mission comes at least
            // ItemDistributionInterval later.
            UpdateAddInitItems();
        }

        /// <summary>
        /// Once Mission_3 unlocks tips, shows the order tip first. It then watches the player's
        /// parent grid until they stand on land not owned, and shows the land purchase tip. It
        /// stops while the game is ending or the state manager is missing.
        /// </summary>
        void UpdateFeatureTips()
        {
            if (!_featureTipState.IsUnlocked || !GameStateManager.Instance || GameStateManager.Instance.IsEndingGame())
            {
                return;
            }

            if (!UI.Tips.InGameTipNotifier.HasShown("OrderUnlock"))
            {
                UI.Tips.InGameTipNotifier.TryShowOnce(ORDER_UNLOCK_TIP, UI.Tips.TipsPresentation.Pause);
            }

            if (UI.Tips.InGameTipNotifier.HasShown("LandPurchase"))
            {
                return;
            }

            // The player's land is only looked up until entry into land not owned has latched,
            // after which the grid lookup is skipped.
            if (!_featureTipState.HasEnteredUnownedLand)
            {
                var parent = _gridManager.GetParentGridFromWorldPosition(_momokoObject.position);
                _featureTipState.ObservePlayerLand(parent?.Address, parent?.IsOwn == true);
            }

            if (_featureTipState.HasEnteredUnownedLand)
            {
                UI.Tips.InGameTipNotifier.TryShowOnce(LAND_PURCHASE_TIP, UI.Tips.TipsPresentation.Pause);
            }
        }

        /// <summary>
        /// Per-frame progress feed for the current sequence: it pushes live counts to the mission
        /// cells and then lets TaskClearCheck reconcile flags. In Standby it waits for the welcome
        /// message and registers the stamp callback once the mission UI is ready.
        /// </summary>
        bool IsClear()
        {
            switch (_tutorialSequence)
            {
                case TutorialSequence.Standby:
                    // Input maps are disabled on every Standby frame until the welcome UI reports
                    // finished, then Mission_0 enables the player map.
                    if (_welcomeUIController.IsFinish)
                    {
                        ChangeSequence(TutorialSequence.Mission_0);
                    }
                    else
                    {
                        // チュートリアル開始前メッセージが終了するまでInputMapを無効化する
                        Input.ActionMapSwitcher.Instance.DisableAllMaps();
                    }
                    // _isInitTutorialShow keeps the stamp callback from being registered again on
                    // each Standby frame.
                    if (_tutorialMissionUIController.IsInitialized && !_isInitTutorialShow)
                    {
                        _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
                        _isInitTutorialShow = true;
                    }
                    break;
                case TutorialSequence.Mission_0:
                    // The move task latches: it is only recomputed while false, so walking away
                    // later does not undo it.
                    if (_tutorialSequence == TutorialSequence.Mission_0 && !_isClearMove)
                    {
                        _isClearMove = IsMoveTaskClear();
                    }
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.Mission_1:
                    // Putして増えた数
                    _tutorialMissionUIController.UpdateMissionText(0, _putWorkerCount);
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.Mission_2:
                    _tutorialMissionUIController.UpdateMissionText(0, _collectedIronOreCount);
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.Mission_3:
                    ObserveWorkerSpeedPortalDiscovery();
                    // The cell shows the worker work speed as a percentage, while the task itself
                    // clears from portal discovery and use.
                    _tutorialMissionUIController.UpdateMissionText(WorkerSpeedMissionIndex, GetWorkerWorkSpeedPercent());
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.Mission_4:
                    _tutorialMissionUIController.UpdateMissionText(ChemicalSaleMissionIndex, _resourceSaleCounter.ChemicalCount);
                    _tutorialMissionUIController.UpdateMissionText(FuelSaleMissionIndex, _resourceSaleCounter.FuelCount);
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.Mission_5:
                case TutorialSequence.Mission_6:
                case TutorialSequence.Mission_7:
                    TaskClearCheck();
                    if (IsAllTaskClear())
                    {
                        return true;
                    }
                    break;
                case TutorialSequence.End:
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Detects whether any flag would change, applies the new values, and on a change marks
        /// every cleared cell again. It calls OnCompleteAllMission when the cleared count equals
        /// the UI's mission count, so the check repeats on each later flag change.
        /// </summary>
        void TaskClearCheck()
        {
            bool missionCompleteChanged = false;

            switch (_tutorialSequence)
            {
                case TutorialSequence.Mission_0:
                    // Flag layout for Mission_0 is [move, pause, time acceleration] where the
                    // pause task exists, otherwise [move, time acceleration], matching
                    // CreateTaskFlags(3 or 2).
                    if (UsesPauseTutorialTask())
                    {
                        missionCompleteChanged =
                            _taskClearFlags[0] != _isClearMove || 
                            _taskClearFlags[1] != _isClearPause || 
                            _taskClearFlags[2] != _isClearTimeAcceleration;
                    }
                    else
                    {
                        missionCompleteChanged = _taskClearFlags[0] != _isClearMove || _taskClearFlags[1] != _isClearTimeAcceleration;
                    }

                    // The false-to-true test must come before the flags are overwritten, so the
                    // delivery box trackers are dropped exactly once, when the move first clears.
                    if (!_taskClearFlags[0] && _isClearMove)
                    {
                        UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup.DeliveryBox);
                    }

                    _taskClearFlags[0] = _isClearMove;
                    if (UsesPauseTutorialTask())
                    {
                        _taskClearFlags[1] = _isClearPause;
                        _taskClearFlags[2] = _isClearTimeAcceleration;
                    }
                    else
                    {
                        _taskClearFlags[1] = _isClearTimeAcceleration;
                    }
                    break;
                case TutorialSequence.Mission_1:
                    // Mission_1 flags are [workers placed reached 4, vacuum used].
                    missionCompleteChanged = _taskClearFlags[0] != (_putWorkerCount == RequirePutWorkerCount) || _taskClearFlags[1] != _isClearVacuum ;

                    if (!_taskClearFlags[0] && _putWorkerCount == RequirePutWorkerCount)
                    {
                        UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup.IronRock);
                    }

                    _taskClearFlags[0] = _putWorkerCount == RequirePutWorkerCount;
                    _taskClearFlags[1] = _isClearVacuum;
                    break;
                case TutorialSequence.Mission_2:
                    // Mission_2 has one flag: collected iron ore equals 50. Reaching it drops both
                    // the delivery box and iron rock trackers registered for this mission.
                    missionCompleteChanged = _taskClearFlags[0] != (_collectedIronOreCount == RequireDeliveryIronOreCount);

                    if (!_taskClearFlags[0] && _collectedIronOreCount == RequireDeliveryIronOreCount)
                    {
                        UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup.DeliveryBox);
                        UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup.IronRock);
                    }

                    _taskClearFlags[0] = _collectedIronOreCount == RequireDeliveryIronOreCount;
                    break;
                case TutorialSequence.Mission_3:
                    // Mission_3 flags are [order completed, portal found, portal used]; the portal
                    // tracker is removed when the use first registers.
                    missionCompleteChanged =
                        _taskClearFlags[0] != _isClearOrder ||
                        _taskClearFlags[1] != _portalMission.IsFound ||
                        _taskClearFlags[2] != _portalMission.IsUsed;
                    if (!_taskClearFlags[2] && _portalMission.IsUsed)
                    {
                        UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup.WorkerSpeedPortal);
                    }

                    _taskClearFlags[0] = _isClearOrder;
                    _taskClearFlags[1] = _portalMission.IsFound;
                    _taskClearFlags[2] = _portalMission.IsUsed;
                    break;
                case TutorialSequence.Mission_4:
                    // Mission_4 flags are [chemical sales complete, fuel sales complete], each
                    // judged by the counter against RequireResourceSaleCount.
                    missionCompleteChanged =
                        _taskClearFlags[0] != _resourceSaleCounter.IsChemicalComplete ||
                        _taskClearFlags[1] != _resourceSaleCounter.IsFuelComplete;

                    _taskClearFlags[0] = _resourceSaleCounter.IsChemicalComplete;
                    _taskClearFlags[1] = _resourceSaleCounter.IsFuelComplete;
                    break;
                case TutorialSequence.Mission_5:
                case TutorialSequence.Mission_6:
                case TutorialSequence.Mission_7:
                    // The craft missions read one completion per flag from CraftMission, so the
                    // cell count set by PrepareCraftMission (2 or 3) decides how many stages are
                    // checked.
                    for (int i = 0; i < _taskClearFlags.Count; i++)
                    {
                        bool complete = CraftMission.IsComplete(i);
                        // Accumulated with |= so a change in any cell, not just the last, triggers
                        // the recount.
                        missionCompleteChanged |= _taskClearFlags[i] != complete;
                        _taskClearFlags[i] = complete;
                    }
                    break;
            }

            if (missionCompleteChanged)
            {
                int clearCount = 0;
                for (int i = 0; i < _taskClearFlags.Count; i++)
                {
                    if (_taskClearFlags[i])
                    {
                        clearCount++;
                        _tutorialMissionUIController.ClearMissionCellUpdate(i);
                    }
                }

                if (clearCount == _tutorialMissionUIController.MissionCount)
                {
                    OnCompleteAllMission();
                }
            }
        }

        /// <summary>
        /// Does not advance the sequence. It enables the complete button and shows the centre
        /// notice, and advancement waits for the mission UI to invoke the stamp callback.
        /// </summary>
        private void OnCompleteAllMission()
        {
            string title = LocalizedTextGetter.GetTutorialData("TutorialMissionCompleteHeader");
            string body = LocalizedTextGetter.GetTutorialData("TutorialMissionBody");

            // 完了ボタンを押せるようにする
            _tutorialMissionUIController.SetCompleteButtonInteractable(true);

            // クリア通知を出す
            UI.CenterMessageUI.Instance?.RequestDisplay(UI.CenterMessageCategory.TutorialComplete, title, body);
        }

        /// <summary>
        /// Switching to the current sequence is a no-op. Otherwise it drops all trackers and resets
        /// craft progress to no stage, using the current copy-paste operation sequence (0 without a
        /// manager). It zeroes the timer and then runs the new sequence's setup.
        /// </summary>
        void ChangeSequence(TutorialSequence sequence)
        {
            if (_tutorialSequence == sequence)
            {
                return;
            }

            UnregisterTutorialTrackers();

            _tutorialSequence = sequence;
            CraftMission.Enter(TutorialCraftMissionProgress.Stage.None, _copyPasteInputManager?.OperationSequence ?? 0);
            _elapsedTime = 0;

            switch (_tutorialSequence)
            {
                case TutorialSequence.Standby:
                    Input.ActionMapSwitcher.Instance.DisableAllMaps();
                    _tutorialMissionUIController.gameObject.SetActive(false);
                    break;
                case TutorialSequence.Mission_0:
                    _tutorialMissionUIController.gameObject.SetActive(true);
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    // The flag count must match the Mission_0 layout in TaskClearCheck, which
                    // depends on whether the pause task is used.
                    CreateTaskFlags(UsesPauseTutorialTask() ? 3 : 2);
                    // Marks the timer as started; whether it actually progresses also depends on
                    // _usesDeferredTimer through ShouldProgressGameTimer.
                    _isTimerStart = true;
                    RegisterDeliveryBoxTracker();
                    break;
                case TutorialSequence.Mission_1:
                    _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    CreateTaskFlags(2);
                    _putWorkerCount = 0;
                    // Queues four single worker deposits for UpdateAddInitItems to hand out over
                    // the following frames.
                    _addInitItemState = AddInitItemState.Worker;
                    _distributionsCount = 0;
                    RegisterIronRockTrackers();
                    break;
                case TutorialSequence.Mission_2:
                    _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    CreateTaskFlags(1);
                    _collectedIronOreCount = 0;
                    _addInitItemState = AddInitItemState.FirstConveyor;
                    _distributionsCount = 0;
                    RegisterDeliveryBoxTracker();
                    RegisterIronRockTrackers();
                    break;
                case TutorialSequence.Mission_3:
                    _tutorialMissionUIController.ShowOrderUI();
                    _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    CreateTaskFlags(3);
                    _isClearOrder = false;
                    _portalMission.Reset();
                    // Reveals the land purchase UI that SubscribeEvents hid.
                    _landPurchaseUIManager.SetHideUI(false);
                    _addInitItemState = AddInitItemState.SecondConveyor;
                    _distributionsCount = 0;
                    RegisterMission3Trackers();
                    // Uses _gridManager without a null check here, so SubscribeEvents must have
                    // run before Mission_3 begins.
                    _featureTipState.Unlock(_gridManager.GetParentGridFromWorldPosition(_momokoObject.position)?.Address);
                    // Called immediately so the order tip can appear on the same frame the mission
                    // starts.
                    UpdateFeatureTips();
                    break;
                case TutorialSequence.Mission_4:
                    PrepareInteractiveMission();
                    _addInitItemState = AddInitItemState.FastConveyorReward;
                    _distributionsCount = 0;
                    CreateTaskFlags(2);
                    _resourceSaleCounter.Reset();
                    break;
                case TutorialSequence.Mission_5:
                    // Mission_5 and Mission_6 hand over Summon-Smelter items in bulk as they
                    // start. Mission_7 hands over Summon-Crafter items and switches orders back to
                    // the normal game pick type.
                    PrepareCraftMission(TutorialCraftMissionProgress.Stage.Smelter, 2);
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Smelter", SmelterDistributionNum);
                    break;
                case TutorialSequence.Mission_6:
                    PrepareCraftMission(TutorialCraftMissionProgress.Stage.CopyPaste, 3);
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Smelter", CopySmelterDistributionNum);
                    break;
                case TutorialSequence.Mission_7:
                    PrepareCraftMission(TutorialCraftMissionProgress.Stage.Crafter, 3);
                    // Fire-and-forget: the order refresh runs without being awaited, and the
                    // sequence setup continues straight on.
                    _orderManager.SwitchPickTypeAndRefreshOrders(OrderManagerHelpers.OrderPickType.NormalGame).Forget();
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Crafter", CrafterDistributionNum);
                    break;
                case TutorialSequence.End:
                    _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
                    Input.ActionMapSwitcher.Instance.EnablePlayerMap();
                    HandleEndReached();
                    break;
            }
        }

        /// <summary>
        /// Enters the craft stage with the current copy-paste operation sequence, or 0 without a
        /// manager. It then re-enables input and the stamp callback and builds taskCount flags.
        /// </summary>
        private void PrepareCraftMission(TutorialCraftMissionProgress.Stage stage, int taskCount)
        {
            CraftMission.Enter(stage, _copyPasteInputManager?.OperationSequence ?? 0);
            PrepareInteractiveMission();
            CreateTaskFlags(taskCount);
        }

        private void PrepareInteractiveMission()
        {
            _tutorialMissionUIController.SetNextTutorial(PlayClearStampAnimation);
            Input.ActionMapSwitcher.Instance.EnablePlayerMap();
        }

        /// <summary>
        /// Consumes all recorded cash. In deferred-timer builds with both references present, it
        /// then fades in the timer UI and plays the timer start animation.
        /// </summary>
        private void HandleEndReached()
        {
            ConsumeAllCash();
            if (!_usesDeferredTimer || !_canvasGroupTimerUI || !_inGameSceneInitializer)
            {
                return;
            }

            // The token is tied to this object's destruction, so destroying the manager cancels
            // the fade.
            PlayDeferredTimerStartAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTask PlayDeferredTimerStartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The fade and the timer start animation run together. SetUpdate(true) makes the
                // DOTween fade ignore Unity's time scale.
                await UniTask.WhenAll(
                    Utility.ZalraliaTweenRunner.RunAsync(
                        _canvasGroupTimerUI,
                        cancellationToken,
                        () => _canvasGroupTimerUI.DOFade(1f, TimerUiFadeDuration).SetUpdate(true)),
                    RunTimerInitializeAnimationAsync());
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async UniTask RunTimerInitializeAnimationAsync()
        {
            await _inGameSceneInitializer.RequestTimerInitializeAnim();
        }

        /// <summary>
        /// Only sets alpha, so the timer stays hidden while still present; a missing canvas group
        /// is skipped.
        /// </summary>
        private void SetTimerUIVisible(bool isVisible)
        {
            if(!_canvasGroupTimerUI)
            {
                return;
            }

            _canvasGroupTimerUI.alpha = isVisible ? 1f : 0f;
        }

        /// <summary>
        /// The pause task is used in every build except exhibition, which decides both Mission_0's
        /// flag count and whether the pause mission is wired.
        /// </summary>
        private static bool UsesPauseTutorialTask()
        {
            return !IsExhibitionBuild();
        }

        private static bool IsExhibitionBuild()
        {
            return BuildDefinition.BuildType.Exhibition == BuildDefinition.CurrentBuild;
        }

        /// <summary>
        /// Reads the current cash count and consumes exactly that much; a count of zero or less
        /// consumes nothing.
        /// </summary>
        void ConsumeAllCash()
        {
            int cashCount = _tagsRecorder.GetCount("Cash");
            if (cashCount > 0)
            {
                _tagsRecorder.TryConsume(new TagCount("Cash", cashCount));
            }
        }

        /// <summary>
        /// Refills the list in place with taskNum false entries; taskNum 0 leaves it empty.
        /// </summary>
        void CreateTaskFlags(int taskNum)
        {
            _taskClearFlags.Clear();
            for (int i = 0; i < taskNum; i++)
            {
                _taskClearFlags.Add(false);
            }
        }

        /// <summary>
        /// Logical AND over all flags; an empty list yields true.
        /// </summary>
        bool IsAllTaskClear()
        {
            bool result = true;
            foreach (bool state in _taskClearFlags)
            {
                result &= state;
            }
            return result;
        }

        /// <summary>
        /// Registered with the mission UI as its next-tutorial callback. It shows the stamp at its
        /// default scale, starts the stamp animation with ClearStampAnimationComplete as its
        /// completion, and blocks player actions until Update re-enables input after the afterglow.
        /// </summary>
        void PlayClearStampAnimation()
        {
            _taskClearStampImage.gameObject.SetActive(true);
            _taskClearStampImage.transform.localScale = _defaultStampScale;
            Animator.ConfirmationStampAnimator.Animate(_taskClearStampImage, _taskClearStampTarget, ClearStampAnimationComplete);
            _taskClearAnimState = TaskClearAnimState.Playing;

            // InputMapを無効化
            Input.PlayerAction.PlayerActionMap.Instance.Disable();
        }

        /// <summary>
        /// Zeroing _elapsedTime here starts the afterglow count that Update checks before
        /// advancing.
        /// </summary>
        void ClearStampAnimationComplete()
        {
            _taskClearAnimState = TaskClearAnimState.Complete;
            _elapsedTime = 0;
            _taskClearStampTarget.localScale = _defaultTargetScale;
        }

        /// <summary>
        /// Hands out queued items in steps gated by ItemDistributionInterval. Mission_1 gets 4
        /// workers, Mission_2 gets 20 conveyors at once, Mission_3 gets 100 conveyors then 20 fast
        /// conveyors one by one, and Mission_4 gets 30 fast conveyors one by one. Each path ends in
        /// Wait and then End.
        /// </summary>
        void UpdateAddInitItems()
        {
            if (_elapsedTime < ItemDistributionInterval) { return; }

            switch (_addInitItemState)
            {
                // One worker per step; after the fourth deposit the state moves to Wait and the
                // counter resets.
                case AddInitItemState.Worker:
                    // Summon-Workerを配布
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Worker", 1);
                    _distributionsCount++;

                    if (_distributionsCount >= WorkerDistributionNum)
                    {
                        _addInitItemState = AddInitItemState.Wait;
                        _distributionsCount = 0;
                    }
                    _elapsedTime = 0;
                    break;
                case AddInitItemState.FirstConveyor:
                    // SummonConveyorを配布
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit(
                        "Summon-Conveyor", FirstConveyorDistributionNum);
                    _addInitItemState = AddInitItemState.Wait;
                    _distributionsCount = 0;
                    _elapsedTime = 0;
                    break;
                // The 100 conveyors arrive in one deposit, then the state chains into FastConveyor
                // for the one-by-one fast conveyor handout.
                case AddInitItemState.SecondConveyor:
                    // SummonConveyorを配布
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Conveyor", SecondConveyorDistributionNum);
                    _addInitItemState = AddInitItemState.FastConveyor;
                    _distributionsCount = 0;
                    _elapsedTime = 0;
                    break;
                case AddInitItemState.FastConveyor:
                    // SummonConveyor2 を配布
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Conveyor2", 1);

                    _distributionsCount++;
                    if (_distributionsCount >= FastConveyorDistributionNum)
                    {
                        _addInitItemState = AddInitItemState.Wait;
                        _distributionsCount = 0;
                    }
                    _elapsedTime = 0;
                    break;
                case AddInitItemState.FastConveyorReward:
                    Items.Inventory.InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Conveyor2", 1);

                    _distributionsCount++;
                    if (_distributionsCount >= FastConveyorRewardNum)
                    {
                        _addInitItemState = AddInitItemState.Wait;
                        _distributionsCount = 0;
                    }
                    _elapsedTime = 0;
                    break;
                // Because the last deposit zeroed _elapsedTime, this waits just over 2 seconds
                // after the final item before reaching End, where nothing more is handed out.
                case AddInitItemState.Wait:
                    // クリア演出再生後、すぐに遷移しないように待機させる
                    if (_elapsedTime > AfterItemDistributionTime)
                    {
                        _addInitItemState = AddInitItemState.End;
                    }
                    break;
            }
        }

        /// <summary>
        /// Forwards to the game state manager with this manager as the pause source, whatever
        /// source was passed in.
        /// </summary>
        public void Pause(IPauseSource source)
        {
            GameStateManager.Instance?.Pause(this);
        }
        public void ExitPause(IPauseSource source)
        {
            GameStateManager.Instance?.ExitPause(this);
        }

        public void SetDeliveryPosition(Vector3 inDeliveryBoxPosition) => _centerPosition = inDeliveryBoxPosition;
        public void SetTagsRecorder(ResourceTagsRecorder inResourceTagsRecorder) => _tagsRecorder = inResourceTagsRecorder;

        /// <summary>
        /// Tracks the map object at the centre of the parent grid at (0, 0) under DeliveryBox. It
        /// does nothing if the grid manager or that parent grid is missing.
        /// </summary>
        void RegisterDeliveryBoxTracker()
        {
            if (!_gridManager)
            {
                return;
            }

            var parentGrid = _gridManager.GetParentGrid(Vector2Int.zero);
            if (parentGrid == null)
            {
                return;
            }

            var mapObjectDictionary = _gridManager.GetMapObjectDictionary();
            var resourceBoxCenterGrid = Map.PlacerHelpers.UniqueObjectPlacers.CalcGridCenter(_gridManager, parentGrid);
            RegisterTutorialTracker(mapObjectDictionary.GetMapObject(resourceBoxCenterGrid.GlobalAddress), InGameTutorialManager.TutorialTrackerGroup.DeliveryBox);
        }

        /// <summary>
        /// Tracks every iron rock harvestable on the parent grid at (0, 0); other harvestable types
        /// and null entries are skipped.
        /// </summary>
        void RegisterIronRockTrackers()
        {
            if (!_gridManager)
            {
                return;
            }

            var parentGrid = _gridManager.GetParentGrid(Vector2Int.zero);
            if (parentGrid == null)
            {
                return;
            }

            foreach (var harvestableObject in _gridManager.GetMapObjectDictionary().GetHarvestableObjectsOnParentGrid(parentGrid))
            {
                if (harvestableObject == null || harvestableObject.GetHarvestableType() != Harvestable.HarvestableType.IronRock)
                {
                    continue;
                }

                RegisterTutorialTracker(harvestableObject, InGameTutorialManager.TutorialTrackerGroup.IronRock);
            }
        }

        /// <summary>
        /// For each initial portal address, takes the portal registered for that parent grid, or
        /// else the object at the grid's centre if it is a quest portal. Addresses without a parent
        /// grid are skipped.
        /// </summary>
        void RegisterMission3Trackers()
        {
            if (!_gridManager)
            {
                return;
            }

            var mapObjectDictionary = _gridManager.GetMapObjectDictionary();
            foreach (var address in TutorialGridDataPlanner.InitialPortalAddresses)
            {
                var parentGrid = _gridManager.GetParentGrid(address);
                if (parentGrid == null)
                {
                    continue;
                }

                var portal = mapObjectDictionary.GetQuestPortal(parentGrid);
                if (portal != null)
                {
                    RegisterMission3PortalTracker(portal);
                    continue;
                }

                var portalCenterGrid = Map.PlacerHelpers.UniqueObjectPlacers.CalcGridCenter(_gridManager, parentGrid);
                if (mapObjectDictionary.GetMapObject(portalCenterGrid.GlobalAddress) is Map.MapObjects.PureClass.UniqueObjects.QuestPortalObject questPortal)
                {
                    RegisterMission3PortalTracker(questPortal);
                }
            }
        }

        /// <summary>
        /// Only the portal whose ID is "PortalWorkerSpeed" gets a tracker; other portals are
        /// ignored.
        /// </summary>
        void RegisterMission3PortalTracker(Map.MapObjects.PureClass.UniqueObjects.QuestPortalObject portal)
        {
            if (portal == null)
            {
                return;
            }

            if (portal.ID == "PortalWorkerSpeed")
            {
                RegisterTutorialTracker(portal, InGameTutorialManager.TutorialTrackerGroup.WorkerSpeedPortal);
            }

        }

        /// <summary>
        /// Creates a group's list on first use and skips an object already in that group. An object
        /// is recorded only when the tracking controller returns a tracker, so unregistering covers
        /// just the registered objects.
        /// </summary>
        void RegisterTutorialTracker(Map.MapObjects.PureClass.MapObject mapObject, InGameTutorialManager.TutorialTrackerGroup group)
        {
            if (mapObject == null || !PositionTrackingUIController.Instance)
            {
                return;
            }

            if (!_trackedMapObjects.TryGetValue(group, out var trackedObjects))
            {
                trackedObjects = new List<Map.MapObjects.PureClass.MapObject>();
                _trackedMapObjects.Add(group, trackedObjects);
            }

            if (trackedObjects.Contains(mapObject))
            {
                return;
            }

            var tracker = PositionTrackingUIController.Instance.Register(mapObject);
            if (tracker != null)
            {
                trackedObjects.Add(mapObject);
            }
        }

        /// <summary>
        /// The group's entry is removed even when the tracking controller is gone, so stale entries
        /// never outlive the call.
        /// </summary>
        void UnregisterTutorialTrackers(InGameTutorialManager.TutorialTrackerGroup group)
        {
            if (!_trackedMapObjects.Remove(group, out var trackedObjects))
            {
                return;
            }

            if (PositionTrackingUIController.Instance)
            {
                foreach (var mapObject in trackedObjects)
                {
                    PositionTrackingUIController.Instance.Unregister(mapObject);
                }
            }
        }

        /// <summary>
        /// Unregisters every tracked object when the controller exists, then always clears the
        /// dictionary.
        /// </summary>
        void UnregisterTutorialTrackers()
        {
            if (PositionTrackingUIController.Instance)
            {
                foreach (var trackedObjects in _trackedMapObjects.Values)
                {
                    foreach (var mapObject in trackedObjects)
                    {
                        PositionTrackingUIController.Instance.Unregister(mapObject);
                    }
                }
            }

            _trackedMapObjects.Clear();
        }

        /// <summary>
        /// False when the tracked player object is missing or destroyed; otherwise a plain XZ
        /// distance check against the delivery centre.
        /// </summary>
        bool IsMoveTaskClear() => _momokoObject && TutorialPortalMissionProgress.IsWithinXZRange(_momokoObject.position, _centerPosition, _taskClearRangeMove);

        /// <summary>
        /// Converts the worker work speed multiplier to a floored percent, for example 1.25 gives
        /// 125 and 0.999 gives 99; it gives 0 when the parameter is unavailable.
        /// </summary>
        private static int GetWorkerWorkSpeedPercent()
        {
            if (!Fams.ParamModification.FamParamsManager.Instance.TryGetParam(Fams.EditIfFamAdd.FamType.Worker, Fams.ParamModification.FamParamName.WorkSpeed, out var runtimeParam))
            {
                return 0;
            }

            return Mathf.FloorToInt(runtimeParam.GetCurrentValue() * 100f);
        }

        /// <summary>
        /// Persists that the tutorial has ended once the game is won.
        /// </summary>
        public void OnWin()
        {
            Utility.SaveData.ZalraliaSaveDataAccessor.SetIsTutorialEnd(true);
        }

        /// <summary>
        /// Clears every tracker and destroys the welcome UI, which lives on its own object.
        /// </summary>
        void OnDestroy()
        {
            UnregisterTutorialTrackers();
            if (_welcomeUIController)
            {
                Destroy(_welcomeUIController.gameObject);
            }
        }
        /// <summary>
        /// Stores the grid manager, the worker speed portal and the delivery centre and recorder,
        /// and hides the land purchase UI until Mission_3. It then hands each event source to the
        /// mission observer; the pause mission is wired only where the pause task is used.
        /// </summary>
        public void SubscribeEvents(
            SleepController sleepController,
            Player.PlayerPauseController playerPauseController,
            MapObjectVacuumer vacuumer,
            GridManager gridManager,
            Items.Delivery.DeliveryDepositor deliveryDepositor,
            Map.Ownership.LandPurchaseManager landPurchaseManager,
            OrderManager orderManager,
            Items.Quests.QuestManager questManager,
            Items.Craft.OnCraftCompleteExecutor onCraftCompleteExecutor,
            Input.PlayerAction.CopyPasteInputManager copyPasteInputManager)
        {
            _gridManager = gridManager;
            _workerSpeedPortal = questManager.GetPortal("PortalWorkerSpeed");
            // Reads the parent grid at (0, 0) without a null check, so it must exist when events
            // are subscribed.
            var resourceBoxCenterGrid = Map.PlacerHelpers.UniqueObjectPlacers.CalcGridCenter(gridManager, gridManager.GetParentGrid(Vector2Int.zero));
            _centerPosition = resourceBoxCenterGrid.WorldPosition;
            _tagsRecorder = deliveryDepositor.GetRecorder();
            _landPurchaseUIManager.SetHideUI(true);

            var tutorialMissionObserver = _tutorialMissionObserver;
            tutorialMissionObserver.SetSleepMission(sleepController);
            if (UsesPauseTutorialTask())
            {
                tutorialMissionObserver.SetPauseMission(playerPauseController);
            }
            tutorialMissionObserver.SetVacuumMission(vacuumer);
            tutorialMissionObserver.SetPlaceWorkerMission(gridManager.MapObjectPlacer, RequirePutWorkerCount);
            tutorialMissionObserver.SetCollectIronOreMission(deliveryDepositor, RequireDeliveryIronOreCount);
            tutorialMissionObserver.SetWorkerSpeedByPortalMission(questManager);
            tutorialMissionObserver.SetOrderCompleteMission(orderManager);
            tutorialMissionObserver.SetResourceSaleMission(deliveryDepositor, questManager);
            tutorialMissionObserver.SetCraftMission(onCraftCompleteExecutor);
            _copyPasteInputManager = copyPasteInputManager;
            tutorialMissionObserver.SetRecipeCopyPasteMission(copyPasteInputManager);
        }

        /// <summary>
        /// Update advances with _tutorialSequence + 1, so the declaration order here is the play
        /// order.
        /// </summary>
        enum TutorialSequence
        {
            None,
            Standby,
            Mission_0,
            Mission_1,
            Mission_2,
            Mission_3,
            Mission_4,
            Mission_5,
            Mission_6,
            Mission_7,
            End
        }

        /// <summary>
        /// Playing is set when the stamp starts and Complete when its animation ends, and Update
        /// advances the sequence on Complete or Skip.
        /// </summary>
        enum TaskClearAnimState
        {
            None,
            Playing,
            Complete,
            Skip,
        }

        /// <summary>
        /// The order here has no effect on the flow, since each state names its successor
        /// explicitly in UpdateAddInitItems.
        /// </summary>
        enum AddInitItemState
        {
            None,
            Worker,
            FirstConveyor,
            Wait,
            SecondConveyor,
            FastConveyor,
            FastConveyorReward,
            End,
        }

        private enum TutorialTrackerGroup
        {
            DeliveryBox,
            IronRock,
            WorkerSpeedPortal,
        }
    }
}
