/*
 * Runs one in-game session as a Unity component. A state machine in GameSequence is advanced from
 * Update and from end requests, and a game timer advances under a policy chosen by build type.
 * Repayment checks consume tagged resources or deposited items against the WinCondition's current
 * requirement. Initialize must run first: it binds the recording session and order handler, claims
 * the singleton, subscribes to pact history and offer telemetry, and builds the WinCondition,
 * Timer and win/lose listeners. The Set* methods attach recorders and depositors afterwards.
 * RequestEnd accepts one end reason, quiesces play, passes the accumulated run-history lists to
 * RunRecordingRuntime, drives the result presentation and settles asynchronously, which lets
 * Update move from Jingle to Result and lets a deferred application quit go ahead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Adventure;
using Animator;
using Buff.BuffManagerHelpers;
using Buff;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameRule.SpecialMission;
using GameRule;
using Harvestable;
using Input.PlayerAction;
using Input;
using Items.Orders;
using Items.ValueCountSettings;
using Items.Delivery;
using Items;
using Lease;
using Map;
using Pact.PactIgnoredBonus;
using Pact;
using R3;
using RunHistory;
using Scene;
using Sounds;
using Tax;
using Telemetry;
using Tutorial.InGameTutorial;
using UI.Cursor;
using UI.PactHistory;
using UI.SelectableWindow.Cell;
using UI.Tips;
using UI;
using UnityEngine;
using Unlocks;
using Utility.SaveData;
using Utility.StringFormatter;

namespace GameState
{
    /// <summary>
    /// Initialize fetches GameStateUIManager with GetComponent and then uses it without a null
    /// check, so the attribute keeps that component present. The class passes itself as an
    /// IPauseSource when it pauses for Finalizing and Result, and when it leaves that pause for
    /// Jingle.
    /// </summary>
    [RequireComponent(typeof(GameStateUIManager))]
    public class GameStateManager : MonoBehaviour, IPauseSource
    {
        #region Nested Types / Constants

        /// <summary>
        /// Returned by RequestEnd. AcceptedReason is the reason actually in force, which can differ
        /// from the requested one when an earlier request or the recording runtime had already
        /// accepted another. IsFirstRequest is true only for the call that first accepted an end.
        /// Completion is the settlement task whose status gates the Jingle-to-Result step.
        /// </summary>
        internal readonly struct EndRequest
        {
            internal RunHistory.GameEndReason AcceptedReason { get; }

            internal bool IsFirstRequest { get; }

            internal Cysharp.Threading.Tasks.UniTask Completion { get; }

            internal EndRequest(
                RunHistory.GameEndReason acceptedReason,
                bool isFirstRequest,
                Cysharp.Threading.Tasks.UniTask completion)
            {
                AcceptedReason = acceptedReason;
                IsFirstRequest = isFirstRequest;
                Completion = completion;
            }
        }

        /// <summary>
        /// Snapshot of a repayment requirement taken before it is consumed, so the milestone
        /// records what was paid even after the WinCondition moves on to its next target. Type is
        /// "Item" or "Tag", as set by CaptureRunRepaymentRequirement.
        /// </summary>
        private readonly struct RunRepaymentRequirement
        {
            internal string Type { get; }

            internal string Id { get; }

            internal int RequiredCount { get; }

            internal RunRepaymentRequirement(string type, string id, int requiredCount)
            {
                Type = type;
                Id = id;
                RequiredCount = requiredCount;
            }
        }

        /// <summary>
        /// Declaration order is relied on. IsEndingGame, GotoPactSelect, RequestGameEnd and
        /// TryQuiesceForFinalization compare with "&gt;= Finalizing", so every member from
        /// Finalizing onward counts as an ending state. A new member must be placed on the correct
        /// side of Finalizing.
        /// </summary>
        internal enum GameSequence
        {
            Loading,
            Tutorial,
            Playing,
            PactSelect,
            Finalizing,
            Jingle,
            Result,
            End
        }

        /// <summary>
        /// Policy for when the game timer runs and which clock feeds elapsed time and the timer UI.
        /// One instance is created per Initialize by CreateTimerProgressLogic.
        /// </summary>
        internal interface IGameTimerProgressLogic
        {
            bool ShouldProgress(GameSequence gameSequence, InGameTutorialManager tutorialManager);
            float GetElapsedDeltaTime(float deltaTime, float unscaledDeltaTime);
            float GetUiDeltaTime();
            float GetUiAnimationTime();
        }

        /// <summary>
        /// In the default build the timer runs in Playing, and in Tutorial only while the tutorial
        /// manager allows it. It stops in PactSelect and every other state. It reads scaled Time
        /// values, so any Time.timeScale change speeds up or slows the countdown.
        /// </summary>
        private sealed class DefaultGameTimerProgressLogic : IGameTimerProgressLogic
        {
            bool IGameTimerProgressLogic.ShouldProgress(GameSequence gameSequence,
                InGameTutorialManager tutorialManager)
            {
                switch (gameSequence)
                {
                    case GameSequence.Tutorial:
                        // The Unity null check makes an unassigned or destroyed tutorial manager
                        // count as "do not progress".
                        return tutorialManager && tutorialManager.ShouldProgressGameTimer;
                    case GameSequence.Playing:
                        return true;
                    default:
                        return false;
                }
            }

            float IGameTimerProgressLogic.GetElapsedDeltaTime(float deltaTime, float unscaledDeltaTime)
            {
                return deltaTime;
            }

            float IGameTimerProgressLogic.GetUiDeltaTime()
            {
                return Time.deltaTime;
            }

            float IGameTimerProgressLogic.GetUiAnimationTime()
            {
                return Time.time;
            }
        }

        /// <summary>
        /// In the exhibition build the timer also runs during PactSelect. It uses unscaled delta
        /// and unscaled time, so time-scale changes do not slow or stop the countdown.
        /// </summary>
        private sealed class ExhibitionGameTimerProgressLogic : IGameTimerProgressLogic
        {
            bool IGameTimerProgressLogic.ShouldProgress(GameSequence gameSequence,
                InGameTutorialManager tutorialManager)
            {
                return gameSequence is GameSequence.Tutorial or GameSequence.Playing
                    or GameSequence.PactSelect;
            }

            float IGameTimerProgressLogic.GetElapsedDeltaTime(float deltaTime, float unscaledDeltaTime)
            {
                return unscaledDeltaTime;
            }

            float IGameTimerProgressLogic.GetUiDeltaTime()
            {
                return Time.unscaledDeltaTime;
            }

            float IGameTimerProgressLogic.GetUiAnimationTime()
            {
                return Time.unscaledTime;
            }
        }

        /// <summary>
        /// Minimum time in seconds spent in Jingle before Result. It is compared with
        /// _elapsedSequenceTime, which accumulates unscaled delta, so pausing does not extend it.
        /// </summary>
        private const float JingleStateTime = 5.0f;
        /// <summary>
        /// The longest time CompleteApplicationQuitAsync waits for end settlement before it quits
        /// anyway.
        /// </summary>
        private const int ApplicationQuitFinalizeTimeoutMilliseconds = 5000;

        /// <summary>
        /// Wraps the body of RequestEnd so the end-of-game critical path appears as one sample in
        /// the Unity Profiler.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker EndCriticalPathProfilerMarker =
            new("ZALRALIA.GameEnd.CriticalPath");

        // Result NPC utterances.
        private static readonly string[] ResultWinVoiceIds =
        {
            "lazy036",
            "lazy037",
            "lazy038"
        };

        /// <summary>
        /// PlayResultVoice picks one of these at random on defeat, after resetting the in-game
        /// voice play count; the win set above is used on victory.
        /// </summary>
        private static readonly string[] ResultLoseVoiceIds =
        {
            "lazy039",
            "lazy040",
            "lazy041"
        };

        #endregion

        #region Fields & State


        /// <summary>
        ///     唯一書き込み、new保護。
        /// </summary>
        public static GameStateManager Instance { get; private set; }

        /// <summary>
        /// All pause and time-scale calls go through here. It is prepared in Initialize and
        /// disposed at the end of OnDestroy.
        /// </summary>
        private readonly ZALRALIATimeScale _timeScale = new();

        private ICommonUIOverlayTerminalHandler _commonUIOverlayTerminalHandler;
        private IOrderGameEndHandler _orderGameEndHandler;
        /// <summary>
        /// _timer and _winCondition are created together in Initialize, and the timer receives the
        /// WinCondition. UpdateGameTimer advances both by the same delta so that remaining-time
        /// display and time-over checks agree.
        /// </summary>
        private Timer _timer;
        private IGameTimerProgressLogic _timerProgressLogic;
        private WinCondition _winCondition;
        /// <summary>
        /// Amount of the current requirement held right now, recomputed on every CheckWinCondition
        /// pass. It is not a running total across repayments.
        /// </summary>
        private int _currentDeliveredCount;
        private GameRuleExecutor _ruleExecutor;
        /// <summary>
        /// Mirrors IsDropMomokoAllowed for the current sequence. ChangeState rewrites it on every
        /// real transition, so it is true only while Playing.
        /// </summary>
        private readonly ReactiveProperty<bool> _canStartDropMomoko = new(false);
        /// <summary>
        /// The run-history lists below are cleared in Initialize, appended during play with
        /// non-decreasing elapsed times, and handed to RequestFinalizeActiveRun once an end is
        /// accepted.
        /// </summary>
        private readonly List<RunRepaymentMilestoneV1> _runRepaymentMilestones = new();
        private readonly List<RunPactHistoryEntryV1> _runPactHistory = new();
        private readonly List<RunLeaseHistoryEntryV2> _runLeaseHistory = new();
        private readonly List<RunPactAcquisitionContextV3> _runPactAcquisitionContexts = new();
        /// <summary>
        /// Index i holds the offer whose order is i + 1. RecordRunPactOfferStarted appends only
        /// when the order equals Count + 1, which keeps the "order - 1" lookups in the history and
        /// resolution handlers valid.
        /// </summary>
        private readonly List<RunPactOfferEventV3> _runPactOfferEvents = new();
        private readonly Subject<Unit> _onDestroyed = new();

        [SerializeField] private AudioClip _winJingle;
        [SerializeField] private AudioClip _loseJingle;
        /// <summary>
        /// Set by CheckWinCondition and by RequestEnd from the accepted reason. Once true, further
        /// win checks and pact selection stop. It also selects the jingle, the result voice and the
        /// Jingle move-input policy.
        /// </summary>
        private bool _isWin;

        /// <summary>
        ///     出現時の拡大時間。
        /// </summary>
        private const float SpawnDuration = 0.2f;

        /// <summary>
        ///     表示時間。
        /// </summary>
        private const float ShowDuration = 10f;

        /// <summary>
        ///     消滅時の縮小時間。
        /// </summary>
        private const float HideDuration = 2f;

        /// <summary>
        /// Serialized reference used without a null check in Initialize, OnRepayment and
        /// OnLeaseExecuted.
        /// </summary>
        [SerializeField] private ProgressIndicatorUIManager _progressIndicatorUI;
        private GameStateUIManager _uiManager;
        private IdleVoicePlayer _idleVoicePlayer;
        /// <summary>
        /// Starts as Loading. Only ChangeState writes it.
        /// </summary>
        private GameSequence _gameSequence = GameSequence.Loading;
        /// <summary>
        /// Unscaled seconds since the last real state change. ChangeState resets it, and Initialize
        /// resets it explicitly.
        /// </summary>
        private float _elapsedSequenceTime;
        /// <summary>
        /// Latches true on the first accepted end request and is never cleared. The pact, offer and
        /// lease recorders check it and stop appending after the boundary.
        /// </summary>
        private bool _hasAcceptedEndRequest;
        /// <summary>
        /// Reason, UTC time and elapsed seconds are captured once, on first acceptance, and reused
        /// by retries. The reason alone can later be replaced by the one the recording runtime
        /// reports.
        /// </summary>
        private GameEndReason _acceptedEndReason;
        private DateTimeOffset _acceptedEndAtUtc;
        private double _acceptedEndElapsedGameplaySeconds;
        /// <summary>
        /// A set, so repeated recipe IDs are ignored and each new ID is announced once through
        /// _onConsumedDemandRecipeRecorded.
        /// </summary>
        private readonly HashSet<string> _consumedDemandRecipeIDs = new();
        private readonly Subject<string> _onConsumedDemandRecipeRecorded = new();
        /// <summary>
        /// Taken once, on first acceptance. It is null when no provider was installed, no run is
        /// active, or the snapshot fails validation.
        /// </summary>
        private RunStatsSnapshotV1 _acceptedFinalStatsSnapshot;
        private Func<double, RunStatsSnapshotV1> _runFinalStatsSnapshotProvider;
        private RunUniqueObjectObservationCollector _runUniqueObjectObservations;
        /// <summary>
        /// Created on first acceptance. It is replaced only when the previous task faulted or was
        /// canceled. Update leaves Jingle only after its task is no longer pending.
        /// </summary>
        private UniTaskCompletionSource _endSettlementSource;
        private RunRecordingSession _runRecordingSession;
        /// <summary>
        /// These once-flags make the end steps idempotent, so retried or repeated RequestEnd calls
        /// do not reopen UI, replay jingles or rerun completed consequences.
        /// </summary>
        private bool _hasCompletedEndPresentation;
        private bool _hasCompletedEndJingleTransition;
        private bool _hasCompletedDirectResultTransition;
        private bool _hasAttemptedEndTween;
        private bool _hasAttemptedEndJingle;
        private bool _hasRecordedSteamStatsEnd;
        private bool _hasCompletedEndConsequences;
        private bool _hasReportedEndSettlementFailure;
        /// <summary>
        /// Set when OnWantsToQuit first intercepts a quit; while it is set, later quit attempts are
        /// refused and OnApplicationQuit's fallback is skipped.
        /// </summary>
        private bool _isApplicationQuitPending;
        /// <summary>
        /// Set just before the deferred Application.Quit so that the re-entered OnWantsToQuit lets
        /// the quit proceed.
        /// </summary>
        private bool _allowApplicationQuit;
        private OnRepaymentExecutor _onRepaymentExecutor;
        private PactPatronUsageTracker _pactPatronUsageTracker;
        private PactManager _pactManager;

        private BuffGemTracker _buffGemTracker;
        private PactEffectQueue _pactEffectQueue;
        private ResourceTagsRecorder _resourceTagsRecorder;
        private DeliveryDepositor _mainDepositor;
        /// <summary>
        /// Subscriptions for depositors other than the main one. The set beside it prevents double
        /// subscription, and both are disposed or cleared in OnDestroy.
        /// </summary>
        private readonly List<IDisposable> _extraItemDepositedSubscriptions = new();
        private readonly HashSet<DeliveryDepositor> _extraRepaymentItemDepositors = new();
        private IDisposable _itemDepositedSubscription;
        private IDisposable _repaymentRequirementChangedSubscription;
        /// <summary>
        /// Item ID to summed deposit delta since the last successful repayment. It is cleared after
        /// every repayment and whenever the main depositor changes.
        /// </summary>
        private readonly Dictionary<string, int> _repaymentItemCounts = new();
        private readonly Subject<ItemDepositedEvent> _onRepaymentItemDeposited = new();
        /// <summary>
        /// Added to the main tag recorder once per completed repayment in OnRepayment.
        /// </summary>
        private readonly TagCount _rewardTagCount = new TagCount("Stamp", 1);
        /// <summary>
        /// Reused for every delivered-count update; it is cleared before each append.
        /// </summary>
        private readonly StringBuilder _deliveredCountText = new();
        private GridManager _gridManager;
        private CursorHitChecker _cursorHitChecker;
        [SerializeField] private GameObject _cursorPointer;
        [SerializeField] private InGameTutorialManager _inGameTutorialManager;
        private WinLoseNotifier _winLoseNotifier;
        #endregion

        #region Unity / Init

        /// <summary>
        /// Does nothing until Initialize has set _uiManager and a result UI manager exists, because
        /// both are Unity-null checked first.
        /// </summary>
        public void SetResultTaxWindowController(TaxWindowController taxWindowController)
        {
            if (_uiManager && _uiManager.ResultUIManager)
            {
                TaxResultStatementPresenter.Initialize(taxWindowController,
                    _uiManager.ResultUIManager.transform);
            }
        }

        /// <summary>
        /// The handler is stored even when the UI is not ready. The cast passes null to the result
        /// UI when the handler is not a CommonUIController.
        /// </summary>
        public void SetCommonUIOverlayTerminalHandler(ICommonUIOverlayTerminalHandler terminalHandler)
        {
            _commonUIOverlayTerminalHandler = terminalHandler;
            _uiManager?.ResultUIManager?.SetCommonUIController(terminalHandler as CommonUIController);
        }

        #endregion // Unity / Init

        #region Timer / State Machine

        /// <summary>
        /// Dispatched map interactions are cancelled first, then the source is registered with the
        /// time scale, so pausing and cancelling happen in one call.
        /// </summary>
        public void Pause(IPauseSource source)
        {
            PlayerMapInteractionInputRouter.Instance.CancelDispatchedMapInteractions();
            this._timeScale.Pause(source);
        }

        public void SetTimeScale(float timeScale)
        {
            this._timeScale.SetTimeScale(timeScale);
        }

        public void ExitPause(IPauseSource source)
        {
            this._timeScale.ExitPause(source);
        }

        public float GetPauseAwareUnscaledDeltaTime()
        {
            return this._timeScale.GetPauseAwareUnscaledDeltaTime();
        }

        /// <summary>
        /// Valid only after Initialize has created the timer.
        /// </summary>
        public bool HasTimerStarted => _timer.HasTimerStarted;

        public float GetRemainingTime()
        {
            return _timer.GetRemainingTime();
        }

        /// <summary>
        /// Returns the normalized reachable-end gameplay clock.
        /// This is a Run snapshot boundary, not a replacement for the mutable gameplay timer.
        /// </summary>
        public double GetElapsedGameplaySeconds()
        {
            // Reads the WinCondition's elapsed clock and clamps it at zero. Before Initialize it
            // returns 0.
            return Math.Max(0.0, _winCondition?.GetElapsedTime() ?? 0.0f);
        }

        /// <summary>
        /// The delegate is bound to the WinCondition in place when the property is read, so reading
        /// it before Initialize throws.
        /// </summary>
        public Func<(string tag, int count)> getCurrentTargetTagCount => _winCondition.GetTargetTagCount;

        /// <summary>
        /// Static and shared. ChangeState into PactSelect resets it to false, and Update returns to
        /// Playing once other code sets it true.
        /// </summary>
        public static bool isSelectedPact { get; set; } = false;

        /// <summary>
        /// Static, so it survives instance destruction, and Initialize does not reset it.
        /// </summary>
        public static void SetMissionType(MissionType missionType)
        {
            _missionType = missionType;
        }

        public static MissionType GetMissionType()
        {
            return _missionType;
        }

        public void SetRuleExecutor(GameRuleExecutor gameRuleExecutor)
        {
            _ruleExecutor = gameRuleExecutor;
        }

        private static MissionType _missionType = MissionType.Undefined;

        public bool CanStartDropMomoko => _canStartDropMomoko.Value;
        public Observable<bool> CanStartDropMomokoChanged => _canStartDropMomoko;

        public bool IsEndingGame()
        {
            // Depends on the enum order: Finalizing, Jingle, Result and End all count as ending.
            return _gameSequence >= GameSequence.Finalizing;
        }

        public bool IsPlayingGame()
        {
            // PactSelect is excluded, so Update does not run CheckWinCondition while a pact window
            // is open.
            return _gameSequence is GameSequence.Playing or GameSequence.Tutorial;
        }

        internal static bool IsDropMomokoAllowed(GameSequence gameSequence)
        {
            return gameSequence == GameSequence.Playing;
        }

        internal RunUniqueObjectObservationCollector RunUniqueObjectObservations =>
            _runUniqueObjectObservations;

        /// <summary>
        /// End has no case of its own in ChangeState or ApplyOrderStatePolicy. The transition
        /// therefore only updates the sequence, the drop flag and the sequence clock before the
        /// buff manager prepares for scene exit.
        /// </summary>
        public void ExitGame()
        {
            ChangeState(GameSequence.End);
            BuffManager.PlayerBuffManager?.PrepareForSceneExit();
        }

        public Observable<Unit> OnDestroyed => _onDestroyed;

        /// <summary>
        /// True only for End; Finalizing, Jingle and Result return false here even though
        /// IsEndingGame is true for them.
        /// </summary>
        public bool IsGameOver => _gameSequence == GameSequence.End;

        internal bool IsVictoryResult => _isWin;

        public int GetCurrentProgress()
        {
            return _winCondition.CurrentProgress;
        }

        public int GetTargetProgress()
        {
            return _winCondition.TargetProgress;
        }

        public int GetTargetCount()
        {
            return _winCondition.GetTargetCount();
        }


        public OnRepaymentExecutor GetOnRepaymentExecutor()
        {
            return _onRepaymentExecutor;
        }

        public void SetPactPatronUsageTracker(PactPatronUsageTracker tracker)
        {
            _pactPatronUsageTracker = tracker;
        }

        public PactPatronUsageTracker GetPactPatronUsageTracker()
        {
            return _pactPatronUsageTracker;
        }

        public void SetPactManager(PactManager pactManager)
        {
            _pactManager = pactManager;
        }

        public PactManager GetPactManager()
        {
            return _pactManager;
        }

        /// <summary>
        /// Buff獲得オブジェクトの割合を見るので
        /// Buff関連で使われる、ゲーム終了のタイミングで解除する。
        /// </summary>
        public void SetBuffGemTracker(BuffGemTracker tracker)
        {
            _buffGemTracker = tracker;
        }

        public BuffGemTracker GetBuffGemTracker()
        {
            return _buffGemTracker;
        }

        /// <summary>
        /// PactのキューはGameplay state内のキューで扱う
        /// </summary>
        public void SetPactEffectQueue(PactEffectQueue queue)
        {
            _pactEffectQueue = queue;
        }

        public PactEffectQueue GetPactEffectQueue()
        {
            return _pactEffectQueue;
        }

        public Observable<string> ConsumedDemandRecipeRecorded => _onConsumedDemandRecipeRecorded;

        /// <summary>
        /// Blank IDs and IDs already in the set are ignored, so subscribers see each recipe at most
        /// once. Initialize clears the set for a new session.
        /// </summary>
        public void RecordConsumedDemandRecipe(string recipeID)
        {
            if (string.IsNullOrWhiteSpace(recipeID)) return;
            if (!_consumedDemandRecipeIDs.Add(recipeID)) return;
            _onConsumedDemandRecipeRecorded.OnNext(recipeID);
        }

        public bool HasConsumedDemandRecipe(string recipeID)
        {
            return !string.IsNullOrWhiteSpace(recipeID) && _consumedDemandRecipeIDs.Contains(recipeID);
        }

        public ResourceTagsRecorder GetTagsRecorder()
        {
            return _resourceTagsRecorder;
        }

        public Observable<ItemDepositedEvent> RepaymentItemDeposited => _onRepaymentItemDeposited;
        /// <summary>
        /// Set true by SetMainTagRecorder and never reset. Update runs win checks only once it is
        /// true.
        /// </summary>
        public bool IsSetRecorder { get; private set; }

        public GridManager GetGridManager()
        {
            return _gridManager;
        }

        public bool IsSetGridManager { get; private set; }

        public CursorHitChecker GetCursorHitChecker()
        {
            return _cursorHitChecker;
        }

        public void SetCursorHitChecker(CursorHitChecker cursorHitChecker)
        {
            _cursorHitChecker = cursorHitChecker;
        }

        public GameObject GetCursorPointer()
        {
            return _cursorPointer;
        }

        /// <summary>
        ///     Binds the validated public entry point's single recording session before any
        ///     recorded gameplay state can emit or accept a terminal request.
        /// </summary>
        internal void Initialize(
            RunRecordingSession runRecordingSession,
            IOrderGameEndHandler orderGameEndHandler)
        {
            // Checked before anything is stored, so a null handler leaves the component untouched.
            if (orderGameEndHandler == null)
                throw new ArgumentNullException(nameof(orderGameEndHandler));

            // The runtime validates the session first; if it throws, no field has been assigned
            // yet.
            RunRecordingRuntime.EnsureSessionCanInitializeGameState(runRecordingSession);
            _runRecordingSession = runRecordingSession;
            _orderGameEndHandler = orderGameEndHandler;

            // Only the first manager becomes Instance. A later one destroys this component and
            // returns, so it never subscribes, clears history or builds a WinCondition. Until
            // destruction its Update returns early because _winCondition stays null.
            if (!Instance)
            {
                Instance = this;
            }
            else
            {
                Destroy(this);
                return;
            }
            _timeScale.InitializeForGameplay();

            // The quit hook is removed again in OnDestroy.
            Application.wantsToQuit += OnWantsToQuit;

            // 試行ごとの提案記録を現在試行と同時に一度だけ初期化する。
            PactHistoryStore.Clear();
            PactOfferTelemetry.Reset();
            // AddTo ties each subscription to this component, so it ends when the component is
            // destroyed.
            PactHistoryStore.Recorded
                .Subscribe(RecordRunPactHistoryEntry)
                .AddTo(this);
            PactOfferTelemetry.OfferStarted
                .Subscribe(RecordRunPactOfferStarted)
                .AddTo(this);
            PactOfferTelemetry.OfferResolved
                .Subscribe(RecordRunPactOfferResolved)
                .AddTo(this);

            // Clearing here makes every history list and the recipe set start empty for the newly
            // bound session.
            _consumedDemandRecipeIDs.Clear();
            _runRepaymentMilestones.Clear();
            _runPactHistory.Clear();
            _runLeaseHistory.Clear();
            _runPactAcquisitionContexts.Clear();
            _runPactOfferEvents.Clear();
            // The collector reads state through delegates: game mode, whether the end is accepted,
            // elapsed time and the milestone list. It therefore sees current values rather than
            // values fixed when it was created.
            _runUniqueObjectObservations =
                RunUniqueObjectObservationCollector.CreateForSession(
                    runRecordingSession,
                    StaticStateHolders.CurrentGameMode.Get,
                    () => _hasAcceptedEndRequest,
                    GetElapsedGameplaySeconds,
                    () => _runRepaymentMilestones);
            // The provider must be installed after this point through
            // SetRunFinalStatsSnapshotProvider; otherwise the final stats snapshot is null.
            _acceptedFinalStatsSnapshot = null;
            _runFinalStatsSnapshotProvider = null;
            _uiManager = GetComponent<GameStateUIManager>();

            // Neither end canvas blocks input until PresentWinRequired or PresentLoseRequired
            // turns the matching one on.
            _uiManager.LoseUICanvasGroup.blocksRaycasts = false;
            _uiManager.WinUICanvasGroup.blocksRaycasts = false;

            // OnWin and OnLose run once, from CompleteAcceptedEndConsequencesOnce after
            // settlement. The progress recorder and both reroll schedulers are registered for both
            // outcomes.
            _winLoseNotifier = new WinLoseNotifier();
            AdvGameProgressRecorder advGameProgressRecorder = new AdvGameProgressRecorder();
            _winLoseNotifier.RegisterOnWin(advGameProgressRecorder);
            _winLoseNotifier.RegisterOnLose(advGameProgressRecorder);

            OfficeInitialPointRerollScheduler officeInitialPointRerollScheduler = new ();
            _winLoseNotifier.RegisterOnWin(officeInitialPointRerollScheduler);
            _winLoseNotifier.RegisterOnLose(officeInitialPointRerollScheduler);

            Tax.OfficeTaxRerollScheduler officeTaxRerollScheduler = new Tax.OfficeTaxRerollScheduler();
            _winLoseNotifier.RegisterOnWin(officeTaxRerollScheduler);
            _winLoseNotifier.RegisterOnLose(officeTaxRerollScheduler);


            // Difficulty unlocks are registered only for a win, with the unlock manager chosen by
            // game mode. Other modes register no unlock listener.
            switch (StaticStateHolders.CurrentGameMode.Get)
            {
                case GameMode.NormalGame:
                case GameMode.TutorialGame:
                {
                    _winLoseNotifier.RegisterOnWin(new DifficultyUnlockManager());
                }
                    break;
                case GameMode.SpecialMission:
                {
                    _winLoseNotifier.RegisterOnWin(new SpecialMissionDifficultyUnlockManager());
                }
                    break;
            }

            // In tutorial mode the tutorial manager is also told about a win.
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame)
            {
                _winLoseNotifier.RegisterOnWin(_inGameTutorialManager);
            }

            // On a fresh component _gameSequence is already Loading, so this call returns without
            // side effects. That is why the next line resets the sequence clock explicitly.
            ChangeState(GameSequence.Loading);
            _elapsedSequenceTime = 0f;
            _winCondition = new WinCondition(StaticStateHolders.CurrentDifficulty.Get);
            // Any change to the repayment requirement refreshes the requirement text and sprites.
            // The subscription is disposed in OnDestroy.
            _repaymentRequirementChangedSubscription =
                _winCondition.RepaymentRequirementChanged.Subscribe(_ =>
                    RefreshRepaymentRequirementView());
            _timer = new Timer(_uiManager, _winCondition);
            // The timer policy is fixed here from the build type and does not change during the
            // session.
            _timerProgressLogic = CreateTimerProgressLogic(BuildDefinition.CurrentBuild);
            _currentDeliveredCount = 0;
            _onRepaymentExecutor = new OnRepaymentExecutor();

            // The indicator starts with the initial target count; OnLeaseExecuted adds indicators
            // as leases raise the target.
            _progressIndicatorUI.Initialize(_winCondition.TargetProgress);
            UpdateNormaText();
            UpdateDeliveredCount(0);
            _timer.UpdateTimerText(); // 初期状態を更新
        }

        /// <summary>
        ///     Installed by the accepted recorded-Run activation. Terminal reasons may choose the
        ///     elapsed time passed to it.
        /// </summary>
        internal void SetRunFinalStatsSnapshotProvider(Func<double, RunStatsSnapshotV1> provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            // After acceptance the snapshot has already been taken or skipped, so a late provider
            // could never be used and is rejected instead.
            if (_hasAcceptedEndRequest)
                throw new InvalidOperationException(
                    "Final Stats capture cannot be configured after the Run end was accepted.");
            _runFinalStatsSnapshotProvider = provider;
        }

        private void Update()
        {
            // Accumulated unscaled, so the Jingle wait keeps counting while the game is paused or
            // time-scaled.
            _elapsedSequenceTime += Time.unscaledDeltaTime;

            // WinCond自体の生成が終わる前に呼ばれてしまうことがあるので
            if (_winCondition == null) return;

            // The win check runs before the switch, and the switch reads _gameSequence afterwards.
            // A repayment that moves the state to PactSelect or into an ending state this frame is
            // therefore handled by the new state's case in the same frame.
            if (IsSetRecorder && IsPlayingGame()) CheckWinCondition();

            switch (_gameSequence)
            {
                // When the tutorial ends, the state becomes Playing but the rest of this case
                // still runs this frame. The timer update then sees Playing and progresses.
                case GameSequence.Tutorial:
                    if (_inGameTutorialManager.IsTutorialEnd)
                    {
                        ChangeState(GameSequence.Playing);
                    }

                    if (IsSetRecorder)
                    {
                        _uiManager.ownTagUIManager?.UpdateCount(_resourceTagsRecorder);
                    }

                    UpdateGameTimerIfNeeded();
                    // Time-over ends the game with DefeatTimeUp. RequestGameEnd ignores it once
                    // the sequence has reached Finalizing.
                    if (_winCondition.IsTimeOver())
                    {
                        Lose();
                    }

                    break;
                case GameSequence.Playing:
                    if (IsSetRecorder)
                    {
                        _uiManager.ownTagUIManager?.UpdateCount(_resourceTagsRecorder);
                    }

                    UpdateGameTimerIfNeeded();
                    if (_winCondition.IsTimeOver())
                    {
                        Lose();
                    }

                    break;
                case GameSequence.PactSelect:
                    // Under the default policy ShouldProgress is false in PactSelect, and the &&
                    // short-circuit skips IsTimeOver. Time can run out during pact selection only
                    // in exhibition builds.
                    if (UpdateGameTimerIfNeeded() && _winCondition.IsTimeOver())
                    {
                        Lose();
                        break;
                    }

                    // Some other code sets the static flag when a pact is chosen. The game then
                    // returns to Playing and the repayment-supplies tip may show.
                    if (isSelectedPact)
                    {
                        ChangeState(GameSequence.Playing);
                        InGameTipNotifier.TryShowOnce(
                            InGameTipRequest.FromTipsId("RepaymentSupplies", null,
                                "InGameMission8_hint_sprite_p4"),
                            TipsPresentation.Pause);
                    }

                    break;
                // Ending states do no per-frame work; progress there is driven by RequestEnd and
                // by settlement.
                case GameSequence.Finalizing:
                case GameSequence.Result:
                case GameSequence.End:
                    break;
                case GameSequence.Jingle:
                    // Three conditions must all hold: settlement is no longer pending, no BGM is
                    // playing, and more than JingleStateTime unscaled seconds have passed. For
                    // example, if settlement ends at 2 s and BGM stops at 3 s, Result starts on
                    // the first frame after 5 s.
                    if (IsEndSettlementReadyForResult() &&
                        !BGMManager.Instance.IsBGMPlaying() && _elapsedSequenceTime > JingleStateTime)
                    {
                        ChangeState(GameSequence.Result);
                    }

                    break;
            }
        }

        /// <returns>タイマーを進めた場合 true。</returns>
        private bool UpdateGameTimerIfNeeded()
        {
            // Returns true whenever the policy allows progress, even if the timer has not started
            // and UpdateGameTimer returns early.
            if (_timerProgressLogic == null) return false;

            if (!_timerProgressLogic.ShouldProgress(_gameSequence, _inGameTutorialManager)) return false;

            UpdateGameTimer(_timerProgressLogic);
            return true;
        }

        private void UpdateGameTimer(IGameTimerProgressLogic timerProgressLogic)
        {
            // Nothing advances before StartTimer. WinCondition and Timer receive the same delta,
            // then the text is redrawn with the policy's UI delta and animation time.
            if (_timer == null) return;
            if (!_timer.HasTimerStarted) return;

            float elapsedDeltaTime = timerProgressLogic.GetElapsedDeltaTime(
                Time.deltaTime,
                Time.unscaledDeltaTime);
            _winCondition.UpdateElapsedTime(elapsedDeltaTime);
            _timer.UpdateElapsedTime(elapsedDeltaTime);

            _timer.UpdateTimerText(
                timerProgressLogic.GetUiDeltaTime(),
                timerProgressLogic.GetUiAnimationTime());
        }

        internal static IGameTimerProgressLogic CreateTimerProgressLogic(
            BuildDefinition.BuildType buildType)
        {
            // A new policy object on every call; every non-exhibition build gets the default
            // policy.
            return buildType == BuildDefinition.BuildType.Exhibition
                ? new ExhibitionGameTimerProgressLogic()
                : new DefaultGameTimerProgressLogic();
        }

        private void ChangeState(GameSequence inGameSequence)
        {
            // Re-entering the current state is a no-op, so side effects such as opening the pact
            // window or pausing are not repeated. EnsureEndJingleTransition and
            // EnsureDirectResultTransition reapply them explicitly for that reason.
            if (_gameSequence == inGameSequence) return;

            // The sequence, drop flag and clock change before the per-state effects run, so the
            // new state is in place even if an effect below throws.
            _gameSequence = inGameSequence;
            _canStartDropMomoko.Value = IsDropMomokoAllowed(inGameSequence);
            _elapsedSequenceTime = 0;
            ApplyOrderStatePolicy(inGameSequence, _orderGameEndHandler);

            switch (inGameSequence)
            {
                case GameSequence.Tutorial:
                    PlayerActionMap.Instance.Enable();
                    break;
                case GameSequence.PactSelect:
                    isSelectedPact = false;
                    _uiManager.OpenPactWindow();
                    break;
                case GameSequence.Jingle:
                    ApplyJingleStateSideEffects();
                    break;
                // Finalizing turns off every input map and pauses with this manager as the source;
                // Jingle later leaves that pause.
                case GameSequence.Finalizing:
                    ActionMapSwitcher.Instance.DisableAllMaps();
                    Pause(this);
                    break;
                case GameSequence.Result:
                    ApplyResultStateSideEffects();
                    break;
            }
        }

        internal static void ApplyOrderStatePolicy(
            GameSequence gameSequence,
            IOrderGameEndHandler orderGameEndHandler)
        {
            // A null handler is tolerated, and states other than Finalizing and Result leave
            // orders alone.
            switch (gameSequence)
            {
                case GameSequence.Finalizing:
                    orderGameEndHandler?.StopAcceptingOrdersForGameEnd();
                    break;
                case GameSequence.Result:
                    orderGameEndHandler?.HideOrderUIForResult();
                    break;
            }
        }

        public WinCondition GetWinCondition()
        {
            return _winCondition;
        }

        public void CheckWinCondition()
        {
            //既に勝利していたら判定しない
            //重複防止(未然防止)
            if (_isWin) return;

            // The existing comments explain the early return. When a requirement does exist, the
            // displayed count is refreshed before the tutorial and progress gates, so the player
            // sees holdings even while progress is blocked.
            ValueCount _targetValueCount = _winCondition.GetTargetValueCount();
            if (_targetValueCount == null)
            {
                //予期せぬ事態:目標設定が見つからない場合は判定しない
                return;
            }


            _currentDeliveredCount = GetCurrentRepaymentCount(_targetValueCount);
            UpdateDeliveredCount(_currentDeliveredCount);

            if (_gameSequence == GameSequence.Tutorial && !_inGameTutorialManager.CanProgressGameProgress)
            {
                return;
            }

            if (!_winCondition.CanProgressGame(_currentDeliveredCount))
            {
                return;
            }

            // The loop allows several repayments in one call when holdings cover successive
            // requirements. Each pass re-reads the requirement, which may change after
            // AddProgress. For an item requirement of 5 with 7 deposited, the check passes because
            // 7 >= 5, and ResetRepaymentProgress then clears all item counts, so the surplus of 2
            // does not carry over.
            bool hasProgressed = false;
            while (!_isWin)
            {
                //納品目標の変化をみる
                _targetValueCount = _winCondition.GetTargetValueCount();
                _currentDeliveredCount = GetCurrentRepaymentCount(_targetValueCount);
                UpdateDeliveredCount(_currentDeliveredCount);

                //もし現在のスタンプの数が1未満だったら判定しない
                if (!_winCondition.CanProgressGame(_currentDeliveredCount)) break;

                // Captured before consumption. CaptureRunRepaymentRequirement throws for a
                // non-positive count or a missing ID, and that exception leaves this method.
                RunRepaymentRequirement runRequirement = CaptureRunRepaymentRequirement(_targetValueCount);
                if (!TryConsumeRepaymentRequirement(_targetValueCount)) break;

                _winCondition.AddProgress();
                // Only item counts are cleared here; tag requirements were already consumed
                // through the recorder.
                ResetRepaymentProgress();
                // The milestone is recorded in finally, after AddProgress, so the history keeps
                // one entry per counted repayment even if OnRepayment throws.
                try
                {
                    OnRepayment(_targetValueCount);
                }
                finally
                {
                    RecordRunRepaymentMilestone(runRequirement);
                }

                hasProgressed = true;
                // Checked after every repayment. On a win the Cleared request is made and the loop
                // ends, and because _isWin is now true, GotoPactSelect returns immediately.
                _isWin = _winCondition.IsWon();
                if (_isWin)
                {
                    RequestGameEnd(GameEndReason.Cleared);
                    break;
                }
            }

            // Pact selection opens at most once per call, however many repayments happened in the
            // loop.
            if (hasProgressed)
            {
                GotoPactSelect();
            }
        }

        private int GetCurrentRepaymentCount(ValueCount requirement)
        {
            // Tag requirements read the tag recorder's count, or 0 when no recorder is set. Item
            // requirements read the summed deposits. Any other requirement type yields 0, which
            // CanProgressGame then receives.
            return requirement switch
            {
                TagCount tag => _resourceTagsRecorder?.GetCount(tag.TagID) ?? 0,
                ItemCount item => _repaymentItemCounts.GetValueOrDefault(item.ItemID),
                _ => 0
            };
        }

        private static RunRepaymentRequirement CaptureRunRepaymentRequirement(ValueCount requirement)
        {
            if (requirement == null) throw new ArgumentNullException(nameof(requirement));
            // Zero or negative counts are rejected so every recorded milestone has a positive
            // RequiredCount.
            if (requirement.Count <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(requirement),
                    "A repayment requirement must be positive.");

            // Only ItemCount and TagCount with a non-blank ID are accepted; every other case
            // throws ArgumentException.
            switch (requirement)
            {
                case ItemCount item when !string.IsNullOrWhiteSpace(item.ItemID):
                    return new RunRepaymentRequirement("Item", item.ItemID, item.Count);
                case TagCount tag when !string.IsNullOrWhiteSpace(tag.TagID):
                    return new RunRepaymentRequirement("Tag", tag.TagID, tag.Count);
                default:
                    throw new ArgumentException(
                        "A repayment requirement must be an ItemCount or TagCount with a stable ID.",
                        nameof(requirement));
            }
        }

        private void RecordRunRepaymentMilestone(RunRepaymentRequirement requirement)
        {
            // Without an active run nothing is recorded, and the milestone list stays empty.
            if (!RunRecordingRuntime.HasActiveRun) return;

            double elapsedGameplay = GetElapsedGameplaySeconds();
            // Keeps milestone times non-decreasing. If the clock reads 41.8 but the last milestone
            // is at 42.0, the new entry is stamped 42.0.
            if (_runRepaymentMilestones.Count > 0)
            {
                elapsedGameplay = Math.Max(
                    elapsedGameplay,
                    _runRepaymentMilestones[^1].completedAtElapsedGameplaySeconds);
            }

            // Order is 1-based, and checked arithmetic throws on overflow. This runs after
            // AddProgress, so TargetProgress is the target after this repayment: with 3 prior
            // milestones and a target of 5, order 4 passes the check.
            int completedRepaymentCount = checked(_runRepaymentMilestones.Count + 1);
            int postCompletionTarget = _winCondition.TargetProgress;
            if (postCompletionTarget < completedRepaymentCount)
                throw new InvalidOperationException(
                    "The repayment target cannot be below the completed repayment count.");

            _runRepaymentMilestones.Add(new RunRepaymentMilestoneV1
            {
                order = completedRepaymentCount,
                requirementType = requirement.Type,
                requirementId = requirement.Id,
                requiredCount = requirement.RequiredCount,
                completedAtElapsedGameplaySeconds = elapsedGameplay,
                targetRepaymentCountAfterCompletion = postCompletionTarget
            });
        }

        internal static bool IsPactOfferTelemetryOverflow(int offerOrder)
        {
            // Offers numbered above 256 are not recorded, and history entries that reference them
            // are skipped, so both lists stay consistent.
            return offerOrder > 256;
        }

        private void RecordRunPactHistoryEntry(PactHistoryRecordedEntry recordedEntry)
        {
            // Once the boundary has been accepted, late event subscribers must not create a
            // post-boundary acquisition or append it to the already-final history.
            if (_hasAcceptedEndRequest) return;

            if (!RunRecordingRuntime.HasActiveRun ||
                !RunRecordingRuntime.IsCurrentSession(_runRecordingSession)) return;

            PactCellSnapshot snapshot = recordedEntry.Snapshot;
            PactAcquisitionSource source = recordedEntry.Source;
            // An entry without a snapshot, a PactID or a source is logged and dropped; the
            // acquisition order is not advanced.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.PactID) || source == null)
            {
                Debug.LogError("PactHistory recorded an entry without a stable PactID; " +
                               "the Run entry was skipped.");
                return;
            }

            if (source.OfferOrder.HasValue)
            {
                if (IsPactOfferTelemetryOverflow(source.OfferOrder.Value)) return;
            }

            // The acquisition time is the largest of the clock, the last milestone time and the
            // last acquisition time, so it never precedes earlier records.
            double elapsedGameplay = GetElapsedGameplaySeconds();
            if (_runRepaymentMilestones.Count > 0)
            {
                elapsedGameplay = Math.Max(
                    elapsedGameplay,
                    _runRepaymentMilestones[^1].completedAtElapsedGameplaySeconds);
            }

            if (_runPactHistory.Count > 0)
            {
                elapsedGameplay = Math.Max(
                    elapsedGameplay,
                    _runPactHistory[^1].acquiredAtElapsedGameplaySeconds);
            }

            int acquisitionOrder = checked(_runPactHistory.Count + 1);
            RunPactOfferEventV3 matchedOfferEvent = null;
            if (source.OfferOrder.HasValue)
            {
                // Offer order N maps to index N - 1. An order that points past the recorded offers
                // is logged and the whole entry is dropped.
                int offerIndex = source.OfferOrder.Value - 1;
                if (offerIndex < 0 || offerIndex >= _runPactOfferEvents.Count)
                {
                    Debug.LogError("PactHistory referenced an Offer that was not recorded.");
                    return;
                }

                matchedOfferEvent = _runPactOfferEvents[offerIndex];
            }

            // The history entry and the acquisition context share acquisitionOrder and are
            // appended together, so the two lists stay index-aligned.
            _runPactHistory.Add(new RunPactHistoryEntryV1
            {
                pactId = snapshot.PactID,
                acquisitionOrder = acquisitionOrder,
                acquiredAfterRepaymentCount = _runRepaymentMilestones.Count,
                acquiredAtElapsedGameplaySeconds = elapsedGameplay
            });
            _runPactAcquisitionContexts.Add(new RunPactAcquisitionContextV3
            {
                acquisitionOrder = acquisitionOrder,
                sourceType = ToRunPactSourceType(source.SourceType),
                sourceId = source.SourceID,
                offerOrder = source.OfferOrder
            });
            // Links the offer back to the acquisition it produced.
            if (matchedOfferEvent != null)
                matchedOfferEvent.acquisitionOrder = acquisitionOrder;
        }

        private void RecordRunPactOfferStarted(PactOfferStartedEvent startedEvent)
        {
            if (_hasAcceptedEndRequest) return;
            if (!RunRecordingRuntime.HasActiveRun ||
                !RunRecordingRuntime.IsCurrentSession(_runRecordingSession)) return;
            if (IsPactOfferTelemetryOverflow(startedEvent.OfferOrder)) return;
            // Offers must arrive in strict sequence starting at 1 and must carry at least one
            // option. Anything else is logged and skipped.
            if (startedEvent.OfferOrder != _runPactOfferEvents.Count + 1 ||
                startedEvent.Snapshot?.Options == null ||
                startedEvent.Snapshot.Options.Length == 0)
            {
                Debug.LogError("PactOffer started with a non-canonical order or without options.");
                return;
            }

            PactOfferOptionSnapshot[] sourceOptions = startedEvent.Snapshot.Options;
            RunPactOfferOptionV3[] options = new RunPactOfferOptionV3[sourceOptions.Length];
            // Copies each option and its bonuses into the run-history types. IsAlways maps to
            // "Always", and any other option to "Rolled".
            for (int optionIndex = 0; optionIndex < sourceOptions.Length; optionIndex++)
            {
                PactOfferOptionSnapshot sourceOption = sourceOptions[optionIndex];
                PactOfferBonusSnapshot[] sourceBonuses = sourceOption.OfferedBonuses;
                RunPactOfferedBonusV3[] bonuses = new RunPactOfferedBonusV3[sourceBonuses.Length];
                for (int bonusIndex = 0; bonusIndex < sourceBonuses.Length; bonusIndex++)
                {
                    PactOfferBonusSnapshot sourceBonus = sourceBonuses[bonusIndex];
                    bonuses[bonusIndex] = new RunPactOfferedBonusV3
                    {
                        bonusType = sourceBonus.BonusType.ToString(),
                        rewardKind = sourceBonus.RewardKind,
                        rewardId = sourceBonus.RewardID,
                        offeredCount = sourceBonus.OfferedCount
                    };
                }

                options[optionIndex] = new RunPactOfferOptionV3
                {
                    pactId = sourceOption.PactID,
                    optionType = sourceOption.IsAlways ? "Always" : "Rolled",
                    offeredBonuses = bonuses
                };
            }

            // Every offer starts with the "UnresolvedAtRunEnd" sentinel and no selection. An offer
            // still open when the run ends keeps that value in the final history.
            _runPactOfferEvents.Add(new RunPactOfferEventV3
            {
                offerOrder = startedEvent.OfferOrder,
                offeredAfterRepaymentCount = _runRepaymentMilestones.Count,
                options = options,
                resolution = "UnresolvedAtRunEnd",
                selectedOptionIndex = null,
                acquisitionOrder = null,
                bonusGrantResults = Array.Empty<RunPactBonusGrantResultV3>()
            });
        }

        private void RecordRunPactOfferResolved(PactOfferResolvedEvent resolvedEvent)
        {
            if (_hasAcceptedEndRequest) return;
            if (!RunRecordingRuntime.HasActiveRun ||
                !RunRecordingRuntime.IsCurrentSession(_runRecordingSession)) return;
            if (IsPactOfferTelemetryOverflow(resolvedEvent.OfferOrder)) return;

            // Uses the same order - 1 indexing as the history recorder; unknown orders are logged
            // and ignored.
            int offerIndex = resolvedEvent.OfferOrder - 1;
            if (offerIndex < 0 || offerIndex >= _runPactOfferEvents.Count)
            {
                Debug.LogError("PactOffer resolved an Offer that was not recorded.");
                return;
            }

            RunPactOfferEventV3 runOfferEvent = _runPactOfferEvents[offerIndex];
            // Only the sentinel value may be overwritten, so a second resolution of the same offer
            // is logged and ignored.
            if (runOfferEvent.resolution != "UnresolvedAtRunEnd")
            {
                Debug.LogError("PactOffer was resolved more than once.");
                return;
            }

            runOfferEvent.resolution = ToRunPactOfferResolution(resolvedEvent.Resolution);
            runOfferEvent.selectedOptionIndex = resolvedEvent.SelectedOptionIndex;
            // The offer's stored grant results are replaced by copies of the incoming results.
            PactIgnoredBonusGrantResult[] sourceResults = resolvedEvent.BonusGrantResults;
            RunPactBonusGrantResultV3[] targetResults =
                new RunPactBonusGrantResultV3[sourceResults.Length];
            for (int resultIndex = 0; resultIndex < sourceResults.Length; resultIndex++)
            {
                PactIgnoredBonusGrantResult sourceResult = sourceResults[resultIndex];
                targetResults[resultIndex] = new RunPactBonusGrantResultV3
                {
                    bonusType = sourceResult.BonusType.ToString(),
                    rewardKind = sourceResult.RewardKind,
                    rewardId = sourceResult.RewardID,
                    offeredCount = sourceResult.OfferedCount,
                    grantedCount = sourceResult.GrantedCount
                };
            }

            runOfferEvent.bonusGrantResults = targetResults;
        }

        private static string ToRunPactSourceType(PactAcquisitionSourceType sourceType)
        {
            // Maps each known source type to a fixed string. An enum value without a case throws,
            // which would surface through the history subscription.
            switch (sourceType)
            {
                case PactAcquisitionSourceType.MainPoolChoice: return "MainPoolChoice";
                case PactAcquisitionSourceType.MainPoolAlways: return "MainPoolAlways";
                case PactAcquisitionSourceType.OtherPoolChoice: return "OtherPoolChoice";
                case PactAcquisitionSourceType.TradeReward: return "TradeReward";
                default:
                    throw new ArgumentOutOfRangeException(nameof(sourceType), sourceType, null);
            }
        }

        private static string ToRunPactOfferResolution(PactOfferResolution resolution)
        {
            switch (resolution)
            {
                // Selected is written as "Picked". The other two keep their names, and unknown
                // values throw.
                case PactOfferResolution.Selected: return "Picked";
                case PactOfferResolution.Skipped: return "Skipped";
                case PactOfferResolution.Rerolled: return "Rerolled";
                default:
                    throw new ArgumentOutOfRangeException(nameof(resolution), resolution, null);
            }
        }

        private bool TryConsumeRepaymentRequirement(ValueCount requirement)
        {
            switch (requirement)
            {
                // Tag requirements are consumed through the recorder with the repayment expense
                // reason, and a missing recorder counts as failure. Item requirements are only
                // compared here; the counts are cleared afterwards by ResetRepaymentProgress.
                case TagCount tag:
                    return _resourceTagsRecorder?.TryConsume(
                               tag, StatsCashReason.RepaymentExpense) ?? false;
                case ItemCount item:
                    return _repaymentItemCounts.GetValueOrDefault(item.ItemID) >= item.Count;
                default:
                    return false;
            }
        }

        private void ResetRepaymentProgress()
        {
            _repaymentItemCounts.Clear();
        }

        private void GotoPactSelect()
        {
            // Skips a win and any ending state, so pact selection never reopens once the game is
            // ending.
            if (_isWin) return;
            //Endになるときは早期脱出.
            if (_gameSequence >= GameSequence.Finalizing) return;

            // The progress popup appears before the state change opens the pact window.
            ShowProgressUI();

            ChangeState(GameSequence.PactSelect);
        }

        private void OnRepayment(ValueCount requirement)
        {
            // After the executor runs, one reward count is added to the tag recorder, the
            // indicator advances, and the requirement text switches to the next target.
            _onRepaymentExecutor.Execute(requirement);
            _resourceTagsRecorder.AddRecord(_rewardTagCount, 1);

            _progressIndicatorUI.Progress();
            UpdateNormaText();
            InGameTipNotifier.TryShowOnce(
                InGameTipRequest.FromTipsId("RepaymentProgress", null,
                    "InGameMission8_hint_sprite_p3"),
                TipsPresentation.Pause);
        }

        private void UpdateDeliveredCount(int deliveredCount)
        {
            // The cleared builder is reused, so the text holds only the latest count.
            _deliveredCountText.Clear();
            _uiManager.SetDeliveredText(_deliveredCountText.Append(deliveredCount).ToString());
        }

        public async UniTask SetNormaCountTextAsync(CancellationToken ct)
        {
            // A cancellation requested beforehand throws before any UI changes. The sprites are
            // set synchronously and only the count text is awaited; a missing target shows 0.
            ct.ThrowIfCancellationRequested();

            ValueCount targetValueCount = _winCondition.GetTargetValueCount();
            _uiManager.SetNormaTagSprite(targetValueCount?.GetSprite());
            RefreshProgressIndicatorSprites();

            await _uiManager.SetNormaCountTextAsync(targetValueCount?.Count ?? 0, ct);
        }

        public async UniTask SetTimerTextAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Shows the full time limit from the WinCondition, not the remaining time.
            float timeLimit = _winCondition.GetTimeLimit();
            await _uiManager.SetTimerTextAsync(timeLimit, ct);
        }

        public void StartTimer()
        {
            // The timer must start here, because UpdateGameTimer does nothing until
            // HasTimerStarted. Tutorial mode enters Tutorial, which also enables the player action
            // map; every other mode enters Playing.
            _timer.StartTimer();
            switch (StaticStateHolders.CurrentGameMode.Get)
            {
                case GameMode.TutorialGame:
                    ChangeState(GameSequence.Tutorial);
                    break;
                default:
                {
                    ChangeState(GameSequence.Playing);
                }
                    break;
            }

            InitializeIdleVoicePlayer();
        }

        public bool DebugWin()
        {
            // Returns true only when this call was the first accepted end and the accepted reason
            // is DebugWin.
            if (!CanDebugEndGame()) return false;
            return RequestGameEnd(GameEndReason.DebugWin);
        }

        public bool DebugLose()
        {
            if (!CanDebugEndGame()) return false;
            return RequestGameEnd(GameEndReason.DebugLose);
        }

        public bool DebugSetRemainingTime(float remainingTime)
        {
            if (_winCondition == null || _timer == null) return false;

            // Both objects get the same value so the displayed time and time-over checks stay in
            // step.
            _winCondition.SetRemainingTime(remainingTime);
            _timer.SetRemainingTime(remainingTime);
            return true;
        }

        private bool CanDebugEndGame()
        {
            // Debug ends are allowed only after the timer started and while in Tutorial, Playing
            // or PactSelect.
            return _winCondition != null &&
                   _timer != null &&
                   _timer.HasTimerStarted &&
                   _gameSequence is GameSequence.Tutorial or GameSequence.Playing or GameSequence.PactSelect;
        }

        private void InitializeIdleVoicePlayer()
        {
            // Reuses an existing IdleVoicePlayer or adds one; Initialize runs on every StartTimer
            // call.
            if (!_idleVoicePlayer) _idleVoicePlayer = GetComponent<IdleVoicePlayer>();
            if (!_idleVoicePlayer) _idleVoicePlayer = gameObject.AddComponent<IdleVoicePlayer>();

            _idleVoicePlayer.Initialize();
        }

        private void UpdateNormaText()
        {
            ValueCount valueCount = _winCondition.GetTargetValueCount();

            // A missing target shows 0 and a null sprite. The completion text reads current over
            // target, for example "2/5" after two of five repayments.
            _uiManager.SetNormaCountText(NumberFormatter.Format(valueCount?.Count ?? 0));
            _uiManager.SetNormaTagSprite(valueCount?.GetSprite());
            RefreshProgressIndicatorSprites();

            _uiManager.SetCompletionText($"{_winCondition.CurrentProgress}/{_winCondition.TargetProgress}");
        }

        private void RefreshRepaymentRequirementView()
        {
            // Guards against calls before Initialize and against destroyed UI objects, because the
            // requirement-change subscription can fire at any time.
            if (!_uiManager || !_progressIndicatorUI || _winCondition == null) return;
            UpdateNormaText();
        }

        private void RefreshProgressIndicatorSprites()
        {
            _progressIndicatorUI.SetSprites(
                _winCondition.GetRemainingRequirementSprites());
        }

        public void OnLeaseExecuted(LeaseExecution execution)
        {
            if (execution == null) return;

            // The lease is recorded in the run history before the UI grows by
            // TargetProgressIncrease indicators.
            RecordRunLeaseHistoryEntry(execution);

            _progressIndicatorUI.AddIndicator(execution.TargetProgressIncrease);
            UpdateNormaText();
        }

        private void RecordRunLeaseHistoryEntry(LeaseExecution execution)
        {
            if (_hasAcceptedEndRequest) return;
            if (!RunRecordingRuntime.HasActiveRun ||
                !RunRecordingRuntime.IsCurrentSession(_runRecordingSession)) return;

            // Leases must have a registered ID, the next sequential ExecutionOrder starting at 1,
            // and an increase of at least 1. Otherwise the entry is logged and skipped.
            if (execution == null || !LeaseIDs.IsDefined(execution.LeaseID))
            {
                Debug.LogError("LeaseHistory received an execution without a registered stable LeaseID; " +
                               "the Run entry was skipped.");
                return;
            }

            if (execution.ExecutionOrder != _runLeaseHistory.Count + 1 ||
                execution.TargetProgressIncrease < 1)
            {
                Debug.LogError("LeaseHistory received a non-canonical execution; " +
                               "the Run entry was skipped.");
                return;
            }

            // Lease times are kept non-decreasing against the last milestone and the last lease.
            // Pact acquisition times are not consulted here.
            double elapsedGameplay = GetElapsedGameplaySeconds();
            if (_runRepaymentMilestones.Count > 0)
            {
                elapsedGameplay = Math.Max(
                    elapsedGameplay,
                    _runRepaymentMilestones[^1].completedAtElapsedGameplaySeconds);
            }
            if (_runLeaseHistory.Count > 0)
            {
                elapsedGameplay = Math.Max(
                    elapsedGameplay,
                    _runLeaseHistory[^1].executedAtElapsedGameplaySeconds);
            }

            _runLeaseHistory.Add(new RunLeaseHistoryEntryV2
            {
                leaseId = execution.LeaseID,
                executionOrder = execution.ExecutionOrder,
                executedAfterRepaymentCount = _runRepaymentMilestones.Count,
                executedAtElapsedGameplaySeconds = elapsedGameplay,
                targetProgressIncrease = execution.TargetProgressIncrease
            });
        }

        private void ShowProgressUI()
        {
            // A cancelled tween is swallowed so pact selection still opens.
            try
            {
                TweensOnUpdate.SpawnAndHide(_uiManager.ProgressUICanvasGroup, SpawnDuration, ShowDuration,
                    HideDuration);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Lose()
        {
            RequestGameEnd(GameEndReason.DefeatTimeUp);
        }

        private bool RequestGameEnd(GameEndReason reason)
        {
            // Refuses before Initialize and once the sequence is ending. RequestEnd itself can
            // still throw for a stale session.
            if (_winCondition == null || _timer == null || _gameSequence >= GameSequence.Finalizing)
                return false;

            EndRequest request = RequestEnd(reason);
            // True only when this call accepted the end and kept the same reason.
            return request.IsFirstRequest && request.AcceptedReason == reason;
        }

        internal EndRequest RequestEnd(GameEndReason requestedReason,
            DateTimeOffset? endedAtUtc = null)
        {
            using Unity.Profiling.ProfilerMarker.AutoScope _ =
                EndCriticalPathProfilerMarker.Auto();

            // A manager whose session is no longer current throws rather than finalizing the run
            // of another session.
            if (!RunRecordingRuntime.IsCurrentSession(_runRecordingSession))
                throw new InvalidOperationException(
                    "A stale GameState cannot end the current Run recording session.");

            bool isFirstRequest = !_hasAcceptedEndRequest;
            Exception quiesceFailure;
            if (isFirstRequest)
            {
                // The first request latches every accepted value. UTC time defaults to now and is
                // always normalized to UTC.
                _hasAcceptedEndRequest = true;
                _acceptedEndReason = requestedReason;
                _acceptedEndAtUtc = (endedAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
                _acceptedEndElapsedGameplaySeconds = GetElapsedGameplaySeconds();
                // The end time is raised to at least the last milestone and the last lease time,
                // then normalized by the object-observation collector. For a clock of 120.0, a
                // last milestone at 118.5 and a last lease at 121.0, the value passed on is 121.0.
                if (_runRepaymentMilestones.Count > 0)
                {
                    _acceptedEndElapsedGameplaySeconds = Math.Max(
                        _acceptedEndElapsedGameplaySeconds,
                        _runRepaymentMilestones[^1].completedAtElapsedGameplaySeconds);
                }

                if (_runLeaseHistory.Count > 0)
                {
                    _acceptedEndElapsedGameplaySeconds = Math.Max(
                        _acceptedEndElapsedGameplaySeconds,
                        _runLeaseHistory[^1].executedAtElapsedGameplaySeconds);
                }

                _acceptedEndElapsedGameplaySeconds =
                    _runUniqueObjectObservations.NormalizeEndElapsedGameplaySeconds(
                        _acceptedEndElapsedGameplaySeconds);

                _isWin = IsVictoryReason(_acceptedEndReason);
                // A fresh source for this settlement; its task gates the Jingle-to-Result step.
                _endSettlementSource = new UniTaskCompletionSource();

                // Quiescing happens before the stats snapshot, so the snapshot is taken with input
                // disabled and play paused. A quiesce failure is kept and reported later rather
                // than thrown.
                quiesceFailure = TryQuiesceForFinalization();
                _acceptedFinalStatsSnapshot = CaptureRunFinalStatsSnapshot(_acceptedEndElapsedGameplaySeconds);
            }
            else if (_endSettlementSource.Task.Status is UniTaskStatus.Faulted or UniTaskStatus.Canceled)
            {
                // A failed settlement may be retried with a fresh completion source.
                _endSettlementSource = new UniTaskCompletionSource();
                quiesceFailure = TryQuiesceForFinalization();
            }
            else
            {
                // Any other repeat request returns the existing settlement without side effects,
                // reporting the latched reason and IsFirstRequest false.
                return new EndRequest(_acceptedEndReason, false, _endSettlementSource.Task);
            }

            RunRecordingRuntime.FinalizeRequest runtimeRequest;
            try
            {
                runtimeRequest = RunRecordingRuntime.RequestFinalizeActiveRun(
                    _runRecordingSession,
                    _acceptedEndReason,
                    _acceptedEndElapsedGameplaySeconds,
                    _acceptedFinalStatsSnapshot,
                    _acceptedEndAtUtc,
                    _runRepaymentMilestones,
                    _runPactHistory,
                    _runLeaseHistory,
                    _runPactAcquisitionContexts,
                    _runPactOfferEvents,
                    _runUniqueObjectObservations.CompletedTrades,
                    _runUniqueObjectObservations.Instances,
                    _runUniqueObjectObservations.Events);
            }
            catch (Exception recordingFailure)
            {
                ReportEndSettlementFailureOnce("Run recording request", recordingFailure);
                TryCompleteAcceptedEndPresentation(_acceptedEndReason);
                _endSettlementSource.TrySetResult();
                return new EndRequest(_acceptedEndReason, isFirstRequest, _endSettlementSource.Task);
            }

            // The runtime may already have accepted another reason for this run. That reason is
            // adopted locally, and the win flag is recomputed from it.
            if (runtimeRequest.AcceptedReason != _acceptedEndReason)
            {
                Debug.LogWarning("Run end reason was already accepted. " +
                                 $"Requested={_acceptedEndReason}, Accepted={runtimeRequest.AcceptedReason}");
                _acceptedEndReason = runtimeRequest.AcceptedReason;
                _isWin = IsVictoryReason(_acceptedEndReason);
            }

            // The source is captured in a local so the async completion finishes this attempt's
            // task even if a later retry replaces the field.
            UniTaskCompletionSource completionSource = _endSettlementSource;

            TryCompleteAcceptedEndPresentation(_acceptedEndReason);

            // Presentation runs synchronously first; settlement continues in the background and
            // its task is returned.
            CompleteEndSettlementAsync(runtimeRequest, _acceptedEndReason, quiesceFailure, completionSource)
                .Forget();
            return new EndRequest(_acceptedEndReason, isFirstRequest, completionSource.Task);
        }

        private RunStatsSnapshotV1 CaptureRunFinalStatsSnapshot(double elapsedGameplaySeconds)
        {
            // The provider runs even without an active run, but its result is then discarded.
            bool hasRecordedRun = RunRecordingRuntime.HasActiveRun;
            if (_runFinalStatsSnapshotProvider == null)
            {
                if (hasRecordedRun)
                    Debug.LogWarning("Run final Stats capture is unavailable; finalization will retain " +
                                     "the last durable checkpoint.");
                return null;
            }

            try
            {
                RunStatsSnapshotV1 snapshot = _runFinalStatsSnapshotProvider(elapsedGameplaySeconds);
                if (!hasRecordedRun) return null;

                // The snapshot must pass validation, have completeness "Final" and a capture time
                // exactly equal to the accepted end time. Any failure, thrown or detected,
                // produces a warning and null, never an exception.
                string validationFailure = RunHistoryValidation.ValidateStatsSnapshot(snapshot);
                if (validationFailure == null && snapshot.completeness != "Final")
                    validationFailure = "StatsCompletenessIsNotFinal";
                if (validationFailure == null &&
                    !snapshot.capturedAtElapsedGameplaySeconds.Equals(elapsedGameplaySeconds))
                    validationFailure = "StatsCaptureDoesNotMatchRunEnd";
                if (validationFailure != null)
                {
                    Debug.LogWarning("Run final Stats capture is invalid; finalization will retain " +
                                     $"the last durable checkpoint. Reason={validationFailure}");
                    return null;
                }
                return snapshot;
            }
            catch (Exception captureFailure)
            {
                if (hasRecordedRun)
                    Debug.LogWarning("Run final Stats capture failed; finalization will retain " +
                                     $"the last durable checkpoint. Reason={captureFailure.Message}");
                return null;
            }
        }

        /// <summary>
        ///     Applies the gameplay quiesce. A failure is returned instead of thrown so it can be
        ///     reported later.
        /// </summary>
        private Exception TryQuiesceForFinalization()
        {
            try
            {
                // The first call enters Finalizing, whose effects disable input and pause. Once at
                // or past Finalizing, calling ChangeState would be a no-op or would move backward,
                // so the two effects are repeated directly.
                if (_gameSequence < GameSequence.Finalizing)
                    ChangeState(GameSequence.Finalizing);
                else
                {
                    ActionMapSwitcher.Instance.DisableAllMaps();
                    Pause(this);
                }
                return null;
            }
            catch (Exception quiesceFailure)
            {
                return quiesceFailure;
            }
        }

        private async UniTask CompleteEndSettlementAsync(
            RunRecordingRuntime.FinalizeRequest runtimeRequest,
            GameEndReason acceptedReason,
            Exception quiesceFailure,
            UniTaskCompletionSource settlementSource)
        {
            try
            {
                // After the runtime completes, one Update frame passes before consequences run.
                await runtimeRequest.Completion;
                await UniTask.Yield(PlayerLoopTiming.Update);
                // If the session changed or its epoch differs, the settlement completes without
                // win/lose consequences.
                if (!RunRecordingRuntime.IsCurrentSession(_runRecordingSession) ||
                    runtimeRequest.Session.Epoch != _runRecordingSession.Epoch)
                {
                    settlementSource.TrySetResult();
                    return;
                }

                if (quiesceFailure != null)
                    ReportEndSettlementFailureOnce("Gameplay quiesce", quiesceFailure);
                // Consequences run only while this component still exists. The result is set on
                // every path, including failures, so the source never blocks the Result
                // transition.
                if (this)
                    CompleteAcceptedEndConsequencesOnce(acceptedReason);
                settlementSource.TrySetResult();
            }
            catch (Exception settlementFailure)
            {
                ReportEndSettlementFailureOnce(
                    "Post-presentation settlement",
                    CombineEndFailures(quiesceFailure, settlementFailure));
                settlementSource.TrySetResult();
            }
        }

        private bool IsEndSettlementReadyForResult()
        {
            return _endSettlementSource != null &&
                   _endSettlementSource.Task.Status != UniTaskStatus.Pending;
        }

        private void ReportEndSettlementFailureOnce(string operation, Exception exception)
        {
            // Only the first failure per component is logged, and only its type name; later
            // failures are dropped silently.
            if (_hasReportedEndSettlementFailure || exception == null) return;
            _hasReportedEndSettlementFailure = true;
            Debug.LogWarning("Game-end auxiliary work did not complete during " + operation +
                             ". The player-facing Result flow will continue. " +
                             $"Type={exception.GetType().Name}");
        }

        private static Exception CombineEndFailures(Exception first, Exception second)
        {
            if (first == null) return second;
            if (second == null) return first;
            // With both present, the two failures are wrapped in one AggregateException; with one
            // present, it is returned unchanged.
            return new AggregateException("Multiple game-end settlement steps failed.", first, second);
        }

        private static bool IsVictoryReason(GameEndReason reason)
        {
            // Only Cleared and DebugWin count as victory; ApplicationQuit and every other reason
            // count as non-victory.
            return reason is GameEndReason.Cleared or GameEndReason.DebugWin;
        }

        private void CompleteSteamStatsEndOnce()
        {
            // Flushes SteamStatsRecorder at most once per component.
            if (_hasRecordedSteamStatsEnd) return;
            _hasRecordedSteamStatsEnd = true;
            SteamStatsRecorder.Flush();
        }

        private void CompleteAcceptedEndConsequencesOnce(GameEndReason acceptedReason)
        {
            if (_hasCompletedEndConsequences) return;
            List<Exception> failures = new();

            // The win or lose listeners run inside one save-data batch. Other reasons, such as
            // ApplicationQuit, skip the listeners but still flush stats.
            switch (acceptedReason)
            {
                case GameEndReason.Cleared:
                case GameEndReason.DebugWin:
                    TryPresentationStep(() =>
                        ZalraliaSaveDataAccessor.BatchProgressChanges(() => _winLoseNotifier.OnWin()),
                        failures);
                    break;
                case GameEndReason.DefeatTimeUp:
                case GameEndReason.DebugLose:
                    TryPresentationStep(() =>
                        ZalraliaSaveDataAccessor.BatchProgressChanges(() => _winLoseNotifier.OnLose()),
                        failures);
                    break;
            }

            TryPresentationStep(CompleteSteamStatsEndOnce, failures);
            // The flag is set only when every step succeeded. A later call then repeats the
            // listener step, while the stats flush keeps its own once-flag.
            _hasCompletedEndConsequences = failures.Count == 0;
            if (failures.Count > 0)
                throw new AggregateException(
                    "One or more game-end consequence steps failed.",
                    failures);
        }

        private void TryCompleteAcceptedEndPresentation(GameEndReason acceptedReason)
        {
            // A destroyed component skips presentation, and any failure is logged once instead of
            // thrown.
            if (!this) return;
            try
            {
                CompleteAcceptedEndPresentationOnce(acceptedReason);
            }
            catch (Exception presentationFailure)
            {
                ReportEndSettlementFailureOnce("Result presentation", presentationFailure);
            }
        }

        private void CompleteAcceptedEndPresentationOnce(GameEndReason acceptedReason)
        {
            List<Exception> failures = new();
            // Only the four win and lose reasons get a presentation; other reasons get none.
            bool isRequiredPresentation = acceptedReason is
                GameEndReason.Cleared or GameEndReason.DebugWin or
                GameEndReason.DefeatTimeUp or GameEndReason.DebugLose;

            if (isRequiredPresentation && !_hasCompletedEndPresentation)
            {
                switch (acceptedReason)
                {
                    case GameEndReason.Cleared:
                    case GameEndReason.DebugWin:
                        TryPresentationStep(PresentWinRequired, failures);
                        break;
                    case GameEndReason.DefeatTimeUp:
                    case GameEndReason.DebugLose:
                        TryPresentationStep(PresentLoseRequired, failures);
                        break;
                }

                // An exhibition defeat goes straight to Result. Every other case goes through
                // Jingle.
                if (!IsVictoryReason(acceptedReason) && ShouldSkipLosePresentation())
                    TryPresentationStep(EnsureDirectResultTransition, failures);
                else
                    TryPresentationStep(EnsureEndJingleTransition, failures);

                // Marked complete only if the sequence actually reached Jingle or Result, so a
                // failed transition is attempted again on a retry.
                _hasCompletedEndPresentation =
                    _gameSequence is GameSequence.Jingle or GameSequence.Result;
            }

            // Cosmetics start only after the required presentation is complete.
            if (isRequiredPresentation && _hasCompletedEndPresentation)
                TryEndCosmeticsOnce(acceptedReason);

            if (failures.Count > 0)
                throw new AggregateException(
                    "One or more game-end presentation steps failed.",
                    failures);
        }

        private static void TryPresentationStep(Action action, ICollection<Exception> failures)
        {
            try
            {
                // Each step's exception is collected so later steps still run; callers throw the
                // collected failures together.
                action();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        private void PresentWinRequired()
        {
            // Refreshes the requirement and completion text so the win screen shows the final
            // counts, then lets the win canvas block input.
            UpdateNormaText();
            _uiManager.ResultUIManager.SetWinLoseText(true);
            _uiManager.WinUICanvasGroup.blocksRaycasts = true;
        }

        private void PresentLoseRequired()
        {
            // The lose text is always set. In exhibition builds the lose canvas never blocks
            // input, because Result opens directly.
            _uiManager.ResultUIManager.SetWinLoseText(false);
            if (ShouldSkipLosePresentation()) return;
            _uiManager.LoseUICanvasGroup.blocksRaycasts = true;
        }

        private void EnsureEndJingleTransition()
        {
            if (_hasCompletedEndJingleTransition) return;

            // If the state is already Jingle, ChangeState is a no-op, so the Jingle effects are
            // applied directly; the flag prevents any further repeats.
            bool hadAppliedState = _gameSequence == GameSequence.Jingle;
            ChangeState(GameSequence.Jingle);
            if (hadAppliedState) ApplyJingleStateSideEffects();
            _hasCompletedEndJingleTransition = true;
        }

        private void ApplyJingleStateSideEffects()
        {
            // Restores normal time scale, leaves the Finalizing pause, and allows movement input
            // only after a victory.
            SetTimeScale(1f);
            ExitPause(this);
            ApplyJingleMoveInputPolicy(_isWin);
        }

        internal static void ApplyJingleMoveInputPolicy(bool isVictory)
        {
            PlayerActionMap.Instance.SetMoveActionEnabled(isVictory);
        }

        private void EnsureDirectResultTransition()
        {
            if (_hasCompletedDirectResultTransition) return;

            // Same pattern as the Jingle transition, applied to Result.
            bool hadAppliedState = _gameSequence == GameSequence.Result;
            ChangeState(GameSequence.Result);
            if (hadAppliedState) ApplyResultStateSideEffects();
            _hasCompletedDirectResultTransition = true;
        }

        private void ApplyResultStateSideEffects()
        {
            // Result pauses again, aborts any common overlay, opens the result UI with the voice
            // callback, clears BGM and re-enables the player action map.
            Pause(this);
            _commonUIOverlayTerminalHandler?.AbortCommonUIOverlayForTerminalTransition();
            _uiManager.ResultUIManager.PrepareResultUI(StaticStateHolders.CurrentDifficulty.Get);
            _uiManager.ResultUIManager.OpenResultUI(PlayResultVoice);
            BGMManager.Instance.PlayBGM(null); // 結果画面専用のBGMはなし。
            PlayerActionMap.Instance.Enable();
        }

        private void TryEndCosmeticsOnce(GameEndReason acceptedReason)
        {
            // Each cosmetic is tried at most once even if it threw, and failures are logged rather
            // than thrown. An exhibition defeat marks both as tried and plays nothing.
            bool isVictory = IsVictoryReason(acceptedReason);
            if (!isVictory && ShouldSkipLosePresentation())
            {
                // Exhibition defeat enters Result directly.
                _hasAttemptedEndTween = true;
                _hasAttemptedEndJingle = true;
                return;
            }

            CanvasGroup endUICanvasGroup = isVictory
                ? _uiManager.WinUICanvasGroup
                : _uiManager.LoseUICanvasGroup;

            if (!_hasAttemptedEndTween)
            {
                _hasAttemptedEndTween = true;
                try
                {
                    TweensOnUpdate.SpawnAndDestroy(endUICanvasGroup, SpawnDuration, ShowDuration, HideDuration);
                }
                catch (Exception cosmeticFailure)
                {
                    Debug.LogWarning($"Game-end UI tween could not start: {cosmeticFailure.Message}");
                }
            }

            if (!_hasAttemptedEndJingle)
            {
                _hasAttemptedEndJingle = true;
                try
                {
                    // The jingle is skipped when no BGM manager exists; only a defeat jingle is
                    // recorded in the stats.
                    if (BGMManager.Instance)
                    {
                        BGMManager.Instance.PlayJingle(isVictory ? _winJingle : _loseJingle);
                        if (!isVictory)
                            SteamStatsRecorder.RecordDefeatJingle();
                    }
                }
                catch (Exception cosmeticFailure)
                {
                    Debug.LogWarning($"Game-end jingle could not start: {cosmeticFailure.Message}");
                }
            }
        }

        private static bool ShouldSkipLosePresentation()
        {
            // Exhibition builds skip the lose overlay and the Jingle state on defeat.
            return BuildDefinition.CurrentBuild == BuildDefinition.BuildType.Exhibition;
        }

        private void PlayResultVoice()
        {
            // On defeat the in-game voice play count is reset before a lose line plays.
            if (_isWin)
            {
                ZalraliaSceneManager.PlayVoiceRandom(ResultWinVoiceIds);
            }
            else
            {
                ZalraliaSaveDataAccessor.ResetEntryInGameVoicePlayCount();
                ZalraliaSceneManager.PlayVoiceRandom(ResultLoseVoiceIds);
            }
        }


        public void SetMainTagRecorder(ResourceTagsRecorder recorder)
        {
            // Replaces the recorder and enables the win checks in Update.
            _resourceTagsRecorder = recorder;
            IsSetRecorder = true;
        }

        public void SetMainDepositor(DeliveryDepositor depositor)
        {
            // Setting the same depositor again changes nothing. Switching disposes the old
            // subscription and clears item counts, so progress restarts from the new depositor's
            // deposits plus those of the extra depositors; null only detaches.
            if (_mainDepositor == depositor) return;

            _itemDepositedSubscription?.Dispose();
            _mainDepositor = depositor;
            _repaymentItemCounts.Clear();
            if (_mainDepositor == null) return;

            _itemDepositedSubscription = _mainDepositor.OnItemDeposited.Subscribe(OnRepaymentItemDeposited);
        }

        public void AddRepaymentItemDepositors(IEnumerable<DeliveryDepositor> depositors)
        {
            if (depositors == null) return;
            foreach (DeliveryDepositor depositor in depositors) AddRepaymentItemDepositor(depositor);
        }

        public void AddRepaymentItemDepositor(DeliveryDepositor depositor)
        {
            // The main depositor is excluded so its deposits are not counted twice, and the set
            // ignores duplicates.
            if (depositor is null || depositor == _mainDepositor) return;
            if (!_extraRepaymentItemDepositors.Add(depositor)) return;

            _extraItemDepositedSubscriptions.Add(
                depositor.OnItemDeposited.Subscribe(OnRepaymentItemDeposited));
        }

        private void OnRepaymentItemDeposited(ItemDepositedEvent itemDepositedEvent)
        {
            // The event is rebroadcast before counting. Deltas accumulate per item: deposits of 3
            // and then 2 of the same item give 5.
            _onRepaymentItemDeposited.OnNext(itemDepositedEvent);

            if (!_repaymentItemCounts.TryAdd(itemDepositedEvent.itemID, itemDepositedEvent.delta))
                _repaymentItemCounts[itemDepositedEvent.itemID] += itemDepositedEvent.delta;
        }

        public void SetGridManager(GridManager gridManager)
        {
            _gridManager = gridManager;
            // Like IsSetRecorder, this flag is never reset once set.
            IsSetGridManager = true;
        }

        private bool OnWantsToQuit()
        {
            // Returning false cancels the quit. Quits pass immediately once allowed or when no run
            // is active, and are refused while a deferred quit is pending.
            if (_allowApplicationQuit || !RunRecordingRuntime.HasActiveRun) return true;
            if (_isApplicationQuitPending) return false;

            _isApplicationQuitPending = true;
            try
            {
                // The first intercepted quit requests an ApplicationQuit end, starts the deferred
                // quit and cancels this attempt. If the request throws, the quit proceeds at once.
                EndRequest request = RequestEnd(GameEndReason.ApplicationQuit);
                CompleteApplicationQuitAsync(request.Completion).Forget();
                return false;
            }
            catch (Exception quitRequestFailure)
            {
                Debug.LogWarning("Run history finalization could not start during Application Quit. " +
                                 $"Type={quitRequestFailure.GetType().Name}");
                return true;
            }
        }

        private async UniTask CompleteApplicationQuitAsync(UniTask settlement)
        {
            try
            {
                // WhenAny returns 0 when settlement finishes first, so any other index means the
                // unscaled timeout won. Settlement failures are logged and the quit still
                // proceeds.
                if (await UniTask.WhenAny(
                        settlement,
                        UniTask.Delay(
                            ApplicationQuitFinalizeTimeoutMilliseconds,
                            ignoreTimeScale: true)) != 0)
                {
                    Debug.LogWarning("Run history finalization timed out during Application Quit. " +
                                     "Current will be recovered on the next launch if it remains.");
                }
            }
            catch (Exception settlementFailure)
            {
                Debug.LogWarning("Run history finalization during Application Quit did not complete. " +
                                 $"Type={settlementFailure.GetType().Name}");
            }

            // Quits after the last late-update point of the frame. The allow flag is set first so
            // the re-entered OnWantsToQuit returns true.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            _allowApplicationQuit = true;
            Application.Quit();
        }

        private void OnApplicationQuit()
        {
            // Runs only when a run is still active and no deferred quit is pending. It requests an
            // ApplicationQuit end without waiting for settlement.
            if (!RunRecordingRuntime.HasActiveRun || _isApplicationQuitPending) return;

            try
            {
                RequestEnd(GameEndReason.ApplicationQuit).Completion.Forget();
            }
            catch (Exception quitRequestFailure)
            {
                Debug.LogWarning("Run history finalization fallback could not start during Application Quit. " +
                                 $"Type={quitRequestFailure.GetType().Name}");
            }
        }

        private void OnDestroy()
        {
            // The quit hook is removed first, and Instance is cleared only if it still points at
            // this component.
            Application.wantsToQuit -= OnWantsToQuit;
            _buffGemTracker?.Dispose();

            if (Instance == this) Instance = null;
            // Subscribers hear OnDestroyed before the subjects, notifier, requirement subscription
            // and WinCondition are disposed.
            _onDestroyed?.OnNext(Unit.Default);
            _onDestroyed?.OnCompleted();
            _onConsumedDemandRecipeRecorded?.OnCompleted();
            _onConsumedDemandRecipeRecorded?.Dispose();
            _onRepaymentItemDeposited?.OnCompleted();
            _onRepaymentItemDeposited?.Dispose();
            _canStartDropMomoko?.Dispose();
            _winLoseNotifier?.OnDispose();
            _repaymentRequirementChangedSubscription?.Dispose();
            _winCondition?.Dispose();
            // Harvestableの確率変更の変更が残ることがあるので
            HarvestableDB.Instance.InitializeConfigs();
            // Item parameters are reset alongside the harvestable configs, before the depositor
            // subscriptions and the time scale are released.
            ItemDB.ResetItemParams();
            _itemDepositedSubscription?.Dispose();
            foreach (IDisposable subscription in _extraItemDepositedSubscriptions)
                subscription?.Dispose();
            _extraItemDepositedSubscriptions.Clear();
            _extraRepaymentItemDepositors.Clear();
            this._timeScale.Dispose();
        }

        #endregion
    }
}
