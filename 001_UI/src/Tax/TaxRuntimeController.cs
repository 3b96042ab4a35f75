/*
 * Runs tax effects in step with the game's remaining time. Initialize builds a TaxEffectContext
 * that every effect shares and subscribes to recipe unlocks and slot changes.
 * SetRuntimeDependencies later adds scene objects to that context, and StartRuntime resets state
 * and starts the per-frame work. Each Update maps the remaining time to slots, removes the effect
 * that no longer applies, applies the new one through TaxEffectRegistry and records result
 * snapshots. Outside Reckoning at most one effect is live. Notices go to CenterMessageUI, and
 * executed notices for two patron effects queue a dialogue that opens when the message reports
 * ReadableHalfway.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Buff;
using Buff.BuffManagerHelpers;
using Fams;
using Fams.ParamModification;
using GameState;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Orders;
using Map;
using Map.GridManagerHelpers;
using Map.Ownership;
using Pact;
using R3;
using UI;
using UI.InGameDialogue;
using UnityEngine;
using Utility;
using Utility.Localization;

namespace Tax
{
    public sealed class TaxRuntimeController : MonoBehaviour
    {
        /// <summary>
        /// Lead time before a slot's start, in display seconds, when the "soon" notice becomes due;
        /// with a start of 300 the soon window is 360 down to 301.
        /// </summary>
        private const float NoticeLeadSeconds = 60f;
        /// <summary>
        /// Usage IDs passed to InGameDialogueService when an executed notice for the matching
        /// patron effect reaches ReadableHalfway.
        /// </summary>
        private const string LockRandomPatronDialogueUsageID = "LockRandomPatronComment";
        private const string NoTagRandomPatronDialogueUsageID = "NoTagRandomPatronComment";
        /// <summary>
        /// Slot of the single effect used outside Reckoning; -1 means none and is restored by
        /// RemoveActiveEffect.
        /// </summary>
        private int _activeSlotIndex = -1;
        // Reckoning はスロット時刻を超えて残留するカードが次スロットと重なり得るため、
        // 最大3枚を各々のスロットインデックスで個別追跡する。
        private readonly ITaxEffect?[] _reckoningActiveEffects = new ITaxEffect?[3];
        /// <summary>
        /// Parallel to the effects array and indexed by slot; it holds an empty string once a slot
        /// is cleared, and a change of ID in the cached slots forces a swap.
        /// </summary>
        private readonly string?[] _reckoningActiveEffectIDs = new string?[3];
        private RecipeManagers _recipeManagers = default!;
        private FamParamsManager _famParamsManager = default!;
        private RecipeTemporaryModifierService _recipeModifierService = default!;
        /// <summary>
        /// Passed to every effect's Apply and Remove; it is created only in Initialize.
        /// </summary>
        private TaxEffectContext _context = default!;
        private ITaxEffect? _activeEffect;
        /// <summary>
        /// Paired with _activeSlotIndex: both must match the current slot before RefreshActiveSlot
        /// skips work, so swapping the card in the active slot reapplies the effect.
        /// </summary>
        private string _activeEffectID;
        /// <summary>
        /// Set only by StartRuntime after the mode check passes, and cleared when the game is
        /// ending; it gates the per-frame refreshes and the schedule capture on slot changes.
        /// </summary>
        private bool _isRunning;
        private TaxSlotData[]? _cachedSlots;
        /// <summary>
        /// One-shot flags per slot, so each notice shows at most once per run; StartRuntime
        /// replaces them.
        /// </summary>
        private bool[]? _soonNoticeIssued;
        private bool[]? _executedNoticeIssued;
        private CenterMessageUI _subscribedCenterMessageUI;
        private IDisposable _centerMessageDisplaySubscription;
        /// <summary>
        /// Keys are the request IDs returned by RequestDisplay for executed notices; an entry is
        /// removed by the first display event for its ID.
        /// </summary>
        private readonly Dictionary<long, PendingPatronExecutionDialogue> _dialoguesByNoticeRequestId = new();

        /// <summary>
        /// Must run before StartRuntime because it creates the context. Subscriptions are tied to
        /// this component's lifetime through AddTo. A null recipeManagers skips the unlock
        /// subscription and leaves the modifier service null.
        /// </summary>
        public void Initialize(
            RecipeManagers recipeManagers,
            FamParamsManager famParamsManager)
        {
            _recipeManagers = recipeManagers;
            _famParamsManager = famParamsManager;
            _recipeModifierService = recipeManagers?.RecipeModifiers!;
            _context = new TaxEffectContext(
                _recipeManagers,
                _famParamsManager,
                _recipeModifierService);

            if (_recipeManagers != null)
            {
                _recipeManagers.OnRecipeUnlocked
                    .Subscribe(recipe => _recipeModifierService.TrackAndRebuild(recipe))
                    .AddTo(this);
            }

            TaxSlotService.OnSlotsChanged
                .Subscribe(_ => HandleSlotsChanged())
                .AddTo(this);

            // Subscribes now if the message UI already exists; ShowNotice repeats this check
            // before each display.
            EnsureCenterMessageSubscription(CenterMessageUI.Instance);
        }

        public void SetRuntimeDependencies(
            ResourceTagsRecorder resourceTagsRecorder,
            BuffTagsRecorder buffTagsRecorder,
            LandPurchaseManager landPurchaseManager,
            MapObjectDictionary mapObjectDictionary,
            OrderManager orderManager,
            PactManager pactManager)
        {
            // Does nothing until Initialize has created the context.
            _context?.SetRuntimeDependencies(
                resourceTagsRecorder,
                buffTagsRecorder,
                landPurchaseManager,
                mapObjectDictionary,
                orderManager,
                pactManager);
        }

        /// <summary>
        /// Clearing effects and stores first means a restart never carries over the previous run's
        /// effects or statements. If the mode does not allow runtime effects, it returns before
        /// _isRunning is set.
        /// </summary>
        public void StartRuntime()
        {
            RemoveAllActiveEffects();
            TaxRuntimeState.ResetForNewGame();
            TaxResultStatementStore.Clear();

            if (!TaxUnlockPolicy.CanApplyRuntimeEffects(StaticStateHolders.CurrentGameMode.Get))
            {
                return;
            }

            RefreshCachedSlots();
            // Snapshots are built from the cached slots, so the cache must be refreshed first.
            CaptureScheduledResultSnapshots();
            ResetNoticeState();
            // Must be set before the two refresh calls, which both return early while it is false.
            _isRunning = true;
            RefreshActiveSlot();
            RefreshNotices();
        }

        private void Update()
        {
            if (!_isRunning)
            {
                return;
            }

            // The Unity bool check also treats a destroyed manager as missing. Once ending,
            // effects are stripped and nothing runs again until StartRuntime.
            if (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame())
            {
                _isRunning = false;
                RemoveAllActiveEffects();
                return;
            }

            RefreshActiveSlot();
            RefreshNotices();
        }

        private void OnDestroy()
        {
            _centerMessageDisplaySubscription?.Dispose();
            _centerMessageDisplaySubscription = null;
            _subscribedCenterMessageUI = null;
            _dialoguesByNoticeRequestId.Clear();
            RemoveAllActiveEffects();
            _recipeModifierService?.Clear();
        }

        /// <summary>
        /// Raised whenever TaxSlotService's slots change, including before a run starts; the
        /// schedule is recaptured only while running, and the refresh swaps the live effect if its
        /// card changed.
        /// </summary>
        private void HandleSlotsChanged()
        {
            RefreshCachedSlots();
            if (_isRunning)
            {
                CaptureScheduledResultSnapshots();
            }

            RefreshActiveSlot();
            RefreshNotices();
        }

        private void RefreshCachedSlots()
        {
            _cachedSlots = TaxSlotService.GetOrCreateSlots();
        }

        private void RefreshActiveSlot()
        {
            if (!_isRunning)
            {
                return;
            }

            if (!TaxUnlockPolicy.CanApplyRuntimeEffects(StaticStateHolders.CurrentGameMode.Get))
            {
                return;
            }

            if (!GameStateManager.Instance)
            {
                return;
            }

            float remainingTime = GameStateManager.Instance.GetRemainingTime();

            // Reckoning keeps separate effects per slot, because a card can outlive its slot and
            // overlap the next one.
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.Reckoning)
            {
                RefreshReckoningActiveSlots(remainingTime);
                return;
            }

            int nextSlotIndex = TaxSlotConstants.GetActiveSlotIndex(
                remainingTime,
                StaticStateHolders.CurrentGameMode.Get);

            // An invalid index, a missing cache or an index past its end gives an empty ID, so
            // leaving every slot removes the effect.
            string nextEffectID = TaxSlotConstants.IsValidSlotIndex(nextSlotIndex) && _cachedSlots != null
                && nextSlotIndex < _cachedSlots.Length
                ? _cachedSlots[nextSlotIndex].EffectID
                : string.Empty;

            // Runs every frame, so an unchanged slot and ID must not reapply the effect.
            if (nextSlotIndex == _activeSlotIndex &&
                nextEffectID == _activeEffectID)
            {
                return;
            }

            // RemoveActiveEffect resets the index and ID, so the new values are assigned only
            // after it.
            RemoveActiveEffect();
            _activeSlotIndex = nextSlotIndex;
            _activeEffectID = nextEffectID;

            if (!TaxSlotConstants.IsValidSlotIndex(nextSlotIndex))
            {
                return;
            }

            // Create may return null for an unknown ID; the ID is still recorded, so the same slot
            // is not retried each frame.
            _activeEffect = TaxEffectRegistry.Create(nextEffectID);
            _activeEffect?.Apply(_context, nextSlotIndex);
            CaptureExecutedResultSnapshot(_activeEffect, nextSlotIndex);
        }

        private void RefreshReckoningActiveSlots(float remainingTime)
        {
            // 残留カードが現在のスロットのカードと同じIDを指している可能性があるため
            // インデックスベースで判定する。
            if (_cachedSlots == null)
            {
                return;
            }

            for (int i = 0; i < TaxSlotConstants.SlotCount; i++)
            {
                // A slot is live from HasStarted until IsExpired; slots outside that window or
                // past the cache are cleared, and clearing an empty slot does nothing.
                if (i >= _cachedSlots.Length
                    || !TaxSlotConstants.HasStarted(i, remainingTime)
                    || TaxSlotConstants.IsExpired(i, remainingTime, GameMode.Reckoning))
                {
                    RemoveReckoningActiveEffect(i);
                    continue;
                }

                string nextEffectID = _cachedSlots[i].EffectID;
                if (_reckoningActiveEffects[i] != null
                    && _reckoningActiveEffectIDs[i] == nextEffectID)
                {
                    continue;
                }

                // The old card in this slot is removed before its replacement is applied, so two
                // effects never share one slot.
                RemoveReckoningActiveEffect(i);
                _reckoningActiveEffectIDs[i] = nextEffectID;
                _reckoningActiveEffects[i] = TaxEffectRegistry.Create(nextEffectID);
                _reckoningActiveEffects[i]?.Apply(_context, i);
                CaptureExecutedResultSnapshot(_reckoningActiveEffects[i], i);
            }
        }

        /// <summary>
        /// Builds one snapshot per slot from new effect instances that are never applied, giving
        /// the planned schedule. Unless the cache holds exactly SlotCount entries, the store is
        /// cleared instead. Unknown IDs give a default snapshot.
        /// </summary>
        private void CaptureScheduledResultSnapshots()
        {
            if (_cachedSlots == null || _cachedSlots.Length != TaxSlotConstants.SlotCount)
            {
                TaxResultStatementStore.Clear();
                return;
            }

            TaxEffectResultSnapshot[] snapshots = new TaxEffectResultSnapshot[_cachedSlots.Length];
            for (int i = 0; i < _cachedSlots.Length; i++)
            {
                ITaxEffect? effect = TaxEffectRegistry.Create(_cachedSlots[i].EffectID);
                snapshots[i] = effect?.CaptureResultSnapshot(i, StaticStateHolders.CurrentGameMode.Get)
                               ?? default;
            }

            TaxResultStatementStore.CaptureSchedule(snapshots);
        }

        /// <summary>
        /// Taken right after Apply and stored per slot. A null effect records nothing, and a
        /// refused capture is logged, not thrown.
        /// </summary>
        private static void CaptureExecutedResultSnapshot(ITaxEffect effect, int slotIndex)
        {
            if (effect == null)
            {
                return;
            }

            TaxEffectResultSnapshot snapshot = effect.CaptureResultSnapshot(
                slotIndex,
                StaticStateHolders.CurrentGameMode.Get);
            if (!TaxResultStatementStore.CaptureExecution(slotIndex, snapshot))
            {
                Debug.LogError(
                    "Failed to capture executed Tax result snapshot. "
                    + $"Slot={slotIndex}, EffectID={effect.EffectID}");
            }
        }

        private void RefreshNotices()
        {
            if (!_isRunning)
            {
                return;
            }

            if (!TaxUnlockPolicy.CanApplyRuntimeEffects(StaticStateHolders.CurrentGameMode.Get))
            {
                return;
            }

            if (!GameStateManager.Instance)
            {
                return;
            }

            if (_cachedSlots == null)
            {
                return;
            }

            EnsureNoticeState();

            // Works in display seconds so notices line up with the timer the player sees.
            int displayRemainingSeconds = TaxSlotConstants.ToDisplaySeconds(
                GameStateManager.Instance.GetRemainingTime());
            for (int i = 0; i < TaxSlotConstants.SlotCount; i++)
            {
                if (i >= _cachedSlots.Length)
                {
                    break;
                }

                // Example: start 300, end 240. The soon notice shows while the display is 360 to
                // 301, and the executed notice shows while it is 300 to 241. If the time jumps
                // past a window between frames, that notice never shows.
                int startSeconds = Mathf.FloorToInt(TaxSlotConstants.StartSeconds[i]);
                int endSeconds = Mathf.FloorToInt(
                    TaxSlotConstants.GetEndSeconds(i, StaticStateHolders.CurrentGameMode.Get));
                int soonThreshold = Mathf.FloorToInt(
                    TaxSlotConstants.StartSeconds[i] + NoticeLeadSeconds);

                if (!_soonNoticeIssued[i] && displayRemainingSeconds <= soonThreshold && displayRemainingSeconds > startSeconds)
                {
                    _soonNoticeIssued[i] = true;
                    ShowNotice(
                        CenterMessageCategory.TaxSoon,
                        "NoticeTaxSoon",
                        i,
                        _cachedSlots[i].EffectID);
                }

                if (!_executedNoticeIssued[i] && displayRemainingSeconds <= startSeconds && displayRemainingSeconds > endSeconds)
                {
                    _executedNoticeIssued[i] = true;
                    ShowNotice(
                        CenterMessageCategory.TaxExecuted,
                        "NoticeTaxExecuted",
                        i,
                        _cachedSlots[i].EffectID);
                }
            }
        }

        /// <summary>
        /// The header replaces &lt;name_tax&gt; with the effect's name. A request ID of 0 is
        /// treated as refused. Only executed notices whose patron service has picked a patron get a
        /// pending dialogue.
        /// </summary>
        private void ShowNotice(
            CenterMessageCategory category,
            string headerKey,
            int slotIndex,
            string effectID)
        {
            CenterMessageUI centerMessageUI = CenterMessageUI.Instance;
            if (!centerMessageUI)
            {
                return;
            }

            EnsureCenterMessageSubscription(centerMessageUI);

            string effectName = TaxEffectRegistry.GetName(effectID);
            string header = LocalizedTextGetter.GetMessageData(headerKey)
                              .Replace("<name_tax>", effectName);
            string effectDescription = TaxTextFormatter.GetEffectDescription(
                effectID,
                slotIndex,
                TaxWindowContext.InGame,
                StaticStateHolders.CurrentGameMode.Get);
            long requestId = centerMessageUI.RequestDisplay(category, header, effectDescription);
            if (requestId == 0L ||
                category != CenterMessageCategory.TaxExecuted ||
                !TryResolveExecutionDialogue(effectID, out string usageID, out Patron patron))
            {
                return;
            }

            _dialoguesByNoticeRequestId[requestId] = new PendingPatronExecutionDialogue(usageID, patron);
        }

        /// <summary>
        /// Subscribes once per CenterMessageUI instance; a new instance disposes the old
        /// subscription. This subscription is not tied through AddTo, so OnDestroy disposes it.
        /// </summary>
        private void EnsureCenterMessageSubscription(CenterMessageUI centerMessageUI)
        {
            if (!centerMessageUI || ReferenceEquals(_subscribedCenterMessageUI, centerMessageUI))
            {
                return;
            }

            _centerMessageDisplaySubscription?.Dispose();
            _subscribedCenterMessageUI = centerMessageUI;
            _centerMessageDisplaySubscription = centerMessageUI.DisplayEvents.Subscribe(
                HandleCenterMessageDisplayEvent);
        }

        private void HandleCenterMessageDisplayEvent(CenterMessageDisplayEvent displayEvent)
        {
            if (!_dialoguesByNoticeRequestId.TryGetValue(
                    displayEvent.RequestId,
                    out PendingPatronExecutionDialogue pendingDialogue))
            {
                return;
            }

            // The entry is removed on any event for this request, so if the first event is not
            // ReadableHalfway, the dialogue is dropped.
            _dialoguesByNoticeRequestId.Remove(displayEvent.RequestId);
            if (displayEvent.EventType == CenterMessageDisplayEventType.ReadableHalfway)
            {
                InGameDialogueService.ShowByUsage(pendingDialogue.UsageID, pendingDialogue.Patron);
            }
        }

        /// <summary>
        /// Succeeds only for the two patron effects, and only once their service has chosen a
        /// patron. Otherwise it returns false with an empty usage ID and Patron.Undefined.
        /// </summary>
        private static bool TryResolveExecutionDialogue(
            string effectID,
            out string usageID,
            out Patron patron)
        {
            switch (effectID)
            {
                case "LockRandomPatron"
                    when TaxPatronLockService.HasSelectedPatron:
                    usageID = LockRandomPatronDialogueUsageID;
                    patron = TaxPatronLockService.LockedPatron;
                    return true;
                case "NoTagRandomPatron"
                    when TaxPatronResourceCutService.HasSelectedPatron:
                    usageID = NoTagRandomPatronDialogueUsageID;
                    patron = TaxPatronResourceCutService.TargetPatron;
                    return true;
                default:
                    usageID = string.Empty;
                    patron = Patron.Undefined;
                    return false;
            }
        }

        private void ResetNoticeState()
        {
            _soonNoticeIssued = new bool[TaxSlotConstants.SlotCount];
            _executedNoticeIssued = new bool[TaxSlotConstants.SlotCount];
        }

        /// <summary>
        /// Rebuilds an array that is null or has a different length, which also clears all of its
        /// flags.
        /// </summary>
        private void EnsureNoticeState()
        {
            if (_soonNoticeIssued == null || _soonNoticeIssued.Length != TaxSlotConstants.SlotCount)
            {
                _soonNoticeIssued = new bool[TaxSlotConstants.SlotCount];
            }

            if (_executedNoticeIssued == null || _executedNoticeIssued.Length != TaxSlotConstants.SlotCount)
            {
                _executedNoticeIssued = new bool[TaxSlotConstants.SlotCount];
            }
        }

        /// <summary>
        /// Leaves -1 and an empty ID, so the next refresh compares against a clean state.
        /// </summary>
        private void RemoveActiveEffect()
        {
            _activeEffect?.Remove(_context);
            _activeEffect = null;
            _activeEffectID = string.Empty;
            _activeSlotIndex = -1;
        }

        private void RemoveReckoningActiveEffect(int slotIndex)
        {
            if (!TaxSlotConstants.IsValidSlotIndex(slotIndex))
            {
                return;
            }

            _reckoningActiveEffects[slotIndex]?.Remove(_context);
            _reckoningActiveEffects[slotIndex] = null;
            _reckoningActiveEffectIDs[slotIndex] = string.Empty;
        }

        /// <summary>
        /// Clears both the single effect and every Reckoning slot, so callers need not check the
        /// mode.
        /// </summary>
        private void RemoveAllActiveEffects()
        {
            RemoveActiveEffect();
            for (int i = 0; i < TaxSlotConstants.SlotCount; i++)
            {
                RemoveReckoningActiveEffect(i);
            }
        }

        private readonly struct PendingPatronExecutionDialogue
        {
            public PendingPatronExecutionDialogue(string usageID, Patron patron)
            {
                UsageID = usageID;
                Patron = patron;
            }

            public string UsageID { get; }
            public Patron Patron { get; }
        }
    }
}
