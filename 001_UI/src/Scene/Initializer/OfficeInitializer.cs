/*
 * Sets up the office scene. Scene initialization reads why the player entered the office, builds
 * the story (ADV) context, wires the office sub-UIs to one shared cancel router, builds the
 * selectable starting points, and picks at most one entry message. After the screen wipe,
 * DoAfterWipeAsync runs in order: an optional tutorial-complete episode, then the entry message,
 * then either navigation for a mode-unlock notice or perk notifications, a delayed entry voice and
 * common office notifications. Two pauses can overlap, one for the entry message and one for perk
 * notifications; they share a single saved time scale and coordinate through two flags. Perk
 * notices raised later by save-data events are queued and shown one batch at a time under a
 * one-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Adventure;
using Adventure.Engine;
using Adventure.EpisodeManagement;
using Animator.Spine;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameRule;
using GameRule.SpecialMission;
using Input;
using Items;
using Map;
using Map.Biome;
using Map.Initializer;
using Map.GridManagerHelpers;
using Spine;
using Spine.Unity;
using TMPro;
using Tax;
using Unlocks;
using Unlocks.Perks;
using UI;
using UI.Encyclopedia;
using UI.OfficeUI;
using UI.Perks;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Utility.Localization;
using Utility.SaveData;
using StringFormatter = Utility.StringFormatter;
using InGameMissionSpecialMissionInitializer = GameRule.SpecialMission.SpecialMissionInitializer;
using UIPerkNotificationUI = UI.Perks.PerkNotificationUI;

namespace Scene.Initializer
{
    /// <summary>
    /// Besides initializing the scene, the class is passed to
    /// OfficeCancelSubActionRouter.CreateForScene as the guard whose CanHandleCancelSubAction is
    /// implemented explicitly below.
    /// </summary>
    public class OfficeInitializer : ZalraliaSceneInitializerBase, UI.OfficeUI.IOfficeCancelSubActionGuard
    {
        [SerializeField]
        Tax.TaxWindowController _taxWindowController;
        [SerializeField]
        Tax.TaxOfficeThumbnailController _taxThumbnailController;
        [SerializeField]
        GenericWindowCloser _completeTutorialWindow;
        [SerializeField]
        ZalraliaAdvEngineController _zalraliaAdvEngineController;
        [SerializeField]
        Canvas _mainCanvas;
        [SerializeField]
        Adventure.OfficeAdvPresentation _advPresentation;
        [SerializeField]
        PrepareGameUIManager _prepareGameUIManager;
        [SerializeField]
        ConnectionUIController _connectionUIController;
        [SerializeField]
        OperateUIController _operateUIController;
        [SerializeField]
        PerkUIManager _perkUIManager;
        [SerializeField]
        UI.OfficeUI.AdvHistoryUI _advHistoryUI;
        [SerializeField]
        UIPerkNotificationUI _perkNotificationUI;
        UI.OfficeUI.OfficeCancelSubActionRouter _cancelSubActionRouter;
        /// <summary>
        /// Pending notices captured during scene initialization. The empty-array defaults let
        /// ShouldDelayOfficeEntryVoice read Count before initialization has run.
        /// </summary>
        IReadOnlyList<PerkProperty> _pendingOfficeEntryPerkNotices = Array.Empty<PerkProperty>();
        /// <summary>
        /// Filled only when the office is entered from a completed or cleared game; otherwise it
        /// stays empty.
        /// </summary>
        IReadOnlyList<PerkProperty> _pendingOfficeEntryPerkNextNotices = Array.Empty<PerkProperty>();
        /// <summary>
        /// IDs of pending perk notices already accounted for. HandleAdvReadStateChanged shows only
        /// perks whose ID is newly added here, so that handler pops up each pending perk at most
        /// once.
        /// </summary>
        readonly HashSet<string> _knownPendingPerkNoticeIDs = new();
        /// <summary>
        /// Queue of perks waiting for DrainPerkUnlockNotificationQueueAsync. The ID set below keeps
        /// duplicates out while a perk is queued, and both are cleared together when a batch is
        /// taken.
        /// </summary>
        readonly List<PerkProperty> _queuedPerkUnlockNotices = new();
        readonly HashSet<string> _queuedPerkUnlockNoticeIDs = new();
        /// <summary>
        /// Initial and maximum count of 1, so the office-entry batch and the queued drains run one
        /// at a time and never show two notification windows at once.
        /// </summary>
        readonly SemaphoreSlim _perkNotificationSemaphore = new(1, 1);
        [SerializeField]
        SkeletonAnimation _skeletonAnimation;
        OfficeSpineAnimator _officeSpineAnimator;
        [SerializeField]
        TextMeshProUGUI _gameStartButtonText;
        [SerializeField]
        CommonUIController _commonUIController;
        [SerializeField]
        CanvasGroup _commonUIBackgroundCanvasGroup;

        [Header("ミッション")]
        [SerializeField]
        SpecialMissionUIController _specialMissionUIController;
        [SerializeField]
        InGameMissionSpecialMissionInitializer _specialMissionInitializer;

        OfficeAdvContext _advContext;
        StoryDebugService _storyDebugService;
        /// <summary>
        /// Pause ownership flags. The first owner to pause saves the old time scale, and the last
        /// one to release restores it. Example: scale 1, the message pauses (saves 1, sets 0), a
        /// perk batch starts (does not overwrite the saved 1), the perk batch ends (the message is
        /// still active, so the scale stays 0), the message ends and restores 1.
        /// </summary>
        bool _isOfficeEntryMessagePauseActive;
        bool _isPerkNotificationPauseActive;
        float _pausedPreviousTimeScale = 1f;
        /// <summary>
        /// Mirrors whether the player action map was last enabled, so SetOfficeInputEnabled can
        /// skip switching maps when nothing changes.
        /// </summary>
        bool _isOfficeInputEnabled;
        bool _isFromCompletedTutorial;
        bool _isFromCompletedGame;
        bool _isFromClearedGame;
        /// <summary>
        /// Set by SetupOfficeEntryMessageWindow when one of its three messages has been configured.
        /// </summary>
        bool _hasOfficeEntryMessage;
        /// <summary>
        /// Kept so that DoAfterWipeAsync records these notices as shown only after the player
        /// confirms the message.
        /// </summary>
        CurrentVersionEndContentMilestone? _pendingEndContentMilestone;
        OfficeEntryModeUnlockNotice? _pendingModeUnlockNotice;
        /// <summary>
        /// Token in the localized end-content body that is replaced with the localized difficulty
        /// name.
        /// </summary>
        const string EndContentNamePlaceholder = "<end_content_name>";
        static readonly EpisodeId TutorialCompleteEpisodeId = new(Patron.Gehenna, "tutorial_complete");

        /// <summary>
        /// Indexes _initialPoints without a bounds check, so setIndex must lie in 0..Length-1.
        /// Stores the point in the in-game state holder, then notifies TaxTextFormatter that
        /// dynamic text has changed.
        /// </summary>
        public Map.Initializer.InitialPointData SetInitialPoint(int setIndex)
        {
            _selectInitialPointIndex = setIndex;
            _selectedInitialPoint = _initialPoints[setIndex];
            GameState.StaticStateHolders.CurrentInitialPointData.SetInGame(_selectedInitialPoint);
            TaxTextFormatter.NotifyDynamicTextChanged();
            return _selectedInitialPoint;
        }

        public int GetSelectedInitialPointIndex() => _selectInitialPointIndex;

        /// <summary>
        /// Replaces only the local selection. Unlike SetInitialPoint, it leaves the index and
        /// GameState.StaticStateHolders untouched.
        /// </summary>
        public void OverrideInitialPoint(Map.Initializer.InitialPointData initialPoint)
        {
            _selectedInitialPoint = initialPoint;
        }

        protected override async UniTask SceneInitializeAsync(CancellationToken ct)
        {
            // Stops before any setup work if the scene load was already cancelled.
            ct.ThrowIfCancellationRequested();

            if (_completeTutorialWindow)
            {
                _completeTutorialWindow.InitializeMessageWindow();
            }

            _advPresentation.Initialize();
            // The router is created before any sub-UI is initialized, because most of the
            // initializers below receive it.
            _cancelSubActionRouter = OfficeCancelSubActionRouter.CreateForScene(this);

            SetOfficeInputEnabled(true);
            // The entry reason is consumed here, so it is read once. InGameCleared sets both
            // _isFromCompletedGame and _isFromClearedGame, while InGameTutorialCompleted sets only
            // the tutorial flag.
            var officeEntryReason = ZalraliaSceneManager.ConsumeOfficeEntryReason();
            _isFromCompletedTutorial = officeEntryReason == OfficeEntryReason.InGameTutorialCompleted;
            _isFromCompletedGame = officeEntryReason is OfficeEntryReason.InGameCompleted or OfficeEntryReason.InGameCleared;
            _isFromClearedGame = officeEntryReason == OfficeEntryReason.InGameCleared;
            await Resources.UnloadUnusedAssets();
            GC.Collect();
            // Persistent perk unlocks are synchronized before the perk UI and the pending-notice
            // queries below read them.
            PerkProgressionService.SynchronizePersistentUnlocks();

            _advContext = OfficeAdvContext.CreateAdvContext();
            _storyDebugService = new StoryDebugService(_advContext.Catalog, _advContext.StateStore, _advContext.RuntimeService);
            _advContext.RuntimeService.EnsureFresh();

            // Falls back to a scene-wide search when the serialized reference is empty.
            _zalraliaAdvEngineController = GetAdvEngineController();

            // GetAdvHistoryUI throws InvalidOperationException when the field is unassigned, which
            // aborts the rest of this initialization.
            _advHistoryUI = GetAdvHistoryUI();
            if (_advHistoryUI != null)
            {
                _advHistoryUI.SetAdvContext(_advContext);
                await _advHistoryUI.InitializeAsync(_zalraliaAdvEngineController, _advPresentation, _cancelSubActionRouter, ct);
            }

            _prepareGameUIManager.Initialize(this, _cancelSubActionRouter);
            // CreateInitialPoints also clamps the saved selection index and writes the selected
            // point into game state through SetInitialPoint.
            _prepareGameUIManager.InitializeGridSummary(CreateInitialPoints());

            TaxSlotService.GetOrCreateSlots();
            TaxSceneBootstrap.InitializeOffice(_taxWindowController, _taxThumbnailController, _cancelSubActionRouter);

            _operateUIController.Initialize();

            await _connectionUIController.InitializeAsync(this, _perkUIManager, _advHistoryUI, _cancelSubActionRouter);
            _connectionUIController.SetAdvContext(_advContext);

            if (_perkUIManager != null)
            {
                await _perkUIManager.InitializeAsync(ct, _cancelSubActionRouter);
            }

            if (_perkUIManager != null && _operateUIController != null)
            {
                // Removing before adding leaves exactly one subscription even if this runs more
                // than once on the same objects. The handler is removed again in OnDestroy.
                _perkUIManager.PatronChanged -= _operateUIController.ChangeSelectedPatron;
                _perkUIManager.PatronChanged += _operateUIController.ChangeSelectedPatron;
            }

            if (_perkNotificationUI != null)
            {
                _perkNotificationUI.Initialize(_cancelSubActionRouter);
            }

            // The known-ID set is reset to the notices about to be shown on entry, so a later ADV
            // read-state change does not raise them a second time.
            _pendingOfficeEntryPerkNotices = PerkUnlockNoticeService.GetPendingUnlockedNotices();
            _pendingOfficeEntryPerkNextNotices = _isFromCompletedGame
                ? PerkUnlockNoticeService.GetPendingNextNotices()
                : Array.Empty<PerkProperty>();
            TrackKnownPendingPerkNotices(_pendingOfficeEntryPerkNotices);
            // Same remove-then-add pattern as above. Both save-data handlers are detached in
            // OnDestroy.
            ZalraliaSaveDataAccessor.AdvConditionSourceChanged -= HandleAdvConditionSourceChanged;
            ZalraliaSaveDataAccessor.AdvConditionSourceChanged += HandleAdvConditionSourceChanged;
            ZalraliaSaveDataAccessor.AdvReadStateChanged -= HandleAdvReadStateChanged;
            ZalraliaSaveDataAccessor.AdvReadStateChanged += HandleAdvReadStateChanged;

            await _commonUIController.InitializeAsync(
                ct,
                externalCancelSubActionHandler: _cancelSubActionRouter,
                encyclopediaSceneContext: EncyclopediaSceneContext.Office,
                navigationScope: CommonUINavigationScope.Full,
                backgroundCanvasGroup: _commonUIBackgroundCanvasGroup);

            // Decides _hasOfficeEntryMessage, which the voice and input decisions at the end of
            // this method depend on.
            SetupOfficeEntryMessageWindow();

            foreach (var item in ItemDB.GetAll())
            {
                item.ResetTags();
            }

            Cursor.visible = true;
            _officeSpineAnimator = gameObject.AddComponent<OfficeSpineAnimator>();
            // The entry voice is held back whenever a message or perk notices will appear;
            // PlayDelayedOfficeEntryVoiceIfNeeded plays it after they are handled.
            _officeSpineAnimator.Initialize(_skeletonAnimation, playEntryOnStart: !ShouldDelayOfficeEntryVoice());
            // Input stays off until DoAfterWipeAsync has dealt with the entry message.
            if (_hasOfficeEntryMessage)
            {
                SetOfficeInputEnabled(false);
            }
        }

        /// <summary>
        /// The same test decides both the deferral at startup and whether
        /// PlayDelayedOfficeEntryVoiceIfNeeded acts later, so the voice is played exactly once on
        /// either path.
        /// </summary>
        bool ShouldDelayOfficeEntryVoice()
            => _hasOfficeEntryMessage ||
               _pendingOfficeEntryPerkNotices.Count > 0 ||
               _pendingOfficeEntryPerkNextNotices.Count > 0;

        /// <summary>
        /// Idempotent: returns early when the requested state already matches, so repeated calls do
        /// not re-switch action maps.
        /// </summary>
        void SetOfficeInputEnabled(bool enabled)
        {
            if (_isOfficeInputEnabled == enabled)
            {
                return;
            }

            _isOfficeInputEnabled = enabled;
            if (enabled)
            {
                ActionMapSwitcher.Instance.EnablePlayerMap();
            }
            else
            {
                ActionMapSwitcher.Instance.DisableAllMaps();
            }
        }

        /// <summary>
        /// True only while office input is enabled and the main canvas is either unassigned or
        /// enabled; an unassigned canvas counts as enabled.
        /// </summary>
        bool IOfficeCancelSubActionGuard.CanHandleCancelSubAction =>
            _isOfficeInputEnabled && (!_mainCanvas || _mainCanvas.enabled);

        /// <summary>
        /// Checks three messages in priority order: tutorial completion, then the current-version
        /// end-content notice, then the mode-unlock notice. The first match configures the window
        /// and returns. If none matches, the window is destroyed and the field nulled, so
        /// ShowOfficeEntryMessageWindowAsync later returns false.
        /// </summary>
        void SetupOfficeEntryMessageWindow()
        {
            if (!_completeTutorialWindow)
            {
                return;
            }

            if (_isFromCompletedTutorial)
            {
                _completeTutorialWindow.ConfigureMessage(
                    LocalizedTextGetter.GetTutorialData("OfficeMissionCompleteHeader"),
                    LocalizedTextGetter.GetTutorialData("OfficeMissionCompleteBody"),
                    LocalizedTextGetter.GetTutorialData("OfficeMissionCompleteButton"));
                _hasOfficeEntryMessage = true;
                return;
            }

            // The policy is told whether this entry follows a cleared game. The milestone is only
            // stored here; it is marked shown after confirmation.
            if (CurrentVersionEndContentNoticePolicy.TryGetPending(_isFromClearedGame, out var endContentNotice))
            {
                _pendingEndContentMilestone = endContentNotice;
                var difficultyName = LocalizedTextGetter.GetDifficultyName(endContentNotice.Difficulty);
                // The difficulty name is substituted before the table links are replaced on the
                // whole body.
                var body = LocalizedTextGetter.GetMessageData("CurrentVersionEndsHere_body")
                    .Replace(EndContentNamePlaceholder, difficultyName);
                _completeTutorialWindow.ConfigureMessage(
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                        LocalizedTextGetter.GetMessageData("CurrentVersionEndsHere_header")),
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(body),
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(LocalizedTextGetter.GetMessageData("AllRight")));
                _hasOfficeEntryMessage = true;
                return;
            }

            if (OfficeEntryModeUnlockNoticePolicy.TryGetPending(out var modeUnlockNotice))
            {
                _pendingModeUnlockNotice = modeUnlockNotice;
                var content = OfficeEntryModeUnlockNoticePolicy.BuildContent(
                    modeUnlockNotice,
                    LocalizedTextGetter.GetMessageData,
                    LocalizedTextGetter.GetDifficultyName);
                _completeTutorialWindow.ConfigureMessage(
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(content.Header),
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(content.Body),
                    StringFormatter.TableLinkReplacer.ReplaceAllLinks(content.Button));
                _hasOfficeEntryMessage = true;
                return;
            }

            // Reached only when no message applies; _hasOfficeEntryMessage stays false.
            Destroy(_completeTutorialWindow.gameObject);
            _completeTutorialWindow = null;
        }

        protected override async UniTask DoAfterWipeAsync(CancellationToken ct)
        {
            // The tutorial-complete episode plays before the entry message window appears.
            if (_isFromCompletedTutorial)
            {
                await PlayTutorialCompleteAdvBeforeMessageAsync(ct);
            }

            // When the message is not confirmed, the method stops early, and nothing is marked
            // shown, perk notices are skipped and the delayed voice does not play. Input is
            // re-enabled only if this component still exists and the token is not cancelled.
            if (_hasOfficeEntryMessage && !await ShowOfficeEntryMessageWindowAsync(ct))
            {
                if (this && !ct.IsCancellationRequested)
                {
                    SetOfficeInputEnabled(true);
                }
                return;
            }
            if (_pendingEndContentMilestone.HasValue)
            {
                // Reached only after a confirmed message or when no message was pending.
                ZalraliaSaveDataAccessor.AddShownCurrentVersionEndContentNoticeID(_pendingEndContentMilestone.Value.ID);
            }
            // The mode-unlock path marks the notice shown, re-enables input and navigates, then
            // returns without perk notifications, the delayed voice or common notifications.
            if (_pendingModeUnlockNotice.HasValue)
            {
                var notice = _pendingModeUnlockNotice.Value;
                if (!OfficeEntryModeUnlockNoticeState.TryMarkShown(notice.ID))
                {
                    Debug.LogError($"Mode unlock notice state is not configured: {notice.ID}");
                }
                SetOfficeInputEnabled(true);
                if (!TryNavigateFromModeUnlockNotice(notice))
                {
                    Debug.LogWarning($"Failed to navigate from mode unlock notice: {notice.ID}");
                }
                return;
            }

            // The normal path: perk notices first, then the delayed entry voice, then the shared
            // office notifications.
            await ShowPerkUnlockNotificationsAsync(ct);
            PlayDelayedOfficeEntryVoiceIfNeeded();

            await _commonUIController.DisplayOfficeNotificationsAsync(ct);
        }

        /// <summary>
        /// Returns false when the operate UI is missing or the destination is unhandled. The
        /// Lucifer case depends on TryOpenSpecialMission, while factory development counts as
        /// success once the open call is made.
        /// </summary>
        bool TryNavigateFromModeUnlockNotice(OfficeEntryModeUnlockNotice notice)
        {
            switch (notice.Destination)
            {
                case OfficeEntryModeUnlockDestination.SpecialMissionLucifer:
                    return _operateUIController &&
                           _operateUIController.TryOpenSpecialMission(Patron.Lucifer);
                case OfficeEntryModeUnlockDestination.FactoryDevelopment:
                    if (!_operateUIController)
                    {
                        return false;
                    }
                    _operateUIController.OpenFactoryDevelopment();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Waits until the wipe has disappeared. It then returns without playing if the context is
        /// missing, the episode is already read, the catalog has no definition for it, or no engine
        /// controller can be found.
        /// </summary>
        async UniTask PlayTutorialCompleteAdvBeforeMessageAsync(CancellationToken ct)
        {
            await UniTask.WaitUntil(
                () => !ZalraliaSceneManager.IsWipeAppear,
                PlayerLoopTiming.Update,
                ct);

            if (_advContext == null)
            {
                Debug.LogWarning("ADV context is not set yet.");
                return;
            }

            if (_advContext.StateStore.IsRead(TutorialCompleteEpisodeId))
            {
                return;
            }

            if (!_advContext.Catalog.TryGet(TutorialCompleteEpisodeId, out var def))
            {
                Debug.LogErrorFormat("Episode definition is not found: {0}", TutorialCompleteEpisodeId);
                return;
            }

            var zalraliaAdvEngineController = GetAdvEngineController();
            if (!zalraliaAdvEngineController)
            {
                Debug.LogWarning("ADV engine controller is not set yet.");
                return;
            }

            var isFinished = false;

            // Time scale is set to 1 before playback and is not restored by this method.
            Time.timeScale = 1f;
            try
            {
                // Play returning false ends the method without waiting. Otherwise the completion
                // callback sets isFinished, and the wait ends on that flag or on cancellation.
                if (!AdvEpisodePlaybackRunner.Play(
                        zalraliaAdvEngineController,
                        _advContext,
                        def,
                        _advPresentation,
                        ct,
                        () => { isFinished = true; }))
                {
                    return;
                }
                await UniTask.WaitUntil(() => isFinished, PlayerLoopTiming.Update, ct);
            }
            finally
            {
                // Runs on every exit from the try block, including cancellation, so the main
                // canvas is visible again after playback.
                SetMainCanvasEnabled(true);
            }
        }

        /// <summary>
        /// Caches the first controller found, including inactive objects. If none exists it returns
        /// null, and the next call searches again.
        /// </summary>
        ZalraliaAdvEngineController GetAdvEngineController()
        {
            if (_zalraliaAdvEngineController)
            {
                return _zalraliaAdvEngineController;
            }

            _zalraliaAdvEngineController = FindFirstObjectByType<ZalraliaAdvEngineController>(FindObjectsInactive.Include);
            return _zalraliaAdvEngineController;
        }

        /// <summary>
        /// Throws instead of returning null, so callers never receive an unassigned history UI.
        /// </summary>
        public UI.OfficeUI.AdvHistoryUI GetAdvHistoryUI()
        {
            if (!_advHistoryUI)
            {
                throw new InvalidOperationException("Office ADV history must be assigned.");
            }

            return _advHistoryUI;
        }

        void SetMainCanvasEnabled(bool enabled)
        {
            if (_mainCanvas)
            {
                _mainCanvas.enabled = enabled;
            }
        }

        /// <summary>
        /// Returns true only when the window reports Confirmed, and false when the window was
        /// destroyed. It saves the time scale only if no perk pause already holds it, and on exit
        /// restores it only if no perk pause is still active.
        /// </summary>
        async UniTask<bool> ShowOfficeEntryMessageWindowAsync(CancellationToken ct)
        {
            if (!_completeTutorialWindow)
            {
                return false;
            }

            if (!_isPerkNotificationPauseActive)
            {
                _pausedPreviousTimeScale = Time.timeScale;
            }
            Time.timeScale = 0f;
            _isOfficeEntryMessagePauseActive = true;
            try
            {
                return await _completeTutorialWindow.ShowMessageAsync(ct) == OfficeEntryMessageResult.Confirmed;
            }
            finally
            {
                if (_isOfficeEntryMessagePauseActive)
                {
                    _isOfficeEntryMessagePauseActive = false;
                    if (!_isPerkNotificationPauseActive)
                    {
                        Time.timeScale = _pausedPreviousTimeScale;
                    }
                }
            }
        }

        /// <summary>
        /// Office-entry overload: under the semaphore it shows the lists captured during
        /// initialization as one batch.
        /// </summary>
        async UniTask ShowPerkUnlockNotificationsAsync(CancellationToken ct)
        {
            await _perkNotificationSemaphore.WaitAsync(ct);
            try
            {
                await ShowPerkUnlockNotificationBatchAsync(
                    _pendingOfficeEntryPerkNotices,
                    _pendingOfficeEntryPerkNextNotices,
                    ct);
            }
            finally
            {
                _perkNotificationSemaphore.Release();
            }
        }

        /// <summary>
        /// Event-driven overload: queues the notices, then drains the queue.
        /// </summary>
        async UniTask ShowPerkUnlockNotificationsAsync(IReadOnlyList<PerkProperty> notices, CancellationToken ct)
        {
            EnqueuePerkUnlockNotices(notices);
            await DrainPerkUnlockNotificationQueueAsync(ct);
        }

        /// <summary>
        /// Skips a null or empty list, null entries, and perks whose ID is already queued.
        /// </summary>
        void EnqueuePerkUnlockNotices(IReadOnlyList<PerkProperty> notices)
        {
            if (notices == null || notices.Count <= 0)
            {
                return;
            }

            foreach (var notice in notices)
            {
                if (notice == null || !_queuedPerkUnlockNoticeIDs.Add(notice.PerkID))
                {
                    continue;
                }

                _queuedPerkUnlockNotices.Add(notice);
            }
        }

        /// <summary>
        /// Each pass copies and clears the queue before awaiting the display. Notices enqueued
        /// while a batch is on screen are therefore picked up by the next pass of this loop.
        /// </summary>
        async UniTask DrainPerkUnlockNotificationQueueAsync(CancellationToken ct)
        {
            await _perkNotificationSemaphore.WaitAsync(ct);
            try
            {
                while (_queuedPerkUnlockNotices.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    var batch = _queuedPerkUnlockNotices.ToArray();
                    _queuedPerkUnlockNotices.Clear();
                    _queuedPerkUnlockNoticeIDs.Clear();
                    await ShowPerkUnlockNotificationBatchAsync(
                        batch,
                        Array.Empty<PerkProperty>(),
                        ct);
                }
            }
            finally
            {
                _perkNotificationSemaphore.Release();
            }
        }

        /// <summary>
        /// Merges both lists, drops nulls, and keeps the first perk for each ID, so an entry in
        /// notices wins over one in nextNotices. Example: notices [A unlocked, B unlocked but
        /// already shown], next [C locked, A] gives allPerks [A, B, C], display [A], next [C].
        /// </summary>
        async UniTask ShowPerkUnlockNotificationBatchAsync(
            IReadOnlyList<PerkProperty> notices,
            IReadOnlyList<PerkProperty> nextNotices,
            CancellationToken ct)
        {
            var shownNoticeIDs = new HashSet<string>(ZalraliaSaveDataAccessor.GetShownOfficeEntryPerkNoticeIDs());
            var shownNextNoticeIDs = new HashSet<string>(ZalraliaSaveDataAccessor.GetShownOfficeEntryPerkNextNoticeIDs());
            var allPerks = (notices ?? Array.Empty<PerkProperty>()).Concat(nextNotices ?? Array.Empty<PerkProperty>())
                .Where(perk => perk != null)
                .GroupBy(perk => perk.PerkID)
                .Select(group => group.First())
                .ToArray();
            var displayNotices = allPerks
                                     .Where(perk => perk.IsUnlocked && !shownNoticeIDs.Contains(perk.PerkID))
                                     .ToArray() ??
                                 Array.Empty<PerkProperty>();
            var displayNoticeIDs = new HashSet<string>(displayNotices.Select(perk => perk.PerkID));
            // Locked perks not yet shown as next notices; any ID already chosen for display is
            // excluded.
            var displayNextNotices = allPerks
                                         .Where(perk => !perk.IsUnlocked)
                                         .Where(perk => !shownNextNoticeIDs.Contains(perk.PerkID))
                                         .Where(perk => !displayNoticeIDs.Contains(perk.PerkID))
                                         .ToArray();
            if (displayNotices.Length == 0 && displayNextNotices.Length == 0)
            {
                return;
            }

            // With no notification UI, nothing is marked shown, so these perks remain pending.
            if (!_perkNotificationUI)
            {
                Debug.LogWarning("PerkNotificationUI is not set.");
                return;
            }

            // Input is switched on before the notification window is shown, and time is paused
            // using the shared ownership scheme described on the pause fields.
            SetOfficeInputEnabled(true);
            if (!_isOfficeEntryMessagePauseActive)
            {
                _pausedPreviousTimeScale = Time.timeScale;
            }
            Time.timeScale = 0f;
            _isPerkNotificationPauseActive = true;
            try
            {
                await _perkNotificationUI.ShowAsync(displayNotices, displayNextNotices, ct);
                // Marking happens only after ShowAsync completes, so a cancelled or failed display
                // leaves the notices pending. The unlocked ones are also marked as next-shown, so
                // they cannot come back later as next notices.
                PerkUnlockNoticeService.MarkNoticesShown(displayNotices);
                PerkUnlockNoticeService.MarkNextNoticesShown(displayNextNotices.Concat(displayNotices));
            }
            finally
            {
                // Releases this pause. If the entry message still holds its pause, the time scale
                // stays at 0 until that message restores it.
                _isPerkNotificationPauseActive = false;
                if (!_isOfficeEntryMessagePauseActive)
                {
                    Time.timeScale = _pausedPreviousTimeScale;
                }
            }
        }

        /// <summary>
        /// Refreshes the perk UI, then shows only pending perks whose ID was not known before.
        /// Display is fire-and-forget and tied to this component's destroy token.
        /// </summary>
        void HandleAdvReadStateChanged()
        {
            _perkUIManager?.Refresh();
            var notices = PerkUnlockNoticeService.GetPendingNotices()
                .Where(perk => perk != null && _knownPendingPerkNoticeIDs.Add(perk.PerkID))
                .ToArray();
            if (notices.Length == 0)
            {
                return;
            }

            ShowPerkUnlockNotificationsAsync(notices, this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        /// <summary>
        /// Replaces the known set instead of extending it; used once with the entry notices.
        /// </summary>
        void TrackKnownPendingPerkNotices(IEnumerable<PerkProperty> notices)
        {
            _knownPendingPerkNoticeIDs.Clear();
            AddKnownPendingPerkNotices(notices);
        }

        /// <summary>
        /// Marks every currently pending perk as known without showing it, so a later read-state
        /// change will not pop those perks up.
        /// </summary>
        void HandleAdvConditionSourceChanged()
        {
            _perkUIManager?.Refresh();
            AddKnownPendingPerkNotices(PerkUnlockNoticeService.GetPendingNotices());
        }

        /// <summary>
        /// Null input and null entries are ignored.
        /// </summary>
        void AddKnownPendingPerkNotices(IEnumerable<PerkProperty> notices)
        {
            if (notices == null)
            {
                return;
            }

            foreach (var notice in notices)
            {
                if (notice != null)
                {
                    _knownPendingPerkNoticeIDs.Add(notice.PerkID);
                }
            }
        }

        /// <summary>
        /// Acts only when the voice was deferred during initialization. A tutorial entry plays a
        /// fixed named entry animation, otherwise a random one is chosen.
        /// </summary>
        void PlayDelayedOfficeEntryVoiceIfNeeded()
        {
            if (!ShouldDelayOfficeEntryVoice())
            {
                return;
            }

            SetOfficeInputEnabled(true);
            if (!_officeSpineAnimator)
            {
                return;
            }

            if (_isFromCompletedTutorial)
            {
                _officeSpineAnimator.PlayEntry("lazy006");
                return;
            }

            _officeSpineAnimator.PlayRandomEntry();
        }

        /// <summary>
        /// Debug helper. Returns 0 before initialization; otherwise it marks everything unread and
        /// returns the catalog episode count summed over every Patron value.
        /// </summary>
        public int DebugMarkAllAdvUnread()
        {
            if (_storyDebugService == null || _advContext == null)
            {
                return 0;
            }

            _storyDebugService.MarkAllUnread();
            return Enum.GetValues(typeof(Patron))
                .Cast<Patron>()
                .Sum(patron => _advContext.Catalog.GetByPatron(patron).Count);
        }

        /// <summary>
        /// Same shape as above, but counts entries from the runtime service instead of the catalog.
        /// </summary>
        public int DebugViewAllAdvUnlockConditions()
        {
            if (_storyDebugService == null || _advContext == null)
            {
                return 0;
            }

            _storyDebugService.ViewAllUnlockConditions();
            return Enum.GetValues(typeof(Patron))
                .Cast<Patron>()
                .Sum(patron => _advContext.RuntimeService.GetByPatron(patron).Count);
        }

        public bool DebugToggleAllAdvEpisodeUnlock()
            => _storyDebugService != null && _storyDebugService.ToggleAllEpisodeUnlock();

        /// <summary>
        /// Replaced wholesale on each CreateInitialPoints call; SetInitialPoint indexes into it.
        /// </summary>
        Map.Initializer.InitialPointData[] _initialPoints = Array.Empty<Map.Initializer.InitialPointData>();
        Map.Initializer.InitialPointData _selectedInitialPoint;
        int _selectInitialPointIndex;
        /// <summary>
        /// Once set, stays true for the rest of the scene and widens the candidates to every biome
        /// selection.
        /// </summary>
        bool _debugUseAllInitialPoints;

        /// <summary>
        /// Rebuilds the points with the debug flag on, pushes them to the grid summary and returns
        /// how many there are.
        /// </summary>
        public int DebugUseAllInitialPoints()
        {
            _debugUseAllInitialPoints = true;
            var initialPoints = CreateInitialPoints();
            _prepareGameUIManager.InitializeGridSummary(initialPoints);
            return initialPoints.Length;
        }

        /// <summary>
        /// Builds one point per chosen biome, with harvestable data selected using 0 as the last
        /// argument. The saved index is clamped into range, for example saved 5 with 3 points gives
        /// 2, and then applied through SetInitialPoint.
        /// </summary>
        private Map.Initializer.InitialPointData[] CreateInitialPoints()
        {
            var pointCount = GetCreateInitialPointMaxNumber();
            var biomes = GetOrCreateOfficeInitialBiomes(pointCount);
            _initialPoints = new Map.Initializer.InitialPointData[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                var data = new Map.Initializer.InitialPointData { biomeType = biomes[i] };
                GridDataPlanner.SelectHarvestableData(data.biomeType, data.harvestableInfo, 0);
                _initialPoints[i] = data;
            }

            _selectInitialPointIndex = Mathf.Clamp(
                ZalraliaSaveDataAccessor.GetOfficeSelectedInitialPointIndex(),
                0,
                pointCount - 1);
            SetInitialPoint(_selectInitialPointIndex);
            return _initialPoints;
        }

        /// <summary>
        /// Normal count is the base count plus the perk bonus, kept between the base count and the
        /// number of candidates. Example: base 3, bonus 2, 4 candidates gives Clamp(5, 3, 4) = 4.
        /// Single() throws unless exactly one initial-land rule exists.
        /// </summary>
        int GetCreateInitialPointMaxNumber()
        {
            if (_debugUseAllInitialPoints)
            {
                return GetOfficeInitialBiomeCandidateDefinitions().Count;
            }

            var rule = GridCreationMaster.InitialLandRules.Single();
            var candidateCount = GetOfficeInitialBiomeCandidates().Length;
            return Mathf.Clamp(
                rule.BasePointCount + PerkEffectService.GetAdditionalInitialPointCount(),
                rule.BasePointCount,
                candidateCount);
        }

        /// <summary>
        /// Reuses the saved biomes when they are valid for this count and candidate set. Otherwise
        /// it generates a new selection and saves it together with a selection index of 0 in one
        /// batch, so CreateInitialPoints then starts from the first point.
        /// </summary>
        Map.Biome.BiomeType[] GetOrCreateOfficeInitialBiomes(int pointCount)
        {
            var candidateDefinitions = GetOfficeInitialBiomeCandidateDefinitions();
            var candidates = candidateDefinitions.Select(definition => definition.Biome).ToArray();
            var saved = ZalraliaSaveDataAccessor.GetOfficeInitialBiomes();
            if (OfficeInitialBiomeSelector.IsValidSavedSelection(saved, pointCount, candidates))
            {
                return saved;
            }

            var generated = OfficeInitialBiomeSelector.Select(
                pointCount,
                candidateDefinitions,
                PerkUnlockCandidateBiomeService.GetActiveRequests());
            ZalraliaSaveDataAccessor.BatchProgressChanges(() =>
            {
                ZalraliaSaveDataAccessor.SetOfficeInitialBiomes(generated);
                ZalraliaSaveDataAccessor.SetOfficeSelectedInitialPointIndex(0);
            });
            return generated;
        }

        /// <summary>
        /// Sorted biome list; only its length is used, when computing the point count.
        /// </summary>
        Map.Biome.BiomeType[] GetOfficeInitialBiomeCandidates()
        {
            return GetOfficeInitialBiomeCandidateDefinitions()
                .Select(definition => definition.Biome)
                .OrderBy(biome => biome)
                .ToArray();
        }

        /// <summary>
        /// Combines the rule's weighted candidates with perk-granted biomes at weight 1, keeping
        /// the first definition per biome, so a rule weight takes precedence over the perk's weight
        /// of 1. Any selection method other than RandomWithoutReplacement throws.
        /// </summary>
        IReadOnlyList<WeightedBiomeDefinition> GetOfficeInitialBiomeCandidateDefinitions()
        {
            if (_debugUseAllInitialPoints)
            {
                return GridCreationMaster.BiomeSelections;
            }

            var rule = GridCreationMaster.InitialLandRules.Single();
            if (rule.SelectionMethod != InitialLandSelectionMethod.RandomWithoutReplacement)
            {
                throw new InvalidOperationException(
                    $"Unsupported initial land selection method: {rule.SelectionMethod}");
            }

            return GridCreationMaster.GetInitialLandCandidates(rule.RuleID)
                .Select(definition => new WeightedBiomeDefinition(definition.Biome, definition.Weight))
                .Concat(
                    PerkEffectService.GetInitialBiomes()
                        .Select(biome => new WeightedBiomeDefinition(biome, 1)))
                .GroupBy(definition => definition.Biome)
                .Select(group => group.First())
                .ToArray();
        }

        /// <summary>
        /// Detaches every handler attached during initialization and disables input. If either
        /// pause is still active, the time scale is reset to 1 rather than to the saved value. The
        /// ADV context is disposed last.
        /// </summary>
        void OnDestroy()
        {
            _cancelSubActionRouter?.Clear();
            ZalraliaSaveDataAccessor.AdvConditionSourceChanged -= HandleAdvConditionSourceChanged;
            ZalraliaSaveDataAccessor.AdvReadStateChanged -= HandleAdvReadStateChanged;
            SetOfficeInputEnabled(false);
            if (_isOfficeEntryMessagePauseActive || _isPerkNotificationPauseActive)
            {
                _isOfficeEntryMessagePauseActive = false;
                _isPerkNotificationPauseActive = false;
                Time.timeScale = 1f;
            }
            if (_perkUIManager != null && _operateUIController != null)
            {
                _perkUIManager.PatronChanged -= _operateUIController.ChangeSelectedPatron;
            }
            _advContext?.Dispose();
        }
    }
}
