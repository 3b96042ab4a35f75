/*
 * Collects gameplay statistics and shows them in a five-tab window: balance income, balance
 * expense, resources, items and craft. Deposit, item-flow, tag-record and buff-grant event streams
 * feed rolling counters that keep lifetime totals plus a 60-second window of per-second buckets.
 * Events only flag a pending refresh; Update then rebuilds the visible tab at most once per frame
 * by destroying and recreating its UI rows. Initialize must run before opening, and
 * SetRuntimeSources resets every counter and subscribes again. CaptureFinalRunSnapshot exports a
 * sorted, validated run record and then freezes all counters, so later events are ignored and the
 * shown values stop changing.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Fams;
using Input.PlayerAction;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Tag;
using Map;
using Map.MapObjects.PureClass.FamObjects;
using R3;
using Sounds;
using UnityEngine;
using UnityEngine.UI;
using UI;
using UI.Information.Hover;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Managers.Craft;
using Utility;
using Utility.Localization;
using Utility.ZALRALIAApp;
using Utility.StringFormatter;
using Buff.BuffManagerHelpers;

namespace Stats
{
    public sealed class StatsWindowController : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the tab constants below, so the array must hold exactly five pages in the
        /// order income, expense, resources, items, craft. ResolveReferences logs an error when the
        /// length differs, and SwitchTab clamps any index into this array's range.
        /// </summary>
        [SerializeField] private GameObject[] _pages = Array.Empty<GameObject>();
        [SerializeField] private UI.Interaction.UIInputView _generationView;
        /// <summary>
        /// The owner is read from the view on each access rather than cached, and it is passed to
        /// every template instance and tab view this window creates, so dynamic cells and the
        /// serialized view share one owner.
        /// </summary>
        private UI.Interaction.UIInputOwner GenerationOwner => _generationView.GenerationOwner;
        [SerializeField] private UnityEngine.UI.Button[] _tabButtons = Array.Empty<UnityEngine.UI.Button>();

        /// <summary>
        /// Gives outside input code the frame image as the window's body graphic.
        /// </summary>
        public UnityEngine.UI.Graphic InputBodyGraphic => _statsFrameImage;

        /// <summary>
        /// The `this` check returns false once the Unity object is destroyed. SetVisible hides the
        /// window by setting alpha to zero without deactivating it, so the alpha test is what makes
        /// a hidden but active window report false. For example, active with alpha 0 gives false,
        /// and active with no CanvasGroup assigned gives true.
        /// </summary>
        public bool IsVisible => this && gameObject.activeSelf && (!_canvasGroup || _canvasGroup.alpha > 0f);

        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// Dimmed to 0.5 alpha and made non-interactive by SetRangeToggleEnabled on tabs where the
        /// total/last-minute range has no meaning, which is the craft tab.
        /// </summary>
        [SerializeField] private CanvasGroup _rangeToggleCanvasGroup;
        [SerializeField] private LocalizedBackButton _backButton;
        [SerializeField] private UnityEngine.UI.Button _rangeToggleButton;
        [SerializeField] private UI.ToggleSwitchVisuals _rangeToggleVisuals;
        [SerializeField] private RectTransform _itemPage;
        [SerializeField] private RectTransform _craftPage;
        [SerializeField] private RectTransform _craftScrollRoot;
        [SerializeField] private RectTransform _craftRowsRoot;
        [SerializeField] private ScrollRect _craftScrollRect;
        [SerializeField] private UnityEngine.UI.Image _statsFrameImage;
        [SerializeField] private UnityEngine.Canvas _hoverCanvas;
        [SerializeField] private StatsUITemplateReferences _templateReferences;
        /// <summary>
        /// Both tag tab views are initialized with the same BalanceTagIDs and the same selection
        /// callback, and SyncBalanceTagKindViews keeps them on the same selected tag.
        /// </summary>
        [SerializeField] private StatsTagKindTabView _incomeTagKindTabView;
        [SerializeField] private StatsTagKindTabView _expenseTagKindTabView;

        private Map.GridManager _gridManager;
        private DeliveryDepositor _mainDepositor;
        /// <summary>
        /// Taken from the main depositor. It supplies the current stock counts on the resources tab
        /// and is required by CaptureFinalRunSnapshot, which throws when it is null.
        /// </summary>
        private ResourceTagsRecorder _mainResourceRecorder;
        private BuffTagsRecorder _buffTagsRecorder;
        private RecipeManagers _recipeManagers;
        /// <summary>
        /// Created lazily by EnsureItemRowsRoot as a clone of the craft scroll view;
        /// SetPageDefaultChildrenVisible skips it by reference so no-data toggling does not hide
        /// it.
        /// </summary>
        private RectTransform _itemScrollRoot;
        private RectTransform _itemRowsRoot;
        /// <summary>
        /// Remembers which rows root the cached resource row views belong to, so
        /// EnsureResourceTableRows can reuse them instead of rebuilding.
        /// </summary>
        private RectTransform _resourceRowsRoot;
        private StatsResourceRowTemplate _resourceRowTemplate;
        private RecipeUIManager _recipeCellTemplate;
        private StatsBalanceCraftCardTemplate _balanceCraftCardTemplate;
        private ItemViewCellComponents _countCellTemplate;
        private InfoPrefabController _hoverInfoPrefabTemplate;
        private RectTransform _hoverCanvasRectTransform;

        /// <summary>
        /// These indices must match the positions of the pages in _pages and the buttons in
        /// _tabButtons; CraftTabIndex + 1 is the count that ResolveReferences expects.
        /// </summary>
        private const int BalanceIncomeTabIndex = 0;
        private const int BalanceExpenseTabIndex = 1;
        private const int ResourcesTabIndex = 2;
        private const int ItemsTabIndex = 3;
        private const int CraftTabIndex = 4;
        private const float DisabledRangeToggleAlpha = 0.5f;
        private const float EnabledRangeToggleAlpha = 1f;
        private static readonly Color StatsTextColor = new(0.820f, 0.690f, 0.520f, 1f);
        /// <summary>
        /// The order of this array is the order the tag tab views receive. The set built from it
        /// below is used only for ordinal membership tests, so the comparison is case-sensitive.
        /// </summary>
        private static readonly string[] BalanceTagIDs =
            { "Cash", "Construction", "Grocery", "Luxury", "Fertilizer", "Chemical", "Magic", "Fuel" };
        private static readonly HashSet<string> BalanceTagIDSet = new(BalanceTagIDs, StringComparer.Ordinal);
        private const float StatsRowsHorizontalPadding = 58f;
        private const float StatsRowsTopPadding = 60f;
        private const float BalanceTagTabsHeight = 80f;
        private const float StatsRowsBottomPadding = 26f;
        private const float StatsRowsSpacing = 8f;
        private const float StatsHeaderHeight = 38f;
        private const float StatsRowHeight = 82f;
        private const float StatsIconCellWidth = 74f;
        private const float StatsIconCellHeight = 74f;
        private const float StatsIconCellScale = 1f;
        /// <summary>
        /// Equals the item column plus four value columns and the four gaps between the five cells:
        /// 420 + 4 × 180 + 4 × 10 = 1180. Changing any column width without updating this leaves
        /// the row wider or narrower than its cells.
        /// </summary>
        private const float ItemTableWidth = 1180f;
        private const float ItemTableHeaderHeight = 38f;
        private const float ItemTableRowHeight = 62f;
        private const float ItemTableColumnSpacing = 10f;
        private const float ItemTableItemColumnWidth = 420f;
        private const float ItemTableValueColumnWidth = 180f;
        private const float ItemTableIconSize = 44f;
        private const float ItemTableIconNameSpacing = 12f;
        private const float ItemTableRowPadding = 8f;
        private const float ResourceCardWidth = 400f;
        private const float ResourceCardColumnSpacing = 14f;
        private const float ResourceCardRowSpacing = 10f;
        private const int ResourceCardColumnCount = 4;
        private const float BalanceContentWidth = 1642f;
        private const float BalanceContentHeight = 520f;
        private const float BalanceContentFramePadding = 20f;
        /// <summary>
        /// The inner size is the content size minus the frame padding on both sides: 1642 − 2 × 20
        /// = 1602, and the inner height below is 520 − 2 × 20 = 480.
        /// </summary>
        private const float BalanceContentInnerWidth = 1602f;
        private const float BalanceContentInnerHeight = 480f;
        private const float BalanceGraphAreaWidth = 534f;
        /// <summary>
        /// The cards area and the graph area together fill the inner width: 1068 + 534 = 1602, and
        /// the horizontal layout uses zero spacing between them.
        /// </summary>
        private const float BalanceCardsAreaWidth = 1068f;
        private const float BalanceGraphFrameInset = 20f;
        private const float BalanceScrollbarWidth = 18f;
        private const float BalanceScrollbarSpacing = 8f;
        private const float BalanceCardWidth = 250f;
        private const float BalanceCardHeight = 82f;
        private const float BalanceCardColumnSpacing = 14f;
        private const float BalanceCardRowSpacing = 10f;
        private const float BalanceCardHorizontalPadding = 12f;
        private const float BalanceCardInnerSpacing = 14f;
        private const int BalanceCardColumnCount = 4;
        /// <summary>
        /// Four balance cards of 250 with three gaps of 14 give 4 × 250 + 3 × 14 = 1042. That also
        /// equals the cards area width minus the scrollbar and its gap: 1068 − (18 + 8) = 1042, so
        /// a full card row fits the masked viewport exactly.
        /// </summary>
        private const float BalanceCardGridWidth = 1042f;
        private const float BalanceSectionHeaderHeight = 32f;
        private const float BalanceSectionHeaderGridSpacing = 4f;
        private const float BalanceSectionSpacing = 10f;
        private const float BalanceAmountWidth = 110f;
        private const int BalanceCraftCardColumnCount = 2;
        private const float CraftRecipeCellWidth = 550f;
        private const float CraftRecipeCellHeight = 150f;
        private const float CraftCrafterCountReservedWidth = 132f;
        private const float CraftCrafterCountCellWidth = 50f;
        private const float CraftCrafterCountCellHeight = 104f;
        private const float CraftCrafterCountCellScale = 1.5f;
        private const float CraftColumnSpacing = 18f;
        private const float CraftGridRowSpacing = 10f;
        private const float CraftEntryInnerSpacing = 10f;
        private const float CraftHeaderHeight = 36f;
        private const float CraftSectionHeaderGridSpacing = 4f;
        private const int CraftGridColumnCount = 2;
        /// <summary>
        /// One rows root per tab index, created on first use. The items tab entry points at the
        /// cloned scroll view's content rather than at a fresh child.
        /// </summary>
        private readonly Dictionary<int, RectTransform> _statsRowsRoots = new();
        private readonly StatsRollingCounters _deliveryCounters = new();
        private readonly StatsRollingCounters _itemProducedCounters = new();
        private readonly StatsRollingCounters _itemConsumedCounters = new();
        private readonly StatsRollingCounters _tagCounters = new();
        private readonly StatsBalanceCounters _balanceCounters = new();
        /// <summary>
        /// Cumulative grant counts per buff or relic tag. They are seeded from the buff recorder
        /// and then increased by grant events, and GetBuffCumulativeCount prefers them over the
        /// record count of a balance entry.
        /// </summary>
        private readonly Dictionary<string, int> _buffCumulativeCounts = new();
        /// <summary>
        /// Every stream subscription made by the Subscribe methods goes here so that
        /// DisposeRuntimeSubscriptions can end them all together on reset, freeze or destroy.
        /// </summary>
        private readonly List<IDisposable> _runtimeSubscriptions = new();
        /// <summary>
        /// The scratch collections below are reused across refreshes to avoid allocations; a list
        /// returned from a Collect method is overwritten by the next call, so callers must finish
        /// with it first.
        /// </summary>
        private readonly List<StatsItemTableEntry> _itemTableEntriesScratch = new();
        private readonly HashSet<string> _itemTableIDSetScratch = new();
        private readonly List<StatsBalanceEntry> _balanceVisibleEntriesScratch = new();
        private readonly Dictionary<CrafterKind, CraftRecipeSection> _craftRecipeSectionsScratch = new();
        private readonly List<CraftRecipeSection> _craftRecipeSectionListScratch = new();
        private readonly Dictionary<string, Recipe> _runtimeRecipesByIDScratch = new(StringComparer.Ordinal);
        /// <summary>
        /// Null-object default, so Pause and ExitPause can be called without null checks when no
        /// real handle is supplied or after the window is handed to a common overlay.
        /// </summary>
        private IStatsWindowPauseHandle _pauseHandle = StatsNullWindowPauseHandle.Instance;
        private readonly Dictionary<string, StatsResourceRowTemplate> _resourceRowViews = new();
        /// <summary>
        /// Which balance tag both balance tabs display; it falls back to "Cash" whenever an unknown
        /// tag is supplied.
        /// </summary>
        private string _selectedBalanceTagID = "Cash";
        private int _selectedTabIndex;
        private bool _initialized;
        private IDisposable _cancelTarget;
        private bool _isInputRegistered;
        private bool _isLastMinuteRangeSelected;
        /// <summary>
        /// Set by FreezeRuntimeStats and cleared only by SetRuntimeSources. While set, every event
        /// handler returns early and current stock is read from _frozenResourceCounts instead of
        /// the live recorder.
        /// </summary>
        private bool _isRuntimeStatsFrozen;
        private readonly Dictionary<string, int> _frozenResourceCounts = new(StringComparer.Ordinal);
        /// <summary>
        /// Together with _pendingRefreshTabIndex this defers rebuilds: events mark the tab here,
        /// and Update rebuilds only when the same tab is still selected and visible.
        /// </summary>
        private bool _hasPendingRefresh;
        private int _pendingRefreshTabIndex = -1;
        /// <summary>
        /// Both blocks are acquired only while the window manages itself, and EnableOpenActions
        /// releases them; they are disposed on close, disable and destroy.
        /// </summary>
        private IDisposable _openActionBlock;
        private IDisposable _windowOpenBlock;
        private Sprite _statsFrameSprite;
        private Material _statsFrameMaterial;
        private Sprite _frameCornerSprite;
        private Sprite _shortcutBackgroundSprite;
        private Sprite _bannerBackgroundSprite;
        /// <summary>
        /// One-shot close callback. NotifyClosed clears it before invoking it, so it runs at most
        /// once per open.
        /// </summary>
        private Action _onClosed;
        private TemporaryResultOverlayScope _presentationScope;
        private ICommonUIOverlayCloseRequestHandler _commonOverlayCloseRequestHandler;
        /// <summary>
        /// Once SetCommonOverlayOwner sets this, nothing in this class clears it: opening then
        /// skips pause and blocks, input registration is refused, and close requests go to the
        /// overlay handler.
        /// </summary>
        private bool _isCommonOverlayManaged;

        /// <summary>
        /// Hides the window through the CanvasGroup only; the GameObject stays active, so OnDisable
        /// is not triggered here.
        /// </summary>
        private void Awake()
        {
            SetVisible(false);
        }

        /// <summary>
        /// The order matters: references and templates are resolved first, then the tag views and
        /// button listeners are set up, then SwitchTab builds the first page with those templates.
        /// _initialized is set last, and OnDisable uses it to decide whether to run its cleanup.
        /// </summary>
        public void Initialize(Map.GridManager gridManager, IStatsWindowPauseHandle pauseHandle = null)
        {
            _gridManager = gridManager;
            _pauseHandle = pauseHandle ?? StatsNullWindowPauseHandle.Instance;
            ResolveReferences();
            InitializeBalanceTagKindViews();
            BindButtons();
            // _selectedTabIndex is zero on the first call, so the window starts on the balance
            // income tab; on a later call it keeps the previously selected tab.
            SwitchTab(_selectedTabIndex);
            SetVisible(false);
            _initialized = true;
        }

        /// <summary>
        /// Hands ownership of the window to a shared overlay: it drops its own input registration,
        /// pause and open blocks and presentation scope, then reparents itself under the mount
        /// point. Later close requests are forwarded to the handler.
        /// </summary>
        public void SetCommonOverlayOwner(ICommonUIOverlayCloseRequestHandler closeRequestHandler, Transform mountPoint)
        {
            _commonOverlayCloseRequestHandler = closeRequestHandler ??
                                                throw new ArgumentNullException(nameof(closeRequestHandler));
            if (!mountPoint)
            {
                throw new ArgumentNullException(nameof(mountPoint));
            }

            // Unregistering comes before the managed flag is set; RegisterInput(false) works
            // either way, but from then on RegisterInput(true) is refused.
            RegisterInput(false);
            _isCommonOverlayManaged = true;
            // Any pause taken by the current handle is released before the handle is replaced,
            // because the null handle that follows cannot undo it.
            _pauseHandle.ExitPause();
            _pauseHandle = StatsNullWindowPauseHandle.Instance;
            EnableOpenActions();
            ReleasePresentationScope();
            // worldPositionStays is false, so the window keeps its local layout values under the
            // new parent instead of being moved to keep its world position.
            transform.SetParent(mountPoint, false);
        }

        /// <summary>
        /// Rebinds the window to a new set of sources. Old subscriptions end first so that old
        /// sources stop feeding the counters, every counter and cached count is cleared, and the
        /// frozen state is lifted, which allows a new run to start after a snapshot.
        /// </summary>
        public void SetRuntimeSources(
            DeliveryDepositor mainDepositor,
            BuffTagsRecorder buffTagsRecorder = null,
            RecipeManagers recipeManagers = null,
            string initialBalanceTagID = null)
        {
            DisposeRuntimeSubscriptions();
            UnsubscribeBuffRecorder();
            // StatsRollingCounters.Clear and StatsBalanceCounters.Clear also reset each
            // collection's own frozen flag, so counters frozen by a previous snapshot record again
            // after this.
            _deliveryCounters.Clear();
            _itemProducedCounters.Clear();
            _itemConsumedCounters.Clear();
            _tagCounters.Clear();
            _balanceCounters.Clear();
            _buffCumulativeCounts.Clear();
            _frozenResourceCounts.Clear();
            _isRuntimeStatsFrozen = false;

            _mainDepositor = mainDepositor;
            // A null or destroyed depositor leaves the main recorder null; the resources tab then
            // shows zero stock, and CaptureFinalRunSnapshot throws.
            _mainResourceRecorder = _mainDepositor ? _mainDepositor.GetRecorder() : null;
            _buffTagsRecorder = buffTagsRecorder;
            _recipeManagers = recipeManagers;
            // An initial tag that is null, empty or not one of BalanceTagIDs falls back to "Cash";
            // for example "cash" in lower case fails the ordinal set test and also falls back.
            _selectedBalanceTagID = IsBalanceTag(initialBalanceTagID)
                ? initialBalanceTagID
                : "Cash";
            SyncBalanceTagKindViews();
            SubscribeDeliveryDepositors();
            SubscribeBuffRecorder();
            // Rebuilds the visible page immediately so it shows the emptied counters instead of
            // waiting for the next event.
            RefreshCurrentPage();
        }

        /// <summary>
        /// Builds the end-of-run record and, through the finally block, freezes all runtime stats
        /// even when a check or the validation throws. Resources are captured first so the frozen
        /// stock counts are available to the freeze; if the recorder check fails they stay null and
        /// frozen stock reads as zero. A second call still builds a snapshot from the already
        /// frozen counters, but the freeze itself runs only once.
        /// </summary>
        internal RunHistory.RunStatsSnapshotV1 CaptureFinalRunSnapshot(double elapsedGameplaySeconds)
        {
            RunHistory.RunStatsResourceV1[] frozenResources = null;
            try
            {
                if (_mainResourceRecorder == null)
                {
                    throw new InvalidOperationException(
                        "Stats resource source is not ready for a complete Run Snapshot.");
                }

                frozenResources = CaptureRunResources();

                // The craft configuration is read from the grid's connectable objects, so a
                // missing grid manager or dictionary makes the snapshot incomplete and is rejected
                // before anything else is built.
                Map.GridManagerHelpers.MapObjectDictionary mapObjects = _gridManager ? _gridManager.GetMapObjectDictionary() : null;
                if (mapObjects?.ConnectableDic == null)
                {
                    throw new InvalidOperationException(
                        "Stats craft source is not ready for a complete Run Snapshot.");
                }

                var snapshot = new RunHistory.RunStatsSnapshotV1
                {
                    schemaVersion = 1,
                    capturedAtElapsedGameplaySeconds = elapsedGameplaySeconds,
                    completeness = "Final",
                    items = CaptureRunItems(),
                    resources = frozenResources,
                    cashFlows = CaptureRunCashFlows(),
                    craftConfiguration = CaptureRunCraftConfiguration()
                };
                // A non-null validation result means the built snapshot broke a schema rule; it is
                // turned into an exception, and the finally block still freezes the stats.
                string validationError = RunHistory.RunHistoryValidation.ValidateStatsSnapshot(snapshot);
                if (validationError != null)
                {
                    throw new InvalidOperationException(
                        $"Stats Run Snapshot is not canonical. Reason={validationError}");
                }

                return snapshot;
            }
            finally
            {
                FreezeRuntimeStats(frozenResources);
            }
        }

        /// <summary>
        /// Idempotent; the first call wins. Stock counts are copied and clamped, every counter is
        /// frozen so its Recent values stay fixed at the current second, and the subscriptions are
        /// dropped so no further events arrive.
        /// </summary>
        private void FreezeRuntimeStats(IReadOnlyList<RunHistory.RunStatsResourceV1> resources)
        {
            if (_isRuntimeStatsFrozen)
            {
                return;
            }

            _frozenResourceCounts.Clear();
            if (resources != null)
            {
                foreach (RunHistory.RunStatsResourceV1 resource in resources)
                {
                    if (resource != null && !string.IsNullOrWhiteSpace(resource.tagId))
                    {
                        // Entries with a null or blank tag are skipped, and a later entry with the
                        // same tag overwrites an earlier one. The stock is clamped between
                        // RECORD_MIN and int.MaxValue before it is stored.
                        _frozenResourceCounts[resource.tagId] = Player.ZALRALIAParamLimits.ClampInt(
                            resource.stockAtEnd,
                            Player.ZALRALIAParamLimits.RECORD_MIN,
                            int.MaxValue);
                    }
                }
            }

            _isRuntimeStatsFrozen = true;
            _deliveryCounters.Freeze();
            _itemProducedCounters.Freeze();
            _itemConsumedCounters.Freeze();
            _tagCounters.Freeze();
            _balanceCounters.Freeze();
            // The grant subscription also lives in _runtimeSubscriptions, so it ends here;
            // UnsubscribeBuffRecorder then only drops the recorder reference.
            DisposeRuntimeSubscriptions();
            UnsubscribeBuffRecorder();
        }

        /// <summary>
        /// Builds one record per item that appears in any of the three item counters, using the
        /// lifetime totals and the last-minute values. Items whose three totals are all zero are
        /// left out.
        /// </summary>
        private RunHistory.RunStatsItemV1[] CaptureRunItems()
        {
            var itemIDs = new HashSet<string>(StringComparer.Ordinal);
            AddRunItemIDs(itemIDs, _itemProducedCounters);
            AddRunItemIDs(itemIDs, _deliveryCounters);
            AddRunItemIDs(itemIDs, _itemConsumedCounters);

            var entries = new List<RunHistory.RunStatsItemV1>(itemIDs.Count);
            foreach (string itemID in itemIDs)
            {
                StatsCounter produced = GetCounterOrNull(_itemProducedCounters, itemID);
                StatsCounter delivered = GetCounterOrNull(_deliveryCounters, itemID);
                StatsCounter consumed = GetCounterOrNull(_itemConsumedCounters, itemID);
                int producedTotal = produced?.TotalAdd ?? 0;
                int deliveredTotal = delivered?.TotalAdd ?? 0;
                int consumedTotal = consumed?.TotalAdd ?? 0;
                if (producedTotal <= 0 && deliveredTotal <= 0 && consumedTotal <= 0)
                {
                    continue;
                }

                var item = new RunHistory.RunStatsItemV1
                {
                    itemId = itemID,
                    producedTotal = producedTotal,
                    producedLastMinute = produced?.RecentAdd ?? 0,
                    deliveredTotal = deliveredTotal,
                    deliveredLastMinute = delivered?.RecentAdd ?? 0,
                    consumedTotal = consumedTotal,
                    consumedLastMinute = consumed?.RecentAdd ?? 0
                };
                entries.Add(item);
            }

            // HashSet enumeration order is unspecified, so an ordinal sort by item ID makes the
            // exported order deterministic.
            entries.Sort((left, right) => string.Compare(left.itemId, right.itemId, StringComparison.Ordinal));
            return entries.ToArray();
        }

        /// <summary>
        /// Produces exactly one record per canonical resource ID, in the schema's order. A tag with
        /// no counter gets zero flow values, but its stock is still required from the recorder and
        /// throws if missing.
        /// </summary>
        private RunHistory.RunStatsResourceV1[] CaptureRunResources()
        {
            IReadOnlyList<string> canonicalIDs = RunHistory.RunHistorySchema.StatsResourceIdsV1;
            var resources = new RunHistory.RunStatsResourceV1[canonicalIDs.Count];
            for (int index = 0; index < canonicalIDs.Count; index++)
            {
                string tagId = canonicalIDs[index];
                // GetCounterOrNull is used rather than Get so that reading does not insert empty
                // counters into the collection.
                StatsCounter counter = GetCounterOrNull(_tagCounters, tagId);
                var resource = new RunHistory.RunStatsResourceV1
                {
                    tagId = tagId,
                    stockAtEnd = GetRequiredCurrentTagCount(tagId),
                    addedTotal = counter?.TotalAdd ?? 0,
                    addedLastMinute = counter?.RecentAdd ?? 0,
                    consumedTotal = counter?.TotalConsume ?? 0,
                    consumedLastMinute = counter?.RecentConsume ?? 0
                };
                resources[index] = resource;
            }

            return resources;
        }

        /// <summary>
        /// Exports only the "Cash" balance entries, with craft kinds folded into the Other kinds
        /// and a source ID kept only for sale, buff-relic and debuff-penalty flows. Entries that
        /// map to the same kind and source merge into one flow. For example, IncomeCraft entries
        /// for two recipes with totals 30 and 20 both become IncomeOther with a null source, giving
        /// one flow with total 50 and their record counts added.
        /// </summary>
        internal RunHistory.RunStatsCashFlowV1[] CaptureRunCashFlows()
        {
            var flows = new List<RunHistory.RunStatsCashFlowV1>();
            foreach (StatsBalanceEntry source in _balanceCounters.Entries)
            {
                if (!string.Equals(source.TagID, "Cash", StringComparison.Ordinal))
                {
                    continue;
                }

                StatsBalanceDisplayKind kind = NormalizeRunCashFlowKind(source.Kind);
                // Blank source IDs are treated as null, so they merge with the entries that have
                // no source.
                string sourceId = UsesRunCashFlowSourceID(kind) && !string.IsNullOrWhiteSpace(source.SourceID)
                    ? source.SourceID
                    : null;
                bool isIncome = source.IsIncome;
                string kindId = GetRunCashFlowKindID(kind);
                int totalAmount = isIncome ? source.Counter.TotalAdd : source.Counter.TotalConsume;
                int lastMinuteAmount = isIncome ? source.Counter.RecentAdd : source.Counter.RecentConsume;
                // Linear search over the flows built so far; the match uses the normalized kind ID
                // and ordinal source equality, with null matching only null.
                RunHistory.RunStatsCashFlowV1 existing = flows.Find(value =>
                    value.kind == kindId && string.Equals(value.sourceId, sourceId, StringComparison.Ordinal));
                if (existing != null)
                {
                    // Merged amounts use saturating addition, so a sum that would pass
                    // long.MaxValue stays at long.MaxValue.
                    existing.totalAmount = AddRunStatsWithSaturation(existing.totalAmount, totalAmount);
                    existing.lastMinuteAmount = AddRunStatsWithSaturation(existing.lastMinuteAmount, lastMinuteAmount);
                    existing.recordCount = AddRunStatsWithSaturation(existing.recordCount, source.RecordCount);
                    continue;
                }

                // sourceCumulativeCount is set only when a flow is first created, and only for
                // buff-relic and debuff-penalty kinds, from GetBuffCumulativeCount with the record
                // count as fallback.
                var flow = new RunHistory.RunStatsCashFlowV1
                {
                    kind = kindId,
                    sourceId = sourceId,
                    totalAmount = totalAmount,
                    lastMinuteAmount = lastMinuteAmount,
                    recordCount = source.RecordCount,
                    sourceCumulativeCount = kind switch
                    {
                        StatsBalanceDisplayKind.IncomeBuffRelic or StatsBalanceDisplayKind.ExpenseDebuffPenalty =>
                            GetBuffCumulativeCount(sourceId, source.RecordCount),
                        _ => null
                    }
                };
                flows.Add(flow);
            }

            // Sorted by the fixed kind order, then by source ID, so the exported array does not
            // depend on dictionary order.
            flows.Sort(CompareRunCashFlows);
            return flows.ToArray();
        }

        /// <summary>
        /// Craft income and expense are not separate kinds in the exported cash flow, so they are
        /// reported as Other; GetRunCashFlowKindID has no case for the craft kinds and relies on
        /// this step.
        /// </summary>
        private static StatsBalanceDisplayKind NormalizeRunCashFlowKind(StatsBalanceDisplayKind kind)
        {
            return kind switch
            {
                StatsBalanceDisplayKind.IncomeCraft => StatsBalanceDisplayKind.IncomeOther,
                StatsBalanceDisplayKind.ExpenseCraft => StatsBalanceDisplayKind.ExpenseOther,
                _ => kind
            };
        }

        private static bool UsesRunCashFlowSourceID(StatsBalanceDisplayKind kind)
        {
            return kind is StatsBalanceDisplayKind.IncomeSale or
                StatsBalanceDisplayKind.IncomeBuffRelic or
                StatsBalanceDisplayKind.ExpenseDebuffPenalty;
        }

        /// <summary>
        /// A non-positive value adds nothing and only floors the current value at zero. Otherwise
        /// the sum saturates: with current = long.MaxValue − 5 and value = 10 the result is
        /// long.MaxValue; with current = −3 and value 0 the result is 0.
        /// </summary>
        private static long AddRunStatsWithSaturation(long current, long value)
        {
            if (value <= 0)
            {
                return Math.Max(0, current);
            }

            return current <= long.MaxValue - value ? current + value : long.MaxValue;
        }

        /// <summary>
        /// Emits one row per crafter kind and running recipe with its active count, plus one
        /// residual row per kind for crafters not counted under a displayable recipe. For example,
        /// 5 placed crafters of a kind with 3 on recipe R1 and 1 on R2 give rows R1:3, R2:1 and an
        /// unassigned row of 1.
        /// </summary>
        private RunHistory.RunStatsCraftConfigurationV1[] CaptureRunCraftConfiguration()
        {
            IReadOnlyList<CraftRecipeSection> sections = CollectCraftRecipeSections();
            var entries = new List<RunHistory.RunStatsCraftConfigurationV1>();
            foreach (CraftRecipeSection section in sections)
            {
                int activeCount = 0;
                foreach (CraftRecipeSummary summary in section.RecipeSummaries)
                {
                    activeCount += summary.Count;
                    entries.Add(new RunHistory.RunStatsCraftConfigurationV1
                    {
                        crafterKind = section.Kind.ToString(),
                        recipeId = summary.Recipe.RecipeID,
                        activeCrafterCount = summary.Count,
                        unassignedCrafterCount = 0
                    });
                }

                // Crafters whose recipe failed ShouldDisplayCraftRecipe were counted as placed but
                // not as active, so they end up in this residual count.
                int unassignedCount = Math.Max(0, section.PlacedCrafterCount - activeCount);
                if (unassignedCount > 0)
                {
                    entries.Add(new RunHistory.RunStatsCraftConfigurationV1
                    {
                        crafterKind = section.Kind.ToString(),
                        recipeId = null,
                        activeCrafterCount = 0,
                        unassignedCrafterCount = unassignedCount
                    });
                }
            }

            entries.Sort(CompareRunCraftConfiguration);
            return entries.ToArray();
        }

        private static void AddRunItemIDs(ISet<string> destination, StatsRollingCounters counters)
        {
            foreach (KeyValuePair<string, StatsCounter> entry in counters.Entries)
            {
                destination.Add(entry.Key);
            }
        }

        /// <summary>
        /// Unlike StatsRollingCounters.Get, this lookup never creates an entry, so export code can
        /// probe keys without changing the counters.
        /// </summary>
        private static StatsCounter GetCounterOrNull(StatsRollingCounters counters, string key)
        {
            return counters.TryGet(key, out StatsCounter counter) ? counter : null;
        }

        /// <summary>
        /// Converts only a missing key into an InvalidOperationException that names the tag and
        /// keeps the original exception as the inner one; any other exception from the recorder
        /// passes through unchanged.
        /// </summary>
        private int GetRequiredCurrentTagCount(string tagID)
        {
            try
            {
                return _mainResourceRecorder.GetCount(tagID);
            }
            catch (KeyNotFoundException exception)
            {
                throw new InvalidOperationException(
                    "Stats resource source does not contain the V1 resource. " +
                    $"TagID={tagID}",
                    exception);
            }
        }

        /// <summary>
        /// Maps each exported kind to its string ID. The craft kinds are deliberately absent and
        /// would throw, so callers must pass kinds through NormalizeRunCashFlowKind first.
        /// </summary>
        private static string GetRunCashFlowKindID(StatsBalanceDisplayKind kind)
        {
            return kind switch
            {
                StatsBalanceDisplayKind.IncomeOrder => "IncomeOrder",
                StatsBalanceDisplayKind.IncomeSale => "IncomeSale",
                StatsBalanceDisplayKind.IncomeBuffRelic => "IncomeBuffRelic",
                StatsBalanceDisplayKind.IncomeOther => "IncomeOther",
                StatsBalanceDisplayKind.ExpenseRepayment => "ExpenseRepayment",
                StatsBalanceDisplayKind.ExpenseOrder => "ExpenseOrder",
                StatsBalanceDisplayKind.ExpenseDebuffPenalty => "ExpenseDebuffPenalty",
                StatsBalanceDisplayKind.ExpenseOther => "ExpenseOther",
                _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "Unknown Stats Cash Flow kind.")
            };
        }

        /// <summary>
        /// Orders flows by the fixed kind order, then puts a flow without a source ID before those
        /// with one, then compares source IDs ordinally.
        /// </summary>
        private static int CompareRunCashFlows(
            RunHistory.RunStatsCashFlowV1 left,
            RunHistory.RunStatsCashFlowV1 right)
        {
            int kindComparison = GetRunCashFlowOrder(left.kind).CompareTo(GetRunCashFlowOrder(right.kind));
            if (kindComparison != 0)
            {
                return kindComparison;
            }

            if (left.sourceId == null)
            {
                return right.sourceId == null ? 0 : -1;
            }

            return right.sourceId == null
                ? 1
                : string.Compare(left.sourceId, right.sourceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The numbers define the export order, incomes before expenses; any unknown ID sorts after
        /// all known ones.
        /// </summary>
        private static int GetRunCashFlowOrder(string value)
        {
            return value switch
            {
                "IncomeOrder" => 0,
                "IncomeSale" => 1,
                "IncomeBuffRelic" => 2,
                "IncomeOther" => 3,
                "ExpenseRepayment" => 4,
                "ExpenseOrder" => 5,
                "ExpenseDebuffPenalty" => 6,
                "ExpenseOther" => 7,
                _ => int.MaxValue
            };
        }

        /// <summary>
        /// Crafter kinds are stored as names, so they are parsed back to compare by enum value. A
        /// name that does not parse yields the enum's default value, as Enum.TryParse sets the
        /// result to default on failure.
        /// </summary>
        private static int CompareRunCraftConfiguration(
            RunHistory.RunStatsCraftConfigurationV1 left,
            RunHistory.RunStatsCraftConfigurationV1 right)
        {
            Enum.TryParse(left.crafterKind, ignoreCase: false, out CrafterKind leftKind);
            Enum.TryParse(right.crafterKind, ignoreCase: false, out CrafterKind rightKind);
            int kindComparison = leftKind.CompareTo(rightKind);
            if (kindComparison != 0)
            {
                return kindComparison;
            }

            // Unassigned Crafters form one stable residual row for each Crafter Kind.
            if (left.recipeId == null)
            {
                return right.recipeId == null ? 0 : 1;
            }

            // Within one kind, rows with a recipe sort ordinally by recipe ID and the residual
            // null row comes last, the opposite of the null-first rule in CompareRunCashFlows.
            return right.recipeId == null
                ? -1
                : string.Compare(left.recipeId, right.recipeId, StringComparison.Ordinal);
        }

        public UniTask OpenAsync()
        {
            return OpenAsync(InGameWindowPresentationContext.Gameplay, null, null);
        }

        public UniTask OpenAsync(Action onClosed)
        {
            return OpenAsync(InGameWindowPresentationContext.Gameplay, null, onClosed);
        }

        /// <summary>
        /// Same gameplay open, but the back button is labeled for returning to pact selection
        /// instead of to the game.
        /// </summary>
        public UniTask OpenFromPactAsync(Action onClosed)
        {
            return OpenAsync(InGameWindowPresentationContext.Gameplay, null, onClosed, true);
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. When the window is already visible, or
        /// when it manages itself and the open policy refuses, it returns without storing onClosed,
        /// so that callback is never invoked. On any exception, Close releases whatever was
        /// acquired and runs the callback, and then the exception is rethrown.
        /// </summary>
        public UniTask OpenAsync(
            InGameWindowPresentationContext context,
            Transform resultUIRoot,
            Action onClosed,
            bool returnToPactSelection = false)
        {
            if (IsVisible ||
                (!_isCommonOverlayManaged && !InGameWindowOpenPolicy.CanOpen(context)))
            {
                return UniTask.CompletedTask;
            }

            // Stored before the try block so that the failure path's Close can still deliver the
            // callback.
            _onClosed = onClosed;
            try
            {
                // Pause, the gameplay window-open block and the open-action block are taken only
                // when the window manages itself; under a common overlay the owner handles them.
                if (!_isCommonOverlayManaged)
                {
                    _pauseHandle.Pause();
                    _windowOpenBlock = InGameWindowOpenPolicy.AcquireGameplayWindowOpenBlock();
                    DisableOpenActions();
                }

                if (_backButton)
                {
                    _backButton.SetLabel(returnToPactSelection ? "BackToPactSelection" : "BackToGame");
                }

                // The window is made visible before the presentation context and input
                // registration, and before the refresh, because RefreshIfCurrentTab and Update
                // skip work while IsVisible is false.
                SetVisible(true);
                if (!_isCommonOverlayManaged)
                {
                    ApplyPresentationContext(context, resultUIRoot);
                }

                RegisterInput(true);
                RefreshCurrentPage();
                return UniTask.CompletedTask;
            }
            catch
            {
                // Close undoes the steps that completed before the failure and calls NotifyClosed,
                // so the caller's callback still runs once before the exception propagates.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Releases in a fixed order: input, open blocks, pause, then presentation scope with the
        /// hierarchy restored, then hides. The close callback runs last so that it sees a fully
        /// closed window.
        /// </summary>
        public void Close()
        {
            RegisterInput(false);
            EnableOpenActions();
            _pauseHandle.ExitPause();
            ReleasePresentationScope();
            SetVisible(false);
            NotifyClosed();
        }

        /// <summary>
        /// Releases any previous scope first, so at most one presentation scope is held at a time.
        /// </summary>
        private void ApplyPresentationContext(
            InGameWindowPresentationContext context,
            Transform resultUIRoot)
        {
            ReleasePresentationScope();
            _presentationScope = TemporaryResultOverlayScope.Apply(transform, context, resultUIRoot);
        }

        /// <summary>
        /// The field is cleared before the scope is released, so a reentrant call finds nothing to
        /// release twice. Close restores the hierarchy with Dispose; OnDisable and OnDestroy pass
        /// false and call Abandon instead.
        /// </summary>
        private void ReleasePresentationScope(bool restoreHierarchy = true)
        {
            TemporaryResultOverlayScope presentationScope = _presentationScope;
            _presentationScope = null;
            if (restoreHierarchy)
            {
                presentationScope?.Dispose();
            }
            else
            {
                presentationScope?.Abandon();
            }
        }

        /// <summary>
        /// The field is cleared before invoking, so a callback that reopens the window and stores a
        /// new callback does not have it wiped afterwards.
        /// </summary>
        private void NotifyClosed()
        {
            Action onClosed = _onClosed;
            _onClosed = null;
            onClosed?.Invoke();
        }

        /// <summary>
        /// Copies the template references out of the template holder and checks every serialized
        /// reference. Missing references are logged but do not stop initialization; the methods
        /// that use them check for null and skip their work. It also captures the frame sprite and
        /// material and looks up three named sprites for the balance visuals.
        /// </summary>
        private void ResolveReferences()
        {
            _resourceRowTemplate = _templateReferences ? _templateReferences.ResourceRowTemplate : null;
            _recipeCellTemplate = _templateReferences ? _templateReferences.CraftRecipeTemplate : null;
            _balanceCraftCardTemplate = _templateReferences ? _templateReferences.BalanceCraftCardTemplate : null;
            _countCellTemplate = _templateReferences ? _templateReferences.CraftCountCellTemplate : null;
            _hoverInfoPrefabTemplate = _templateReferences ? _templateReferences.ItemHoverInfoPrefabTemplate : null;
            // A hover canvas whose transform is not a RectTransform leaves this null and is
            // reported by the same error as a missing canvas.
            _hoverCanvasRectTransform = _hoverCanvas ? _hoverCanvas.transform as RectTransform : null;
            if (!_canvasGroup)
            {
                Debug.LogError("StatsWindowController requires a serialized CanvasGroup reference.");
            }

            if (!_backButton)
            {
                Debug.LogError("StatsWindowController requires a serialized Back button reference.");
            }

            // Five pages and five tab buttons are expected, one per tab index constant from 0 to
            // CraftTabIndex.
            if (_pages.Length != CraftTabIndex + 1)
            {
                Debug.LogError($"StatsWindowController requires {CraftTabIndex + 1} serialized page references.");
            }

            if (_tabButtons.Length != CraftTabIndex + 1)
            {
                Debug.LogError($"StatsWindowController requires {CraftTabIndex + 1} serialized tab button references.");
            }

            if (!_itemPage)
            {
                Debug.LogError("StatsWindowController requires a serialized Items page reference.");
            }

            if (!_craftPage)
            {
                Debug.LogError("StatsWindowController requires a serialized Craft page reference.");
            }

            if (!_craftScrollRoot)
            {
                Debug.LogError("StatsWindowController requires a serialized Craft ScrollView root reference.");
            }

            if (!_craftRowsRoot)
            {
                Debug.LogError("StatsWindowController requires a serialized Craft rows root reference.");
            }

            if (!_craftScrollRect)
            {
                Debug.LogError("StatsWindowController requires a serialized Craft ScrollRect reference.");
            }

            if (!_rangeToggleCanvasGroup)
            {
                Debug.LogError("StatsWindowController requires a serialized range toggle CanvasGroup reference.");
            }

            if (!_rangeToggleButton)
            {
                Debug.LogError("StatsWindowController requires a serialized range toggle Button reference.");
            }

            if (!_rangeToggleVisuals)
            {
                Debug.LogError("StatsWindowController requires a serialized ToggleSwitchVisuals reference.");
            }

            if (!_statsFrameImage)
            {
                Debug.LogError("StatsWindowController requires a serialized stats frame Image reference.");
            }

            if (!_hoverCanvas || !_hoverCanvasRectTransform)
            {
                Debug.LogError("StatsWindowController requires a serialized hover Canvas reference.");
            }

            if (!_incomeTagKindTabView)
            {
                Debug.LogError("StatsWindowController requires a serialized Income Tag tab view reference.");
            }

            if (!_expenseTagKindTabView)
            {
                Debug.LogError("StatsWindowController requires a serialized Expense Tag tab view reference.");
            }

            // Missing templates only produce warnings, because each builder falls back or skips:
            // no resource row template means no resource rows, no count cell template means
            // text-only icon cells.
            if (!_templateReferences)
            {
                Debug.LogWarning("StatsUI requires StatsUITemplateReferences on its root GameObject.");
            }
            else
            {
                if (!_resourceRowTemplate)
                {
                    Debug.LogWarning("StatsUITemplateReferences requires a Resource tab row template.");
                }

                if (!_recipeCellTemplate)
                {
                    Debug.LogWarning("StatsUITemplateReferences requires a dedicated Craft recipe template.");
                }

                if (!_balanceCraftCardTemplate)
                {
                    Debug.LogWarning("StatsUITemplateReferences requires a dedicated Balance craft card template.");
                }

                if (!_countCellTemplate)
                {
                    Debug.LogWarning("StatsUITemplateReferences requires a dedicated Craft count cell template.");
                }

                if (!_hoverInfoPrefabTemplate)
                {
                    Debug.LogWarning("StatsUITemplateReferences requires a dedicated Item hover InfoPrefab template.");
                }
            }

            // The frame sprite and material are reused by the balance graph frame and the balance
            // cards, so those generated images match the window frame.
            if (_statsFrameImage)
            {
                _statsFrameSprite = _statsFrameImage.sprite;
                _statsFrameMaterial = _statsFrameImage.material;
            }

            // Each lookup scans every loaded sprite by exact name. A sprite that is not loaded at
            // this moment resolves to null, and the images that use it fall back to a faint plain
            // rectangle.
            _frameCornerSprite = ResolveSpriteByName("frame_corner");
            _shortcutBackgroundSprite = ResolveSpriteByName("bg_shortcut_w");
            _bannerBackgroundSprite = ResolveSpriteByName("bg_banner_2");
        }

        /// <summary>
        /// Both income and expense tag views share one callback, so a tag picked on either tab
        /// becomes the selection for both.
        /// </summary>
        private void InitializeBalanceTagKindViews()
        {
            if (_incomeTagKindTabView)
            {
                _incomeTagKindTabView.Initialize(GenerationOwner, BalanceTagIDs, OnBalanceTagSelected);
            }

            if (_expenseTagKindTabView)
            {
                _expenseTagKindTabView.Initialize(GenerationOwner, BalanceTagIDs, OnBalanceTagSelected);
            }

            SyncBalanceTagKindViews();
        }

        private void OnBalanceTagSelected(string tagID)
        {
            // Unknown tags and re-selecting the current tag are ignored, so no rebuild happens for
            // a click that changes nothing.
            if (!IsBalanceTag(tagID) || string.Equals(_selectedBalanceTagID, tagID, StringComparison.Ordinal))
            {
                return;
            }

            _selectedBalanceTagID = tagID;
            SyncBalanceTagKindViews();
            // Only the two balance tabs depend on the selected tag, so other tabs are not rebuilt.
            if (IsBalanceTab(_selectedTabIndex))
            {
                RefreshCurrentPage();
            }
        }

        private void SyncBalanceTagKindViews()
        {
            if (_incomeTagKindTabView)
            {
                _incomeTagKindTabView.SetSelected(_selectedBalanceTagID);
            }

            if (_expenseTagKindTabView)
            {
                _expenseTagKindTabView.SetSelected(_selectedBalanceTagID);
            }
        }

        private static bool IsBalanceTag(string tagID)
        {
            return !string.IsNullOrEmpty(tagID) && BalanceTagIDSet.Contains(tagID);
        }

        /// <summary>
        /// Attaches the back, range and tab handlers. RemoveListener before AddListener keeps the
        /// range handler single when Initialize runs again, and RemoveAllListeners on each tab
        /// button also clears any listeners set up outside this class.
        /// </summary>
        private void BindButtons()
        {
            if (_backButton)
            {
                _backButton.BindCloseAction(RequestCloseFromContent);
            }

            if (_rangeToggleButton)
            {
                _rangeToggleButton.onClick.RemoveListener(ToggleStatsRange);
                _rangeToggleButton.onClick.AddListener(ToggleStatsRange);
                SyncRangeToggleVisual();
            }

            for (int i = 0; i < _tabButtons.Length; i++)
            {
                // A copy of the loop variable is captured so that each lambda switches to its own
                // tab rather than the loop's final value.
                int tabIndex = i;
                Button button = _tabButtons[i];
                if (!button)
                {
                    continue;
                }

                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => SwitchTab(tabIndex));
            }
        }

        /// <summary>
        /// Flips between lifetime totals and the last-minute window. It is ignored on the craft
        /// tab, where the range does not apply, even if the button is somehow clicked there.
        /// </summary>
        private void ToggleStatsRange()
        {
            if (!IsRangeToggleMeaningful(_selectedTabIndex))
            {
                return;
            }

            _isLastMinuteRangeSelected = !_isLastMinuteRangeSelected;
            UISoundPlayer.Instance?.PlayConfirmSE(true);
            SyncRangeToggleVisual();
            RefreshCurrentPage();
        }

        /// <summary>
        /// The right side of the switch visual represents the last-minute range.
        /// </summary>
        private void SyncRangeToggleVisual()
        {
            if (_rangeToggleVisuals)
            {
                _rangeToggleVisuals.SetRightSelected(_isLastMinuteRangeSelected);
            }
        }

        /// <summary>
        /// Subscribes to every DeliveryDepositor in the scene, inactive ones included, at the time
        /// of the call; depositors created later are not subscribed until SetRuntimeSources runs
        /// again. Deposits from all depositors feed the same delivery counters. Recorders are
        /// deduplicated so that a shared recorder's tag events are not counted twice.
        /// </summary>
        private void SubscribeDeliveryDepositors()
        {
            var subscribedRecorders = new HashSet<ResourceTagsRecorder>();
            foreach (DeliveryDepositor deliveryDepositor in FindObjectsByType<DeliveryDepositor>(
                         FindObjectsInactive.Include,
                         FindObjectsSortMode.None))
            {
                if (!deliveryDepositor)
                {
                    continue;
                }

                _runtimeSubscriptions.Add(deliveryDepositor.OnItemDeposited.Subscribe(OnItemDeposited));
                ResourceTagsRecorder recorder = deliveryDepositor.GetRecorder();
                // HashSet.Add returns false for a recorder already subscribed, so a recorder
                // shared by several depositors gets one subscription.
                if (recorder == null || !subscribedRecorders.Add(recorder))
                {
                    continue;
                }

                _runtimeSubscriptions.Add(recorder.OnTagRecorded.Subscribe(OnTagRecorded));
            }

            // The main recorder is subscribed even if its depositor was not found by the scene
            // search, and the set prevents a second subscription when it was found.
            if (_mainResourceRecorder != null && subscribedRecorders.Add(_mainResourceRecorder))
            {
                _runtimeSubscriptions.Add(_mainResourceRecorder.OnTagRecorded.Subscribe(OnTagRecorded));
            }

            // The item-flow stream is static, so AddTo(this) also ends the subscription when this
            // component is destroyed, in addition to DisposeRuntimeSubscriptions.
            _runtimeSubscriptions.Add(StatsItemFlowRecorder.OnItemFlowRecorded
                .Subscribe(OnItemFlowRecorded)
                .AddTo(this));
        }

        /// <summary>
        /// Seeding runs before subscribing so that grants already recorded are counted once as the
        /// starting value and later grants are added on top.
        /// </summary>
        private void SubscribeBuffRecorder()
        {
            if (_buffTagsRecorder == null)
            {
                return;
            }

            SeedBuffCumulativeCounts();
            _runtimeSubscriptions.Add(_buffTagsRecorder.Granted
                .Subscribe(OnBuffGranted)
                .AddTo(this));
        }

        /// <summary>
        /// Only drops the recorder reference; the grant subscription is ended separately by
        /// DisposeRuntimeSubscriptions. Afterwards GetBuffCumulativeCount falls back to the cached
        /// counts or to the supplied fallback.
        /// </summary>
        private void UnsubscribeBuffRecorder()
        {
            if (_buffTagsRecorder == null)
            {
                return;
            }

            _buffTagsRecorder = null;
        }

        /// <summary>
        /// Copies the recorder's current count for every relic, buff, debuff and debuff-relic tag
        /// in the tag database, keeping only positive counts. Tags the recorder does not know are
        /// skipped through the caught exceptions.
        /// </summary>
        private void SeedBuffCumulativeCounts()
        {
            foreach (ItemTag tag in TagDB.GetAll())
            {
                switch (tag.type)
                {
                    case ItemTag.Type.Relic:
                    case ItemTag.Type.Buff:
                    case ItemTag.Type.Debuff:
                    case ItemTag.Type.DebuffRelic:
                    {
                        try
                        {
                            int existing = _buffTagsRecorder.GetCount(tag.tagID);
                            if (existing > 0)
                            {
                                _buffCumulativeCounts[tag.tagID] = existing;
                            }
                        }
                        catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
                        {
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Ignores grants with an empty tag or a non-positive count. TryAdd inserts the first
        /// grant; a repeat adds to the stored total, so grants of 2 and then 3 for one tag give 5.
        /// </summary>
        private void OnBuffGranted(BuffTagsRecorder.BuffTagGranted granted)
        {
            if (_isRuntimeStatsFrozen)
            {
                return;
            }

            if (string.IsNullOrEmpty(granted.TagID) || granted.Count <= 0)
            {
                return;
            }

            if (!_buffCumulativeCounts.TryAdd(granted.TagID, granted.Count))
            {
                _buffCumulativeCounts[granted.TagID] += granted.Count;
            }
        }

        /// <summary>
        /// Only positive deposits of items whose type is Resource count as delivered; other
        /// deposits and failed type lookups are ignored. The items tab is flagged for a deferred
        /// rebuild.
        /// </summary>
        private void OnItemDeposited(ItemDepositedEvent itemDepositedEvent)
        {
            if (_isRuntimeStatsFrozen)
            {
                return;
            }

            if (itemDepositedEvent.delta <= 0)
            {
                return;
            }

            if (!ShouldTrackDeliveredItem(itemDepositedEvent.itemID))
            {
                return;
            }

            _deliveryCounters.RecordAdd(itemDepositedEvent.itemID, itemDepositedEvent.delta);
            RefreshIfCurrentTab(ItemsTabIndex);
        }

        /// <summary>
        /// Produced and consumed flows go to separate counters; any other flow kind is not counted,
        /// but the items tab is still flagged for refresh.
        /// </summary>
        private void OnItemFlowRecorded(StatsItemFlowEvent itemFlowEvent)
        {
            if (_isRuntimeStatsFrozen)
            {
                return;
            }

            if (!ShouldTrackItemFlow(itemFlowEvent.ItemID))
            {
                return;
            }

            switch (itemFlowEvent.Kind)
            {
                case StatsItemFlowKind.Produced:
                    _itemProducedCounters.RecordAdd(itemFlowEvent.ItemID, itemFlowEvent.Count);
                    break;
                case StatsItemFlowKind.Consumed:
                    _itemConsumedCounters.RecordAdd(itemFlowEvent.ItemID, itemFlowEvent.Count);
                    break;
            }

            // Marks the tab only; the rebuild happens in Update, so a burst of events in one frame
            // costs one rebuild.
            RefreshIfCurrentTab(ItemsTabIndex);
        }

        /// <summary>
        /// Every positive tag event updates the per-tag counters used by the resources tab. Events
        /// for balance tags also go to the balance counters, and the balance page is flagged only
        /// when the event's tag is the one selected. Non-positive deltas are dropped before
        /// anything is recorded.
        /// </summary>
        internal void OnTagRecorded(TagRecordedEvent tagRecordedEvent)
        {
            if (_isRuntimeStatsFrozen)
            {
                return;
            }

            if (tagRecordedEvent.delta <= 0)
            {
                return;
            }

            if (tagRecordedEvent.isAdd)
            {
                _tagCounters.RecordAdd(tagRecordedEvent.tagID, tagRecordedEvent.delta);
            }
            else
            {
                _tagCounters.RecordConsume(tagRecordedEvent.tagID, tagRecordedEvent.delta);
            }

            if (IsBalanceTag(tagRecordedEvent.tagID))
            {
                _balanceCounters.Record(tagRecordedEvent);
                if (string.Equals(tagRecordedEvent.tagID, _selectedBalanceTagID, StringComparison.Ordinal))
                {
                    RefreshIfCurrentBalanceTab();
                }
            }

            // The resources tab is flagged for every accepted event, balance tags included.
            RefreshIfCurrentTab(ResourcesTabIndex);
        }

        /// <summary>
        /// Does nothing unless the given tab is selected and the window visible, so hidden windows
        /// accumulate counts without any rebuild cost.
        /// </summary>
        private void RefreshIfCurrentTab(int tabIndex)
        {
            if (_selectedTabIndex != tabIndex || !IsVisible)
            {
                return;
            }

            _pendingRefreshTabIndex = tabIndex;
            _hasPendingRefresh = true;
        }

        /// <summary>
        /// Either balance tab qualifies, because both show the selected tag.
        /// </summary>
        private void RefreshIfCurrentBalanceTab()
        {
            if (!IsBalanceTab(_selectedTabIndex) || !IsVisible)
            {
                return;
            }

            _pendingRefreshTabIndex = _selectedTabIndex;
            _hasPendingRefresh = true;
        }

        /// <summary>
        /// Applies at most one deferred rebuild per frame. A flag set for a tab that is no longer
        /// selected, or while the window has become hidden, is dropped, since SwitchTab and
        /// OpenAsync rebuild on their own.
        /// </summary>
        private void Update()
        {
            if (!_hasPendingRefresh)
            {
                return;
            }

            if (!IsVisible || _selectedTabIndex != _pendingRefreshTabIndex)
            {
                ClearPendingRefresh();
                return;
            }

            ClearPendingRefresh();
            RefreshCurrentPage();
        }

        private void ClearPendingRefresh()
        {
            _hasPendingRefresh = false;
            _pendingRefreshTabIndex = -1;
        }

        /// <summary>
        /// Shows only the chosen page, disables the chosen tab's button, updates the range toggle
        /// and rebuilds immediately. The index is clamped, so with five pages an index of 7 selects
        /// 4, the craft tab.
        /// </summary>
        private void SwitchTab(int tabIndex)
        {
            if (_pages.Length == 0)
            {
                return;
            }

            _selectedTabIndex = Mathf.Clamp(tabIndex, 0, _pages.Length - 1);
            for (int i = 0; i < _pages.Length; i++)
            {
                if (_pages[i])
                {
                    _pages[i].SetActive(i == _selectedTabIndex);
                }
            }

            for (int i = 0; i < _tabButtons.Length; i++)
            {
                if (_tabButtons[i])
                {
                    _tabButtons[i].interactable = i != _selectedTabIndex;
                }
            }

            SetRangeToggleEnabled(IsRangeToggleMeaningful(_selectedTabIndex));
            // Any pending deferred refresh is cleared because the page is rebuilt right after.
            ClearPendingRefresh();
            RefreshCurrentPage();
        }

        private static bool IsBalanceTab(int tabIndex)
        {
            return tabIndex == BalanceIncomeTabIndex || tabIndex == BalanceExpenseTabIndex;
        }

        /// <summary>
        /// Clears any pending refresh first, since this rebuild makes it redundant, then dispatches
        /// to the builder of the selected tab.
        /// </summary>
        private void RefreshCurrentPage()
        {
            ClearPendingRefresh();

            switch (_selectedTabIndex)
            {
                case ItemsTabIndex:
                    RefreshItemsPage();
                    return;
                case ResourcesTabIndex:
                    RefreshResourcesPage();
                    return;
                case BalanceIncomeTabIndex:
                    RefreshBalancePage(BalanceIncomeTabIndex, true);
                    return;
                case BalanceExpenseTabIndex:
                    RefreshBalancePage(BalanceExpenseTabIndex, false);
                    return;
                case CraftTabIndex:
                    RefreshCraftPage();
                    return;
                // Reached only for indices past the five tab constants, which exist only if more
                // pages are serialized; such pages just show their own static children.
                default:
                    if (_selectedTabIndex < 0 || _selectedTabIndex >= _pages.Length)
                    {
                        return;
                    }
                    SetPageDefaultChildrenVisible(_pages[_selectedTabIndex], true);
                    return;
            }
        }

        /// <summary>
        /// Entries are collected before the page is prepared so the page knows whether it has data.
        /// With no data, only children whose names contain "NoData" stay active; otherwise a header
        /// and one row per entry are built and the layout is rebuilt immediately.
        /// </summary>
        private void RefreshItemsPage()
        {
            IReadOnlyList<StatsItemTableEntry> entries = CollectItemTableEntries();
            bool hasData = entries.Count > 0;
            RectTransform itemRowsRoot = BeginStatsPageRefresh(ItemsTabIndex, hasData);
            if (!hasData)
            {
                SetStatsNoDataOnlyVisible(ItemsTabIndex);
                return;
            }

            if (!itemRowsRoot)
            {
                return;
            }

            CreateItemTableHeader(itemRowsRoot);
            foreach (StatsItemTableEntry entry in entries)
            {
                CreateItemTableRow(itemRowsRoot, entry);
            }

            ForceRebuildStatsRows(itemRowsRoot);
        }

        /// <summary>
        /// Collects the IDs that have a positive value in the selected range in any of the three
        /// item counters, then reads all three values per ID. The result is the reused scratch
        /// list, sorted by produced amount descending and then by name.
        /// </summary>
        private IReadOnlyList<StatsItemTableEntry> CollectItemTableEntries()
        {
            _itemTableEntriesScratch.Clear();
            _itemTableIDSetScratch.Clear();
            AddVisibleItemTableIDs(_itemProducedCounters);
            AddVisibleItemTableIDs(_deliveryCounters);
            AddVisibleItemTableIDs(_itemConsumedCounters);

            foreach (string itemID in _itemTableIDSetScratch)
            {
                int produced = GetSelectedAddOrZero(_itemProducedCounters, itemID);
                int delivered = GetSelectedAddOrZero(_deliveryCounters, itemID);
                int consumed = GetSelectedAddOrZero(_itemConsumedCounters, itemID);
                if (produced <= 0 && delivered <= 0 && consumed <= 0)
                {
                    continue;
                }

                _itemTableEntriesScratch.Add(new StatsItemTableEntry(
                    itemID,
                    GetItemSortName(itemID),
                    produced,
                    delivered,
                    consumed));
            }

            _itemTableEntriesScratch.Sort(CompareItemTableEntries);
            return _itemTableEntriesScratch;
        }

        /// <summary>
        /// Higher production comes first; for example produced 10 sorts before produced 5. Ties are
        /// broken by the display name without rich text, then by item ID, both ordinally, so the
        /// order is stable.
        /// </summary>
        private static int CompareItemTableEntries(StatsItemTableEntry left, StatsItemTableEntry right)
        {
            int producedComparison = right.Produced.CompareTo(left.Produced);
            if (producedComparison != 0)
            {
                return producedComparison;
            }

            int nameComparison = string.Compare(left.SortName, right.SortName, StringComparison.Ordinal);
            return nameComparison == 0
                ? string.Compare(left.ItemID, right.ItemID, StringComparison.Ordinal)
                : nameComparison;
        }

        private void AddVisibleItemTableIDs(StatsRollingCounters counters)
        {
            foreach (KeyValuePair<string, StatsCounter> entry in counters.Entries)
            {
                if (GetSelectedAdd(entry.Value) > 0)
                {
                    _itemTableIDSetScratch.Add(entry.Key);
                }
            }
        }

        /// <summary>
        /// Builds the five header cells whose widths match the row cells below. The fifth header
        /// sits over the balance value written by CreateItemTableRow.
        /// </summary>
        private void CreateItemTableHeader(RectTransform parent)
        {
            RectTransform headerRow = CreateItemTableBaseRow(parent, "StatsItemsHeaderRow", ItemTableHeaderHeight);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnItem"), ItemTableItemColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnProduction"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnSale"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnConsume"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnTransporting"), ItemTableValueColumnWidth);
        }

        /// <summary>
        /// Builds a fixed-size horizontal row whose layout does not control child sizes, so each
        /// cell keeps the width and height set on it.
        /// </summary>
        private RectTransform CreateItemTableBaseRow(RectTransform parent, string name, float height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, ItemTableWidth, height);
            SetLayoutSize(go, ItemTableWidth, height);

            HorizontalLayoutGroup layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = ItemTableColumnSpacing;
            // With child control off, the layout group only positions the cells and the
            // LayoutElement sizes set by the cell builders decide their widths.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return rect;
        }

        private void CreateItemTableHeaderCell(RectTransform parent, string text, float width)
        {
            var go = new GameObject("StatsItemsHeader_" + text,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, width, ItemTableHeaderHeight);
            SetLayoutSize(go, width, ItemTableHeaderHeight);

            var background = go.GetComponent<Image>();
            background.sprite = _bannerBackgroundSprite;
            // A sliced banner when the sprite was found; otherwise a plain image with a faint
            // white tint so the header cell stays visible.
            background.type = _bannerBackgroundSprite ? Image.Type.Sliced : Image.Type.Simple;
            background.color = background.sprite ? Color.white : new Color(1f, 1f, 1f, 0.08f);
            background.raycastTarget = false;

            TMPro.TextMeshProUGUI label = CreateStretchText(
                rect,
                go.name + "_TMP",
                text,
                18f,
                TMPro.TextAlignmentOptions.Center);
            label.fontStyle = TMPro.FontStyles.Bold;
            label.color = StatsTextColor;
        }

        /// <summary>
        /// The delivered and consumed columns always get a minus sign and the red color. The
        /// balance column uses the sign of the value and is red only when negative.
        /// </summary>
        private void CreateItemTableRow(RectTransform parent, StatsItemTableEntry entry)
        {
            RectTransform row = CreateItemTableBaseRow(parent, "StatsItemsRow_" + entry.ItemID, ItemTableRowHeight);
            CreateItemNameCell(row, entry.ItemID);
            CreateItemValueText(row, "StatsItemsProduced_" + entry.ItemID, FormatItemPositiveValue(entry.Produced), ZALRALIAColors.WHITE_COLOR);
            CreateItemValueText(row, "StatsItemsDelivered_" + entry.ItemID, FormatItemNegativeValue(entry.Delivered), ZALRALIAColors.RED_COLOR);
            CreateItemValueText(row, "StatsItemsConsumed_" + entry.ItemID, FormatItemNegativeValue(entry.Consumed), ZALRALIAColors.RED_COLOR);
            CreateItemValueText(
                row,
                "StatsItemsBalance_" + entry.ItemID,
                FormatItemBalanceValue(entry.Balance),
                entry.Balance < 0 ? ZALRALIAColors.RED_COLOR : ZALRALIAColors.WHITE_COLOR);
        }

        /// <summary>
        /// Icon and name are laid out left-aligned with 8 padding on each side. A hover link is
        /// attached to the name label only when a hover template exists.
        /// </summary>
        private void CreateItemNameCell(RectTransform parent, string itemID)
        {
            var go = new GameObject("StatsItemsNameCell_" + itemID,
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, ItemTableItemColumnWidth, ItemTableRowHeight);
            SetLayoutSize(go, ItemTableItemColumnWidth, ItemTableRowHeight);

            HorizontalLayoutGroup layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleLeft;
            int cellPadding = Mathf.RoundToInt(ItemTableRowPadding);
            layout.padding = new RectOffset(cellPadding, cellPadding, 0, 0);
            layout.spacing = ItemTableIconNameSpacing;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            CreateItemIconImage(rect, "StatsItemsIcon_" + itemID, ItemParamGetter.GetSprite(itemID));
            // The name takes what is left of the column: 420 − 2 × 8 − (44 + 12) = 348.
            float nameWidth = ItemTableItemColumnWidth - (ItemTableRowPadding * 2f) - (ItemTableIconSize + ItemTableIconNameSpacing);
            TMPro.TextMeshProUGUI label = CreateStatsText(
                rect,
                "StatsItemsName_" + itemID,
                GetItemNameOrID(itemID),
                nameWidth,
                ItemTableRowHeight,
                20f,
                TMPro.TextAlignmentOptions.Left);
            label.richText = true;
            // Raycasts are enabled so the hover link component can receive pointer events over the
            // name text.
            label.raycastTarget = true;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            if (_hoverInfoPrefabTemplate)
            {
                var hover = label.gameObject.AddComponent<HoverLinkTMP>();
                hover.InitializeGenerationOwner(GenerationOwner);
                hover.Configure(_hoverInfoPrefabTemplate, _hoverCanvasRectTransform);
            }
        }

        private void CreateItemIconImage(RectTransform parent, string name, Sprite sprite)
        {
            var go = new GameObject(name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, ItemTableIconSize, ItemTableIconSize);
            SetLayoutSize(go, ItemTableIconSize, ItemTableIconSize);

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            // A missing item sprite leaves a faint placeholder square rather than an empty gap.
            image.color = sprite ? Color.white : new Color(1f, 1f, 1f, 0.12f);
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        private TMPro.TextMeshProUGUI CreateItemValueText(RectTransform parent, string name, string text, Color color)
        {
            TMPro.TextMeshProUGUI label = CreateStatsText(
                parent,
                name,
                text,
                ItemTableValueColumnWidth,
                ItemTableRowHeight,
                22f,
                TMPro.TextAlignmentOptions.Center);
            label.fontStyle = TMPro.FontStyles.Normal;
            label.color = color;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            return label;
        }

        /// <summary>
        /// Unlike the other tabs, rows are not cleared on every refresh: the row views are built
        /// once, and later refreshes only rewrite their texts. The layout is rebuilt only when the
        /// rows were recreated.
        /// </summary>
        private void RefreshResourcesPage()
        {
            // Counts as having data once the main recorder exists, even if no tag event has
            // arrived yet, so the table shows current stock from the start.
            bool hasData = _mainResourceRecorder != null || _tagCounters.Entries.Count > 0;
            RectTransform rowsRoot = BeginStatsPageRefresh(ResourcesTabIndex, hasData, false);
            if (!rowsRoot)
            {
                return;
            }

            bool recreatedRows = EnsureResourceTableRows(rowsRoot);
            foreach (string tagID in RecordableTags.PRODUCT)
            {
                // Get inserts a zero counter for a tag never recorded, so after the first refresh
                // the tag counters are no longer empty.
                StatsCounter counter = _tagCounters.Get(tagID);
                int currentCount = GetCurrentTagCount(tagID);
                UpdateResourceTableRow(tagID, counter, currentCount);
            }

            if (recreatedRows)
            {
                ForceRebuildStatsRows(rowsRoot);
            }
        }

        /// <summary>
        /// hasData is passed as true so the page's static no-data children stay hidden; the empty
        /// state is drawn inside the balance content by CreateBalanceNoData instead.
        /// </summary>
        private void RefreshBalancePage(int tabIndex, bool isIncome)
        {
            RectTransform rowsRoot = BeginStatsPageRefresh(tabIndex, true);
            if (!rowsRoot)
            {
                return;
            }

            CreateBalanceContent(rowsRoot, isIncome);
            ForceRebuildStatsRows(rowsRoot);
        }

        /// <summary>
        /// The craft page uses its serialized scroll view and rows root rather than
        /// BeginStatsPageRefresh. Old rows are cleared first; the page's static children are shown
        /// only when no crafter is placed.
        /// </summary>
        private void RefreshCraftPage()
        {
            if (!_craftPage)
            {
                return;
            }

            ClearCraftRows();
            IReadOnlyList<CraftRecipeSection> sections = CollectCraftRecipeSections();
            bool hasData = sections.Count > 0;
            SetCraftNoDataVisible(!hasData);
            if (!_craftRowsRoot)
            {
                return;
            }

            if (_craftScrollRoot)
            {
                _craftScrollRoot.gameObject.SetActive(hasData);
            }
            _craftRowsRoot.gameObject.SetActive(hasData);
            if (!hasData)
            {
                return;
            }

            // The metrics depend only on constants, so one computed set is shared by all sections.
            CraftRecipeLayoutMetrics metrics = CalculateCraftRecipeLayoutMetrics();
            foreach (CraftRecipeSection section in sections)
            {
                CreateCraftRecipeSection(section, metrics);
            }

            ForceRebuildCraftLayout();
        }

        /// <summary>
        /// Each child is deactivated before Destroy because Destroy takes effect at the end of the
        /// frame; without this, the old rows would still take part in the layout rebuild done in
        /// the same frame.
        /// </summary>
        private void ClearCraftRows()
        {
            if (!_craftRowsRoot)
            {
                return;
            }

            for (int i = _craftRowsRoot.childCount - 1; i >= 0; i--)
            {
                Transform child = _craftRowsRoot.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Reuses the section objects from earlier calls and resets their counts. Every crafter is
        /// counted in its kind's placed total, but only displayable recipes get a summary. Kinds
        /// without a placed crafter this time are left out, and the result, the reused scratch
        /// list, is sorted by kind value.
        /// </summary>
        private IReadOnlyList<CraftRecipeSection> CollectCraftRecipeSections()
        {
            foreach (CraftRecipeSection section in _craftRecipeSectionsScratch.Values)
            {
                section.Clear();
            }

            _craftRecipeSectionListScratch.Clear();
            Map.GridManagerHelpers.MapObjectDictionary mapObjects = _gridManager ? _gridManager.GetMapObjectDictionary() : null;
            // Without a grid manager or map dictionary the list is empty, so the craft tab shows
            // its no-data state.
            if (mapObjects == null)
            {
                return _craftRecipeSectionListScratch;
            }

            foreach (KeyValuePair<UnityEngine.Vector2Int, Map.MapObjects.PureClass.ConnectableObject> entry in mapObjects.ConnectableDic)
            {
                if (entry.Value is not CrafterFamObjectBase crafter)
                {
                    continue;
                }

                CrafterKind kind = crafter.GetKind();
                if (!_craftRecipeSectionsScratch.TryGetValue(kind, out CraftRecipeSection section))
                {
                    section = new CraftRecipeSection(kind);
                    _craftRecipeSectionsScratch.Add(kind, section);
                }

                section.PlacedCrafterCount++;

                Recipe recipe = crafter.OnGoingRecipe;
                // Idle crafters and recipes whose result ID is "None" still count as placed, so
                // their kind still gets a section header.
                if (!ShouldDisplayCraftRecipe(recipe))
                {
                    continue;
                }

                CraftRecipeSummary summary = section.GetOrCreateSummary(recipe);
                summary.Count++;
            }

            foreach (KeyValuePair<CrafterKind, CraftRecipeSection> entry in _craftRecipeSectionsScratch)
            {
                CraftRecipeSection section = entry.Value;
                if (section.PlacedCrafterCount <= 0)
                {
                    continue;
                }

                section.SortSummaries();
                _craftRecipeSectionListScratch.Add(section);
            }

            _craftRecipeSectionListScratch.Sort(CompareCraftRecipeSections);
            return _craftRecipeSectionListScratch;
        }

        /// <summary>
        /// A recipe must exist, have a non-blank ID and have a result key whose ID is not "None" to
        /// be shown or exported as active.
        /// </summary>
        private static bool ShouldDisplayCraftRecipe(Recipe recipe)
        {
            return recipe != null
                   && !string.IsNullOrWhiteSpace(recipe.RecipeID)
                   && recipe.Result?.Key != null
                   && recipe.Result.Key.GetID() != "None";
        }

        /// <summary>
        /// The section's height is fixed up front: header 36 + spacing 4 + grid height. For
        /// example, three recipes need two rows: 2 × 156 + 10 = 322, so the section is 362 tall.
        /// </summary>
        private void CreateCraftRecipeSection(CraftRecipeSection section, CraftRecipeLayoutMetrics metrics)
        {
            float sectionHeight = CalculateCraftGridHeight(section.RecipeSummaries.Count, metrics);
            float totalSectionHeight = CraftHeaderHeight + CraftSectionHeaderGridSpacing + sectionHeight;
            var sectionGo = new GameObject(
                $"StatsCraftSection_{section.Kind}",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = _craftRowsRoot.gameObject.layer
            };
            var sectionRect = sectionGo.GetComponent<RectTransform>();
            sectionRect.SetParent(_craftRowsRoot, false);
            sectionRect.localScale = Vector3.one;
            // A preferred width of 0 is skipped by SetLayoutSize, and flexible width 1 lets the
            // section take the free width of the rows root.
            SetLayoutSize(sectionGo, 0f, totalSectionHeight, 1f);
            SetRectHeight(sectionRect, totalSectionHeight);

            VerticalLayoutGroup sectionLayout = sectionGo.GetComponent<VerticalLayoutGroup>();
            sectionLayout.childAlignment = TextAnchor.UpperCenter;
            sectionLayout.padding = new RectOffset(0, 0, 0, 0);
            sectionLayout.spacing = CraftSectionHeaderGridSpacing;
            sectionLayout.childControlWidth = false;
            sectionLayout.childControlHeight = true;
            sectionLayout.childForceExpandWidth = false;
            sectionLayout.childForceExpandHeight = false;

            CreateCraftKindHeader(sectionRect, section.Kind, metrics.GridWidth);

            RectTransform gridRoot = CreateCraftRecipeGrid(sectionRect, section.Kind, sectionHeight, metrics);
            foreach (CraftRecipeSummary summary in section.RecipeSummaries)
            {
                CreateCraftRecipeEntry(gridRoot, summary, metrics);
            }
        }

        /// <summary>
        /// Uses the localized character name of the kind, or the enum name when the lookup fails.
        /// </summary>
        private void CreateCraftKindHeader(RectTransform parent, CrafterKind kind, float width)
        {
            var go = new GameObject(
                $"StatsCraftKindHeader_{kind}",
                typeof(RectTransform),
                typeof(TMPro.TextMeshProUGUI),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };

            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetLayoutSize(go, width, CraftHeaderHeight);
            SetRectSize(rect, width, CraftHeaderHeight);

            TMPro.TextMeshProUGUI label = go.GetComponent<TMPro.TextMeshProUGUI>();
            label.text = GetCrafterKindHeaderText(kind);
            label.fontSize = 22f;
            label.alignment = TMPro.TextAlignmentOptions.Left;
            label.color = new Color(0.82f, 0.69f, 0.52f, 1f);
            label.raycastTarget = false;
            label.margin = Vector4.zero;
        }

        /// <summary>
        /// A fixed two-column grid filled left to right from the top; each cell is one recipe entry
        /// of the metrics' entry size.
        /// </summary>
        private RectTransform CreateCraftRecipeGrid(
            RectTransform parent,
            CrafterKind kind,
            float gridHeight,
            CraftRecipeLayoutMetrics metrics)
        {
            var gridGo = new GameObject(
                $"StatsCraftRecipeGrid_{kind}",
                typeof(RectTransform),
                typeof(GridLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var gridRect = gridGo.GetComponent<RectTransform>();
            gridRect.SetParent(parent, false);
            gridRect.localScale = Vector3.one;
            SetLayoutSize(gridGo, metrics.GridWidth, gridHeight);
            SetRectSize(gridRect, metrics.GridWidth, gridHeight);

            GridLayoutGroup layout = gridGo.GetComponent<GridLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.cellSize = new Vector2(metrics.EntryWidth, metrics.EntryHeight);
            layout.spacing = new Vector2(CraftColumnSpacing, CraftGridRowSpacing);
            layout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            layout.startAxis = GridLayoutGroup.Axis.Horizontal;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = CraftGridColumnCount;
            return gridRect;
        }

        /// <summary>
        /// Each entry is a recipe cell followed by a count cell showing how many crafters of the
        /// section's kind run that recipe.
        /// </summary>
        private void CreateCraftRecipeEntry(RectTransform parent, CraftRecipeSummary summary, CraftRecipeLayoutMetrics metrics)
        {
            var go = new GameObject(
                $"StatsCraftRecipeEntry_{summary.Kind}_{summary.Recipe.RecipeID}",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetLayoutSize(go, metrics.EntryWidth, metrics.EntryHeight);
            SetRectSize(rect, metrics.EntryWidth, metrics.EntryHeight);

            HorizontalLayoutGroup layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.spacing = CraftEntryInnerSpacing;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            CreateRecipeCell(rect, summary.Recipe, metrics);
            CreateCrafterCountCell(rect, summary.Kind, summary.Count, metrics);
        }

        private void CreateRecipeCell(RectTransform parent, Recipe recipe, CraftRecipeLayoutMetrics metrics)
        {
            CreateRecipeCell(parent, recipe, metrics.RecipeWidth, metrics.RecipeHeight);
        }

        /// <summary>
        /// Instantiates the recipe template through the generation owner, sizes it and draws the
        /// recipe; the status and fill are reset so the cell shows the recipe without progress.
        /// </summary>
        private void CreateRecipeCell(RectTransform parent, Recipe recipe, float width, float height)
        {
            RecipeUIManager cell = UIInputFactory.Create(GenerationOwner, _recipeCellTemplate, parent, false);
            cell.name = "CellRecipe_Stats";
            cell.gameObject.SetActive(true);
            SetRectSize(cell.transform as RectTransform, width, height);
            SetLayoutSize(cell.gameObject, width, height);
            cell.CreateView(recipe, true);
            cell.SetCraftStatus(null, null);
            cell.SetFillAmount(0f);
        }

        /// <summary>
        /// Shows the crafter face and the crafter count. The count cell is scaled by 1.5, so its 50
        /// × 104 box appears as 75 × 156, and 156 equals the entry height.
        /// </summary>
        private void CreateCrafterCountCell(
            RectTransform parent,
            CrafterKind kind,
            int count,
            CraftRecipeLayoutMetrics metrics)
        {
            ItemViewCellComponents countCell =
                UIInputFactory.Create(GenerationOwner, _countCellTemplate, parent, false);
            countCell.name = "CellItemView_CrafterCount";
            countCell.gameObject.SetActive(true);
            if (countCell.transform is RectTransform rectTransform)
            {
                // A left pivot makes the scale grow the cell to the right from its layout position
                // instead of around its center, which keeps it inside the 132 reserved for it.
                rectTransform.pivot = new Vector2(0f, 0.5f);
                rectTransform.localScale = Vector3.one * metrics.CountCellScale;
            }

            SetRectSize(countCell.transform as RectTransform, metrics.CountCellWidth, metrics.CountCellHeight);
            SetLayoutSize(countCell.gameObject, metrics.CountCellWidth, metrics.CountCellHeight);
            countCell.ClearItem(null);
            countCell.SetImageSprite(GetCrafterFaceIcon(kind));
            countCell.SetImageColor(Color.white);
            countCell.SetText(NumberFormatter.Format(count));
            countCell.SetCraftPerSec(string.Empty);
        }

        private CraftRecipeLayoutMetrics CalculateCraftRecipeLayoutMetrics()
        {
            // 550 + 10 + 132 = 692 per entry.
            const float entryWidth = CraftRecipeCellWidth + CraftEntryInnerSpacing + CraftCrafterCountReservedWidth;
            // Evaluates to max(150, 104 + 52) = 156.
            float entryHeight = Mathf.Max(
                CraftRecipeCellHeight,
                CraftCrafterCountCellHeight + 52f);
            // Two entries and one column gap: 692 × 2 + 18 = 1402.
            float gridWidth = (entryWidth * CraftGridColumnCount) + CraftColumnSpacing;
            return new CraftRecipeLayoutMetrics(
                entryWidth,
                entryHeight,
                gridWidth,
                CraftRecipeCellWidth,
                CraftRecipeCellHeight,
                CraftCrafterCountCellWidth,
                CraftCrafterCountCellHeight,
                CraftCrafterCountCellScale);
        }

        /// <summary>
        /// Zero or negative counts give 0. Otherwise the rows are rounded up: 5 entries make 3
        /// rows, so 3 × 156 + 2 × 10 = 488.
        /// </summary>
        private static float CalculateCraftGridHeight(int entryCount, CraftRecipeLayoutMetrics metrics)
        {
            if (entryCount <= 0)
            {
                return 0f;
            }

            int rowCount = Mathf.CeilToInt(entryCount / (float)CraftGridColumnCount);
            return (rowCount * metrics.EntryHeight) + (Mathf.Max(0, rowCount - 1) * CraftGridRowSpacing);
        }

        /// <summary>
        /// Rebuilds from the rows root outward to the scroll view, so each outer rect is measured
        /// after its inner content has its new size.
        /// </summary>
        private void ForceRebuildCraftLayout()
        {
            if (!_craftRowsRoot)
            {
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_craftRowsRoot);
            if (_craftRowsRoot.parent is RectTransform parent)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            }
            if (_craftScrollRoot)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_craftScrollRoot);
            }
        }

        private void CreateResourcesTableHeader(RectTransform parent)
        {
            RectTransform headerRow = CreateItemTableBaseRow(parent, "StatsResourcesHeaderRow", ItemTableHeaderHeight);
            CreateItemTableHeaderCell(headerRow, GetMessage("Resources"), ItemTableItemColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnStock"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnAdd"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnConsume"), ItemTableValueColumnWidth);
            CreateItemTableHeaderCell(headerRow, GetMessage("StatsColumnBalance"), ItemTableValueColumnWidth);
        }

        /// <summary>
        /// Returns true only when it rebuilt the rows. Existing rows are reused when they belong to
        /// the same rows root and there is one view per product tag. Without a row template no rows
        /// are created and false is returned. If a row fails to create, the count check fails and
        /// the rows are rebuilt on each refresh.
        /// </summary>
        private bool EnsureResourceTableRows(RectTransform rowsRoot)
        {
            if (!_resourceRowTemplate)
            {
                return false;
            }

            if (_resourceRowsRoot == rowsRoot && _resourceRowViews.Count == RecordableTags.PRODUCT.Count)
            {
                return false;
            }

            // Rebuilding clears every child of the root, the header included, before creating a
            // new header and rows.
            ClearStatsRows(rowsRoot);
            _resourceRowsRoot = rowsRoot;
            _resourceRowViews.Clear();
            CreateResourcesTableHeader(rowsRoot);

            foreach (string tagID in RecordableTags.PRODUCT)
            {
                StatsResourceRowTemplate view = CreateResourceTableRow(rowsRoot, tagID);
                if (view)
                {
                    _resourceRowViews[tagID] = view;
                }
            }

            return true;
        }

        private StatsResourceRowTemplate CreateResourceTableRow(RectTransform parent, string tagID)
        {
            return _resourceRowTemplate.CreateInstance(
                GenerationOwner,
                parent,
                tagID,
                TagParamGetter.GetSprite(tagID),
                GetTagNameWithoutSpriteOrID(tagID),
                _hoverCanvasRectTransform);
        }

        /// <summary>
        /// Rewrites one cached row. Add and consume are both non-negative ints, so their difference
        /// cannot overflow; for example add 120 and consume 150 give a balance of −30, shown with a
        /// minus sign in red.
        /// </summary>
        private void UpdateResourceTableRow(string tagID, StatsCounter counter, int currentCount)
        {
            if (!_resourceRowViews.TryGetValue(tagID, out StatsResourceRowTemplate view) || !view)
            {
                return;
            }

            int add = GetSelectedAdd(counter);
            int consume = GetSelectedConsume(counter);
            int balance = add - consume;

            view.StockText.text = FormatCount(currentCount);
            view.AddText.text = FormatItemPositiveValue(add);
            view.ConsumeText.text = FormatItemNegativeValue(consume);
            view.BalanceText.text = FormatItemBalanceValue(balance);
            view.BalanceText.color = balance < 0 ? ZALRALIAColors.RED_COLOR : ZALRALIAColors.WHITE_COLOR;
        }

        /// <summary>
        /// Builds the balance tab body: a padded horizontal container with the scrolling cards area
        /// on the left and the graph placeholder on the right. When no section has a value in the
        /// selected range, a no-data label goes into the cards area instead.
        /// </summary>
        private void CreateBalanceContent(RectTransform parent, bool isIncome)
        {
            var contentGo = new GameObject(
                "StatsBalanceContent",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var contentRect = contentGo.GetComponent<RectTransform>();
            contentRect.SetParent(parent, false);
            contentRect.localScale = Vector3.one;
            SetRectSize(contentRect, BalanceContentWidth, BalanceContentHeight);
            SetLayoutSize(contentGo, BalanceContentWidth, BalanceContentHeight);

            HorizontalLayoutGroup layout = contentGo.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.UpperCenter;
            int framePadding = Mathf.RoundToInt(BalanceContentFramePadding);
            layout.padding = new RectOffset(framePadding, framePadding, framePadding, framePadding);
            layout.spacing = 0f;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // The cards area is created before the graph area, so the horizontal layout places it
            // on the left.
            RectTransform cardsArea = CreateBalanceCardsArea(contentRect);
            CreateBalanceGraphArea(contentRect);
            if (!CreateBalanceSections(cardsArea, isIncome))
            {
                CreateBalanceNoData(cardsArea);
            }
        }

        /// <summary>
        /// Builds a vertical ScrollRect whose masked viewport leaves room for the scrollbar, and
        /// returns the content rect that the sections are added to. The content is anchored to the
        /// top and grows with its sections through the size fitter.
        /// </summary>
        private RectTransform CreateBalanceCardsArea(RectTransform parent)
        {
            var viewportGo = new GameObject(
                "StatsBalanceCardsArea",
                typeof(RectTransform),
                typeof(ScrollRect),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var viewportRect = viewportGo.GetComponent<RectTransform>();
            viewportRect.SetParent(parent, false);
            viewportRect.localScale = Vector3.one;
            SetRectSize(viewportRect, BalanceCardsAreaWidth, BalanceContentInnerHeight);
            SetLayoutSize(viewportGo, BalanceCardsAreaWidth, BalanceContentInnerHeight);

            var maskGo = new GameObject(
                "Viewport",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(RectMask2D))
            {
                layer = parent.gameObject.layer
            };
            var maskRect = maskGo.GetComponent<RectTransform>();
            maskRect.SetParent(viewportRect, false);
            maskRect.localScale = Vector3.one;
            maskRect.anchorMin = Vector2.zero;
            maskRect.anchorMax = Vector2.one;
            maskRect.offsetMin = Vector2.zero;
            // The viewport stops 18 + 8 = 26 short of the right edge, so its width is 1068 − 26 =
            // 1042, the card grid width, and the scrollbar sits in the freed strip.
            maskRect.offsetMax = new Vector2(-(BalanceScrollbarWidth + BalanceScrollbarSpacing), 0f);

            var maskImage = maskGo.GetComponent<Image>();
            // The viewport image is fully transparent but still a raycast target, so drags and
            // wheel input over empty space reach the ScrollRect.
            maskImage.color = new Color(1f, 1f, 1f, 0f);
            maskImage.raycastTarget = true;

            var contentGo = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter))
            {
                layer = parent.gameObject.layer
            };
            var contentRect = contentGo.GetComponent<RectTransform>();
            contentRect.SetParent(maskRect, false);
            contentRect.localScale = Vector3.one;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, BalanceContentInnerHeight);

            VerticalLayoutGroup layout = contentGo.GetComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = BalanceSectionSpacing;
            layout.childControlWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = contentGo.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = viewportGo.GetComponent<ScrollRect>();
            scrollRect.content = contentRect;
            scrollRect.viewport = maskRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content at its edges without elastic overshoot.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 14f;
            scrollRect.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scrollRect.horizontalScrollbarSpacing = -3f;
            scrollRect.verticalScrollbarSpacing = -3f;
            CreateBalanceVerticalScrollbar(viewportRect, scrollRect);
            return contentRect;
        }

        /// <summary>
        /// Builds a vertical scrollbar along the right edge of the cards area and links it to the
        /// ScrollRect. The track and handle use the found sprites with swapped priorities, or faint
        /// plain images when neither sprite was found.
        /// </summary>
        private void CreateBalanceVerticalScrollbar(RectTransform parent, ScrollRect scrollRect)
        {
            var scrollbarGo = new GameObject(
                "Scrollbar Vertical",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Scrollbar))
            {
                layer = parent.gameObject.layer
            };
            var scrollbarRect = scrollbarGo.GetComponent<RectTransform>();
            scrollbarRect.SetParent(parent, false);
            scrollbarRect.localScale = Vector3.one;
            // Anchored from bottom-right to top-right, with an 18-wide sizeDelta and a right
            // pivot, so the bar spans the full height flush with the right edge.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = Vector2.one;
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.sizeDelta = new Vector2(BalanceScrollbarWidth, 0f);
            scrollbarRect.anchoredPosition = Vector2.zero;

            var trackImage = scrollbarGo.GetComponent<Image>();
            trackImage.sprite = _shortcutBackgroundSprite ? _shortcutBackgroundSprite : _frameCornerSprite;
            trackImage.type = trackImage.sprite ? Image.Type.Sliced : Image.Type.Simple;
            trackImage.color = trackImage.sprite ? new Color(1f, 1f, 1f, 0.35f) : new Color(1f, 1f, 1f, 0.08f);
            trackImage.raycastTarget = false;

            var slidingAreaGo = new GameObject(
                "Sliding Area",
                typeof(RectTransform))
            {
                layer = parent.gameObject.layer
            };
            var slidingAreaRect = slidingAreaGo.GetComponent<RectTransform>();
            slidingAreaRect.SetParent(scrollbarRect, false);
            slidingAreaRect.localScale = Vector3.one;
            slidingAreaRect.anchorMin = Vector2.zero;
            slidingAreaRect.anchorMax = Vector2.one;
            slidingAreaRect.offsetMin = Vector2.zero;
            slidingAreaRect.offsetMax = Vector2.zero;

            var handleGo = new GameObject(
                "Handle",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            var handleRect = handleGo.GetComponent<RectTransform>();
            handleRect.SetParent(slidingAreaRect, false);
            handleRect.localScale = Vector3.one;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            var handleImage = handleGo.GetComponent<Image>();
            handleImage.sprite = _frameCornerSprite ? _frameCornerSprite : _shortcutBackgroundSprite;
            handleImage.type = handleImage.sprite ? Image.Type.Sliced : Image.Type.Simple;
            handleImage.color = Color.white;

            Scrollbar scrollbar = scrollbarGo.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handleImage;
            scrollbar.handleRect = handleRect;
            // With direction BottomToTop, value 1 is the top, so new content starts scrolled to
            // its first section.
            scrollbar.value = 1f;
            scrollbar.size = 1f;
            scrollRect.verticalScrollbar = scrollbar;
        }

        /// <summary>
        /// The right column holds only an inset framed panel with a fixed placeholder label; it
        /// displays no counter data.
        /// </summary>
        private void CreateBalanceGraphArea(RectTransform parent)
        {
            var graphAreaGo = new GameObject(
                "StatsBalanceGraphArea",
                typeof(RectTransform),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var graphAreaRect = graphAreaGo.GetComponent<RectTransform>();
            graphAreaRect.SetParent(parent, false);
            graphAreaRect.localScale = Vector3.one;
            SetRectSize(graphAreaRect, BalanceGraphAreaWidth, BalanceContentInnerHeight);
            SetLayoutSize(graphAreaGo, BalanceGraphAreaWidth, BalanceContentInnerHeight);

            var frameGo = new GameObject(
                "StatsBalanceGraphFrame",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            var frameRect = frameGo.GetComponent<RectTransform>();
            frameRect.SetParent(graphAreaRect, false);
            frameRect.localScale = Vector3.one;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            // The frame is inset by 20 on every side of the 534 × 480 area, leaving 494 × 440.
            frameRect.offsetMin = new Vector2(BalanceGraphFrameInset, BalanceGraphFrameInset);
            frameRect.offsetMax = new Vector2(-BalanceGraphFrameInset, -BalanceGraphFrameInset);

            var frameImage = frameGo.GetComponent<Image>();
            frameImage.sprite = _statsFrameSprite ? _statsFrameSprite : _frameCornerSprite;
            frameImage.material = _statsFrameMaterial;
            frameImage.type = frameImage.sprite ? Image.Type.Sliced : Image.Type.Simple;
            frameImage.color = frameImage.sprite ? Color.white : new Color(1f, 1f, 1f, 0.08f);
            frameImage.raycastTarget = false;

            TMPro.TextMeshProUGUI label = CreateStretchText(
                frameRect,
                "StatsBalanceGraphUnderDevelopment",
                "under development",
                22f,
                TMPro.TextAlignmentOptions.Center);
            label.color = StatsTextColor;
        }

        /// <summary>
        /// Adds one section per display kind for the selected tag, in a fixed order for income or
        /// for expense. The compound OR does not short-circuit, so every section is still built
        /// after one has reported data. Returns true if any section had a positive value in the
        /// selected range.
        /// </summary>
        private bool CreateBalanceSections(RectTransform parent, bool isIncome)
        {
            bool hasAnySection = false;
            if (isIncome)
            {
                hasAnySection |= CreateBalanceSection(parent, GetMessage("StatsColumnSale"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.IncomeSale));
                hasAnySection |= CreateBalanceCraftSection(parent, _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.IncomeCraft));
                hasAnySection |= CreateBalanceSection(parent, GetMessage("Relic") + " / " + GetMessage("Buff"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.IncomeBuffRelic));
                hasAnySection |= CreateBalanceSection(parent, GetMessage("Order"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.IncomeOrder));
                hasAnySection |= CreateBalanceSection(parent, GetMessage("StatsReasonOther"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.IncomeOther));
                return hasAnySection;
            }

            hasAnySection |= CreateBalanceSection(parent, GetMessage("Repayment"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.ExpenseRepayment));
            hasAnySection |= CreateBalanceCraftSection(parent, _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.ExpenseCraft));
            hasAnySection |= CreateBalanceSection(
                parent,
                GetMessage("Debuff") + " / " + GetMessage("DebuffRelic"),
                _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.ExpenseDebuffPenalty));
            hasAnySection |= CreateBalanceSection(parent, GetMessage("Order"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.ExpenseOrder));
            hasAnySection |= CreateBalanceSection(parent, GetMessage("StatsReasonOther"), _balanceCounters.GetEntries(_selectedBalanceTagID, StatsBalanceDisplayKind.ExpenseOther));
            return hasAnySection;
        }

        /// <summary>
        /// Like CreateBalanceSection but uses the craft card template in a two-column grid. The
        /// card size comes from the template's sizeDelta, so a missing template or a zero-sized one
        /// skips the section even when entries have values. The recipe lookup is refreshed only
        /// when the section will be built.
        /// </summary>
        private bool CreateBalanceCraftSection(RectTransform parent, IReadOnlyList<StatsBalanceEntry> entries)
        {
            _balanceVisibleEntriesScratch.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                StatsBalanceEntry entry = entries[i];
                if (entry.HasSelectedValue(_isLastMinuteRangeSelected))
                {
                    _balanceVisibleEntriesScratch.Add(entry);
                }
            }

            Vector2 cardSize = GetBalanceCraftCardSize();
            // Returning false lets CreateBalanceSections fall back to the no-data label when no
            // other section has data.
            if (_balanceVisibleEntriesScratch.Count <= 0 || !_balanceCraftCardTemplate || cardSize.x <= 0f || cardSize.y <= 0f)
            {
                return false;
            }

            _balanceVisibleEntriesScratch.Sort(CompareBalanceEntries);
            RefreshRuntimeRecipeLookup();
            float gridHeight = CalculateGridHeight(
                _balanceVisibleEntriesScratch.Count,
                BalanceCraftCardColumnCount,
                cardSize.y,
                BalanceCardRowSpacing);
            // The header label is 32 tall plus 4 spacing, which equals the 36 used here, so the
            // section height matches header and grid.
            float sectionHeight = CraftHeaderHeight + gridHeight;
            var sectionGo = new GameObject(
                "StatsBalanceSection_Craft",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var sectionRect = sectionGo.GetComponent<RectTransform>();
            sectionRect.SetParent(parent, false);
            sectionRect.localScale = Vector3.one;
            SetRectSize(sectionRect, BalanceCardGridWidth, sectionHeight);
            SetLayoutSize(sectionGo, BalanceCardGridWidth, sectionHeight);

            VerticalLayoutGroup sectionLayout = sectionGo.GetComponent<VerticalLayoutGroup>();
            sectionLayout.childAlignment = TextAnchor.UpperCenter;
            sectionLayout.padding = new RectOffset(0, 0, 0, 0);
            sectionLayout.spacing = BalanceSectionHeaderGridSpacing;
            sectionLayout.childControlWidth = false;
            sectionLayout.childControlHeight = true;
            sectionLayout.childForceExpandWidth = false;
            sectionLayout.childForceExpandHeight = false;

            CreateBalanceSectionHeader(sectionRect, GetMessage("StatsTabCraft"));

            var gridGo = new GameObject(
                "StatsBalanceCraftGrid",
                typeof(RectTransform),
                typeof(GridLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var gridRect = gridGo.GetComponent<RectTransform>();
            gridRect.SetParent(sectionRect, false);
            gridRect.localScale = Vector3.one;
            SetRectSize(gridRect, BalanceCardGridWidth, gridHeight);
            SetLayoutSize(gridGo, BalanceCardGridWidth, gridHeight);

            GridLayoutGroup layout = gridGo.GetComponent<GridLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.cellSize = cardSize;
            layout.spacing = new Vector2(BalanceCardColumnSpacing, BalanceCardRowSpacing);
            layout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            layout.startAxis = GridLayoutGroup.Axis.Horizontal;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = BalanceCraftCardColumnCount;

            foreach (StatsBalanceEntry entry in _balanceVisibleEntriesScratch)
            {
                CreateBalanceCraftCard(gridRect, entry, cardSize);
            }

            return true;
        }

        /// <summary>
        /// Fills one craft card from an entry whose source ID is a recipe ID. A null source is
        /// looked up as an empty key, and a recipe missing from the runtime lookup is passed as
        /// null. The amount color depends on whether the entry is income.
        /// </summary>
        private void CreateBalanceCraftCard(RectTransform parent, StatsBalanceEntry entry, Vector2 cardSize)
        {
            StatsBalanceCraftCardTemplate card = UIInputFactory.Create(GenerationOwner, _balanceCraftCardTemplate, parent, false);
            card.name = "StatsBalanceCard_CraftTag_" + entry.SourceID;
            card.gameObject.SetActive(true);
            SetRectSize(card.RectTransform, cardSize.x, cardSize.y);
            SetLayoutSize(card.gameObject, cardSize.x, cardSize.y);

            _runtimeRecipesByIDScratch.TryGetValue(entry.SourceID ?? string.Empty, out Recipe recipe);
            CrafterKind crafterKind = GetRuntimeRecipeCrafterKind(entry.SourceID);
            card.SetValues(
                GetCrafterFaceIcon(crafterKind),
                recipe,
                "x" + FormatCount(entry.RecordCount),
                FormatBalanceCardFlow(entry.GetSelectedAmount(_isLastMinuteRangeSelected), entry.TagID),
                entry.IsIncome ? ZALRALIAColors.WHITE_COLOR : ZALRALIAColors.RED_COLOR);
        }

        private Vector2 GetBalanceCraftCardSize()
        {
            if (!_balanceCraftCardTemplate)
            {
                return Vector2.zero;
            }

            RectTransform templateRect = _balanceCraftCardTemplate.RectTransform;
            return templateRect ? templateRect.sizeDelta : Vector2.zero;
        }

        /// <summary>
        /// Rebuilds the ID-to-recipe map from all runtime recipes. Recipes with a null or empty ID
        /// are skipped, and when IDs repeat the later recipe replaces the earlier one.
        /// </summary>
        private void RefreshRuntimeRecipeLookup()
        {
            _runtimeRecipesByIDScratch.Clear();
            if (_recipeManagers == null)
            {
                return;
            }

            foreach (Recipe recipe in _recipeManagers.GetAllRuntimeRecipes(CrafterKind.Undefined))
            {
                if (recipe != null && !string.IsNullOrEmpty(recipe.RecipeID))
                {
                    _runtimeRecipesByIDScratch[recipe.RecipeID] = recipe;
                }
            }
        }

        /// <summary>
        /// Resolves the kind from the static recipe database first, treating an
        /// InvalidOperationException there as no definition. It then asks the runtime managers,
        /// trying the enum values 0 through 4 in order and returning the first kind that owns the
        /// recipe. Undefined means no match.
        /// </summary>
        private CrafterKind GetRuntimeRecipeCrafterKind(string recipeID)
        {
            if (string.IsNullOrEmpty(recipeID))
            {
                return CrafterKind.Undefined;
            }

            try
            {
                if (RecipeDatabase.TryGetDefinition(recipeID, out RecipeDefinition definition) && definition != null)
                {
                    return definition.Crafter;
                }
            }
            catch (InvalidOperationException)
            {
            }

            if (_recipeManagers == null)
            {
                return CrafterKind.Undefined;
            }

            const int craftRecipeCrafterKindCount = 5;
            for (int kindValue = 0; kindValue < craftRecipeCrafterKindCount; kindValue++)
            {
                var crafterKind = (CrafterKind)kindValue;
                if (_recipeManagers.TryGetRuntimeRecipe(crafterKind, recipeID, out _))
                {
                    return crafterKind;
                }
            }

            return CrafterKind.Undefined;
        }

        /// <summary>
        /// Filters the entries to those with a positive value in the selected range, sorts them and
        /// builds a header plus a four-column card grid. Returns false without creating anything
        /// when no entry qualifies.
        /// </summary>
        private bool CreateBalanceSection(RectTransform parent, string headerText, IReadOnlyList<StatsBalanceEntry> entries)
        {
            _balanceVisibleEntriesScratch.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                StatsBalanceEntry entry = entries[i];
                if (entry.HasSelectedValue(_isLastMinuteRangeSelected))
                {
                    _balanceVisibleEntriesScratch.Add(entry);
                }
            }

            if (_balanceVisibleEntriesScratch.Count <= 0)
            {
                return false;
            }

            _balanceVisibleEntriesScratch.Sort(CompareBalanceEntries);
            // Five visible entries need two rows of four: 2 × 82 + 10 = 174.
            float gridHeight = CalculateBalanceGridHeight(_balanceVisibleEntriesScratch.Count);
            float sectionHeight = CraftHeaderHeight + gridHeight;
            var sectionGo = new GameObject(
                "StatsBalanceSection_" + headerText,
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var sectionRect = sectionGo.GetComponent<RectTransform>();
            sectionRect.SetParent(parent, false);
            sectionRect.localScale = Vector3.one;
            SetRectSize(sectionRect, BalanceCardGridWidth, sectionHeight);
            SetLayoutSize(sectionGo, BalanceCardGridWidth, sectionHeight);

            VerticalLayoutGroup sectionLayout = sectionGo.GetComponent<VerticalLayoutGroup>();
            sectionLayout.childAlignment = TextAnchor.UpperCenter;
            sectionLayout.padding = new RectOffset(0, 0, 0, 0);
            sectionLayout.spacing = BalanceSectionHeaderGridSpacing;
            sectionLayout.childControlWidth = false;
            sectionLayout.childControlHeight = true;
            sectionLayout.childForceExpandWidth = false;
            sectionLayout.childForceExpandHeight = false;

            CreateBalanceSectionHeader(sectionRect, headerText);

            RectTransform gridRoot = CreateBalanceSectionGrid(sectionRect, gridHeight);
            foreach (StatsBalanceEntry entry in _balanceVisibleEntriesScratch)
            {
                CreateBalanceCard(gridRoot, entry);
            }

            return true;
        }

        /// <summary>
        /// A centered label sized to the card grid width and the full inner height, placed inside
        /// the scroll content.
        /// </summary>
        private void CreateBalanceNoData(RectTransform parent)
        {
            TMPro.TextMeshProUGUI label = CreateStatsText(
                parent,
                "StatsBalanceNoData",
                GetMessage("StatsNoData"),
                BalanceCardGridWidth,
                BalanceContentInnerHeight,
                24f,
                TMPro.TextAlignmentOptions.Center);
            label.color = StatsTextColor;
        }

        /// <summary>
        /// Largest amount in the selected range first; ties fall back to an ordinal source ID
        /// comparison, where string.Compare puts a null source before any string. Null entries sort
        /// last.
        /// </summary>
        private int CompareBalanceEntries(StatsBalanceEntry left, StatsBalanceEntry right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            int amountComparison =
                right.GetSelectedAmount(_isLastMinuteRangeSelected)
                    .CompareTo(left.GetSelectedAmount(_isLastMinuteRangeSelected));
            return amountComparison == 0
                ? string.Compare(left.SourceID, right.SourceID, StringComparison.Ordinal)
                : amountComparison;
        }

        /// <summary>
        /// Sections follow the enum's underlying values rather than localized names, so the order
        /// does not change with language.
        /// </summary>
        private static int CompareCraftRecipeSections(CraftRecipeSection left, CraftRecipeSection right)
        {
            return left.Kind.CompareTo(right.Kind);
        }

        private static int CompareCraftRecipeSummaries(CraftRecipeSummary left, CraftRecipeSummary right)
        {
            return string.Compare(left.Recipe.RecipeID, right.Recipe.RecipeID, StringComparison.Ordinal);
        }

        /// <summary>
        /// The header is 32 tall; together with the 4 header spacing it fills the 36 that section
        /// heights reserve for it.
        /// </summary>
        private void CreateBalanceSectionHeader(RectTransform parent, string text)
        {
            TMPro.TextMeshProUGUI label = CreateStatsText(
                parent,
                "StatsBalanceSectionHeader_" + text,
                text,
                BalanceCardGridWidth,
                BalanceSectionHeaderHeight,
                22f,
                TMPro.TextAlignmentOptions.Left);
            label.color = StatsTextColor;
        }

        /// <summary>
        /// Cells are 250 × 82 with 14 and 10 spacing in four fixed columns, which fills exactly the
        /// 1042 grid width.
        /// </summary>
        private RectTransform CreateBalanceSectionGrid(RectTransform parent, float gridHeight)
        {
            var gridGo = new GameObject(
                "StatsBalanceSectionGrid",
                typeof(RectTransform),
                typeof(GridLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var gridRect = gridGo.GetComponent<RectTransform>();
            gridRect.SetParent(parent, false);
            gridRect.localScale = Vector3.one;
            SetRectSize(gridRect, BalanceCardGridWidth, gridHeight);
            SetLayoutSize(gridGo, BalanceCardGridWidth, gridHeight);

            GridLayoutGroup layout = gridGo.GetComponent<GridLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.cellSize = new Vector2(BalanceCardWidth, BalanceCardHeight);
            layout.spacing = new Vector2(BalanceCardColumnSpacing, BalanceCardRowSpacing);
            layout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            layout.startAxis = GridLayoutGroup.Axis.Horizontal;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = BalanceCardColumnCount;
            return gridRect;
        }

        private static float CalculateBalanceGridHeight(int entryCount)
        {
            return CalculateGridHeight(
                entryCount,
                BalanceCardColumnCount,
                BalanceCardHeight,
                BalanceCardRowSpacing);
        }

        /// <summary>
        /// Rows are rounded up and spacing counts only between rows; zero entries give zero rows
        /// and height 0, and the Max keeps the spacing term from going negative.
        /// </summary>
        private static float CalculateGridHeight(
            int entryCount,
            int columnCount,
            float cellHeight,
            float rowSpacing)
        {
            int rowCount = Mathf.CeilToInt(entryCount / (float)columnCount);
            return (rowCount * cellHeight) + (Mathf.Max(0, rowCount - 1) * rowSpacing);
        }

        /// <summary>
        /// A card is a framed horizontal row with an icon cell and an amount label. Its content
        /// needs 12 + 74 + 14 + 110 + 12 = 222, which fits inside the 250 card width.
        /// </summary>
        private void CreateBalanceCard(RectTransform parent, StatsBalanceEntry entry)
        {
            var cardGo = new GameObject(
                $"StatsBalanceCard_{entry.Kind}_{entry.SourceID}",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var cardRect = cardGo.GetComponent<RectTransform>();
            cardRect.SetParent(parent, false);
            cardRect.localScale = Vector3.one;
            SetRectSize(cardRect, BalanceCardWidth, BalanceCardHeight);
            SetLayoutSize(cardGo, BalanceCardWidth, BalanceCardHeight);

            var background = cardGo.GetComponent<Image>();
            background.sprite = _frameCornerSprite ? _frameCornerSprite : _statsFrameSprite;
            background.material = _statsFrameMaterial;
            background.type = background.sprite ? Image.Type.Sliced : Image.Type.Simple;
            background.color = background.sprite ? Color.white : new Color(1f, 1f, 1f, 0.08f);
            background.raycastTarget = false;

            HorizontalLayoutGroup layout = cardGo.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.padding = new RectOffset(Mathf.RoundToInt(BalanceCardHorizontalPadding),
                Mathf.RoundToInt(BalanceCardHorizontalPadding), 0, 0);
            layout.spacing = BalanceCardInnerSpacing;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Sprite, count text and hover key all depend on the entry's kind, so sales show the
            // sold item and buffs show the tag.
            CreateStatsIconCell(
                cardRect,
                $"StatsBalanceIcon_{entry.Kind}_{entry.SourceID}",
                GetBalanceEntrySprite(entry),
                GetBalanceEntryCountText(entry),
                GetBalanceEntryHoverKey(entry));
            CreateBalanceAmountText(cardRect, entry);
        }

        /// <summary>
        /// The amount is shown without a sign; white marks income and the red color marks expense.
        /// </summary>
        private void CreateBalanceAmountText(RectTransform parent, StatsBalanceEntry entry)
        {
            int selectedAmount = entry.GetSelectedAmount(_isLastMinuteRangeSelected);
            bool isIncome = entry.IsIncome;
            TMPro.TextMeshProUGUI label = CreateStatsText(
                parent,
                $"StatsBalanceAmount_{entry.Kind}_{entry.SourceID}",
                FormatBalanceCardFlow(selectedAmount, entry.TagID),
                BalanceAmountWidth,
                BalanceCardHeight,
                24f,
                TMPro.TextAlignmentOptions.Center);
            label.richText = true;
            label.fontStyle = TMPro.FontStyles.Normal;
            label.color = isIncome ? ZALRALIAColors.WHITE_COLOR : ZALRALIAColors.RED_COLOR;
        }

        /// <summary>
        /// Sales with a source show the item sprite; buff-relic and debuff-penalty entries with a
        /// source show that tag's sprite. Craft and repayment show the balance tag's sprite, and
        /// any other case falls back to the tag sprite or the "None" tag sprite.
        /// </summary>
        private Sprite GetBalanceEntrySprite(StatsBalanceEntry entry)
        {
            return entry.Kind switch
            {
                StatsBalanceDisplayKind.IncomeSale when !string.IsNullOrEmpty(entry.SourceID) => ItemParamGetter.GetSprite(entry.SourceID),
                StatsBalanceDisplayKind.IncomeBuffRelic or StatsBalanceDisplayKind.ExpenseDebuffPenalty
                    when !string.IsNullOrEmpty(entry.SourceID) =>
                    TagParamGetter.GetSprite(entry.SourceID),
                StatsBalanceDisplayKind.IncomeCraft or StatsBalanceDisplayKind.ExpenseCraft => TagParamGetter.GetSprite(entry.TagID),
                StatsBalanceDisplayKind.ExpenseRepayment => TagParamGetter.GetSprite(entry.TagID),
                _ => TagParamGetter.GetSprite(entry.TagID) ?? TagParamGetter.GetSprite("None")
            };
        }

        /// <summary>
        /// Only kinds with a meaningful source get a hover key; order and other entries get none,
        /// so their cells show no hover details.
        /// </summary>
        private static Items.ValueCountSettings.IItemKey GetBalanceEntryHoverKey(StatsBalanceEntry entry)
        {
            return entry.Kind switch
            {
                StatsBalanceDisplayKind.IncomeSale when !string.IsNullOrEmpty(entry.SourceID) => new Items.ValueCountSettings.ItemID(entry.SourceID),
                StatsBalanceDisplayKind.IncomeBuffRelic or StatsBalanceDisplayKind.ExpenseDebuffPenalty
                    when !string.IsNullOrEmpty(entry.SourceID) =>
                    new Items.ValueCountSettings.TagID(entry.SourceID),
                StatsBalanceDisplayKind.IncomeCraft or StatsBalanceDisplayKind.ExpenseCraft or
                    StatsBalanceDisplayKind.ExpenseRepayment => new Items.ValueCountSettings.TagID(entry.TagID),
                _ => null
            };
        }

        /// <summary>
        /// Order and other entries show "-". Sales show the number of items sold in the selected
        /// range, buffs show the cumulative grant count, and craft and repayment show how many
        /// events were recorded.
        /// </summary>
        private string GetBalanceEntryCountText(StatsBalanceEntry entry)
        {
            return entry.Kind switch
            {
                StatsBalanceDisplayKind.IncomeOrder or StatsBalanceDisplayKind.IncomeOther or
                    StatsBalanceDisplayKind.ExpenseOrder or StatsBalanceDisplayKind.ExpenseOther => "-",
                StatsBalanceDisplayKind.IncomeSale => FormatCount(_isLastMinuteRangeSelected
                    ? entry.SaleItemCounter.RecentAdd
                    : entry.SaleItemCounter.TotalAdd),
                StatsBalanceDisplayKind.IncomeBuffRelic or StatsBalanceDisplayKind.ExpenseDebuffPenalty =>
                    FormatCount(GetBuffCumulativeCount(entry.SourceID, entry.RecordCount)),
                _ => FormatCount(entry.RecordCount)
            };
        }

        /// <summary>
        /// Looks up the cached cumulative count first, then asks the buff recorder if one is still
        /// set, and otherwise returns the fallback; an empty tag or a failed recorder lookup also
        /// returns the fallback.
        /// </summary>
        private int GetBuffCumulativeCount(string tagID, int fallback)
        {
            if (string.IsNullOrEmpty(tagID))
            {
                return fallback;
            }

            if (_buffCumulativeCounts.TryGetValue(tagID, out int cumulative))
            {
                return cumulative;
            }

            try
            {
                return _buffTagsRecorder?.GetCount(tagID) ?? fallback;
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Creates a label that stretches to fill its parent, with no LayoutElement, for use inside
        /// frames rather than in layout rows. Text stays on one line and overflow is shown with an
        /// ellipsis.
        /// </summary>
        private TMPro.TextMeshProUGUI CreateStretchText(
            RectTransform parent,
            string name,
            string text,
            float fontSize,
            TMPro.TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TMPro.TextMeshProUGUI label = go.GetComponent<TMPro.TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = StatsTextColor;
            label.raycastTarget = false;
            label.margin = Vector4.zero;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// Prepares a tab page for rebuilding and returns its rows root, or null when there is
        /// nothing to build. The page's static children are shown only without data; rows are
        /// cleared unless the caller keeps them, and the rows root is hidden when there is no data.
        /// </summary>
        private RectTransform BeginStatsPageRefresh(int tabIndex, bool hasData, bool clearRows = true)
        {
            if (tabIndex < 0 || tabIndex >= _pages.Length)
            {
                return null;
            }

            GameObject page = _pages[tabIndex];
            RectTransform rowsRoot = EnsureStatsRowsRoot(tabIndex);
            // Called before the null check on the rows root, so a page without a rows root still
            // gets its no-data children shown.
            SetPageDefaultChildrenVisible(page, !hasData);

            if (!rowsRoot)
            {
                return null;
            }

            if (clearRows)
            {
                ClearStatsRows(rowsRoot);
            }
            // The items tab lives inside a cloned scroll view, so the whole view is hidden along
            // with the rows when there is no data.
            if (tabIndex == ItemsTabIndex && _itemScrollRoot)
            {
                _itemScrollRoot.gameObject.SetActive(hasData);
            }
            rowsRoot.gameObject.SetActive(hasData);

            if (!hasData)
            {
                return null;
            }

            return rowsRoot;
        }

        /// <summary>
        /// Returns the cached rows root while it still exists. The items tab gets the cloned scroll
        /// view's content; other tabs get a new child of the page, sized and laid out by
        /// ConfigureStatsRowsRoot.
        /// </summary>
        private RectTransform EnsureStatsRowsRoot(int tabIndex)
        {
            if (_statsRowsRoots.TryGetValue(tabIndex, out RectTransform rowsRoot) && rowsRoot)
            {
                return rowsRoot;
            }

            if (tabIndex < 0 || tabIndex >= _pages.Length)
            {
                return null;
            }

            if (tabIndex == ItemsTabIndex)
            {
                return EnsureItemRowsRoot();
            }

            GameObject page = _pages[tabIndex];
            if (!page)
            {
                return null;
            }

            // The "StatsRowsRoot_" prefix is what makes SetPageDefaultChildrenVisible skip this
            // root when it toggles the page's static children.
            var rowsRootGo = new GameObject("StatsRowsRoot_" + page.name.Replace("Page", string.Empty), typeof(RectTransform))
            {
                layer = page.layer
            };
            var rowsRootRect = rowsRootGo.transform as RectTransform;
            rowsRootRect.SetParent(page.transform, false);
            rowsRootRect.localScale = Vector3.one;
            ConfigureStatsRowsRoot(rowsRootRect, tabIndex);
            _statsRowsRoots[tabIndex] = rowsRootRect;
            return rowsRootRect;
        }

        /// <summary>
        /// Creates the items scroll view once by cloning the serialized craft ScrollRect under the
        /// items page, and uses its content as the rows root. If the clone has no content, the
        /// clone is destroyed and null is returned, so the next refresh tries again.
        /// </summary>
        private RectTransform EnsureItemRowsRoot()
        {
            if (_itemRowsRoot)
            {
                return _itemRowsRoot;
            }

            if (!_itemPage)
            {
                return null;
            }

            if (!_craftScrollRect)
            {
                Debug.LogWarning("StatsUI PageItems requires a serialized Craft ScrollRect template.");
                return null;
            }

            ScrollRect scrollRect = UIInputFactory.Create(
                GenerationOwner,
                _craftScrollRect,
                _itemPage,
                false);
            _itemScrollRoot = scrollRect.transform as RectTransform;
            _itemScrollRoot.name = "ItemStatsScrollView";
            _itemRowsRoot = scrollRect.content;
            if (!_itemRowsRoot)
            {
                Debug.LogWarning("StatsUI Craft ScrollRect template requires a serialized Content reference.");
                Destroy(_itemScrollRoot.gameObject);
                _itemScrollRoot = null;
                return null;
            }

            // Cached under the items tab index so that EnsureStatsRowsRoot finds it directly on
            // later calls.
            _statsRowsRoots[ItemsTabIndex] = _itemRowsRoot;
            return _itemRowsRoot;
        }

        /// <summary>
        /// Stretches the rows root over the page with 58 padding on the sides, 26 at the bottom and
        /// 60 at the top. Balance tabs add 80 at the top for the tag tabs, making 140. Children are
        /// stacked top-down with 8 spacing and their heights controlled by the layout.
        /// </summary>
        private static void ConfigureStatsRowsRoot(RectTransform rowsRoot, int tabIndex)
        {
            rowsRoot.anchorMin = Vector2.zero;
            rowsRoot.anchorMax = Vector2.one;
            rowsRoot.pivot = new Vector2(0.5f, 1f);
            rowsRoot.offsetMin = new Vector2(StatsRowsHorizontalPadding, StatsRowsBottomPadding);
            float topOffset = StatsRowsTopPadding + (IsBalanceTab(tabIndex) ? BalanceTagTabsHeight : 0f);
            rowsRoot.offsetMax = new Vector2(-StatsRowsHorizontalPadding, -topOffset);

            VerticalLayoutGroup layout = rowsRoot.GetComponent<VerticalLayoutGroup>();
            if (!layout)
            {
                layout = rowsRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            }

            layout.childAlignment = TextAnchor.UpperCenter;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = StatsRowsSpacing;
            layout.childControlWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // A content size fitter, when present, is set to unconstrained on both axes so the
            // anchors alone decide the root's size.
            ContentSizeFitter fitter = rowsRoot.GetComponent<ContentSizeFitter>();
            if (!fitter)
            {
                return;
            }

            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        /// <summary>
        /// Same deferred-destroy handling as ClearCraftRows: children are deactivated first so they
        /// do not affect a layout rebuilt in the same frame.
        /// </summary>
        private static void ClearStatsRows(RectTransform rowsRoot)
        {
            if (!rowsRoot)
            {
                return;
            }

            for (int i = rowsRoot.childCount - 1; i >= 0; i--)
            {
                Transform child = rowsRoot.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        private RectTransform CreateStatsHeaderRow(RectTransform parent, params (string text, float width)[] columns)
        {
            RectTransform headerRow = CreateStatsRow(parent, "StatsHeaderRow", StatsHeaderHeight);
            foreach ((string text, float width) in columns)
            {
                CreateStatsText(
                    headerRow,
                    "StatsHeader_" + text,
                    text,
                    width,
                    StatsHeaderHeight,
                    18f,
                    TMPro.TextAlignmentOptions.Center);
            }

            return headerRow;
        }

        /// <summary>
        /// Generic 1040-wide row with 14 spacing; as in the item table rows, each child keeps its
        /// own size.
        /// </summary>
        private RectTransform CreateStatsRow(RectTransform parent, string name, float height = StatsRowHeight)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, 1040f, height);
            SetLayoutSize(go, 1040f, height);

            HorizontalLayoutGroup layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 14f;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return rect;
        }

        /// <summary>
        /// Creates a fixed-size label with a LayoutElement so layout groups honor its size. Unlike
        /// the stretch text, it wraps by default, and callers that need one line switch wrapping
        /// off.
        /// </summary>
        private TMPro.TextMeshProUGUI CreateStatsText(
            RectTransform parent,
            string name,
            string text,
            float width,
            float height,
            float fontSize,
            TMPro.TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI), typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            SetRectSize(rect, width, height);
            SetLayoutSize(go, width, height);

            TMPro.TextMeshProUGUI label = go.GetComponent<TMPro.TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = StatsTextColor;
            label.raycastTarget = false;
            label.margin = Vector4.zero;
            label.textWrappingMode = TMPro.TextWrappingModes.Normal;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// With a count cell template, builds a templated cell showing the sprite and count and
        /// attaches the hover key when one is given. Without the template it falls back to a plain
        /// text label with only the count.
        /// </summary>
        private void CreateStatsIconCell(
            RectTransform parent,
            string name,
            Sprite sprite,
            string countText,
            Items.ValueCountSettings.IItemKey hoverKey)
        {
            if (_countCellTemplate)
            {
                ItemViewCellComponents cell = UIInputFactory.Create(GenerationOwner, _countCellTemplate, parent, false);
                cell.name = name;
                cell.gameObject.SetActive(true);
                var cellRect = cell.transform as RectTransform;
                if (cellRect)
                {
                    cellRect.localScale = Vector3.one * StatsIconCellScale;
                }

                SetRectSize(cellRect, StatsIconCellWidth, StatsIconCellHeight);
                SetLayoutSize(cell.gameObject, StatsIconCellWidth, StatsIconCellHeight);
                cell.ClearItem(null);
                if (hoverKey != null)
                {
                    cell.SetItem(hoverKey);
                }

                cell.SetImageSprite(sprite);
                cell.SetImageColor(Color.white);
                cell.SetText(countText);
                cell.SetCraftPerSec(string.Empty);
                return;
            }

            CreateStatsText(parent, name, countText, StatsIconCellWidth, StatsIconCellHeight, 22f, TMPro.TextAlignmentOptions.Center);
        }

        private void ForceRebuildStatsRows(RectTransform rowsRoot)
        {
            if (!rowsRoot)
            {
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(rowsRoot);
            if (rowsRoot.parent is RectTransform parent)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            }

            // Only the items tab sits inside a scroll view, so only its rows root also rebuilds
            // that view.
            if (rowsRoot == _itemRowsRoot && _itemScrollRoot)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_itemScrollRoot);
            }
        }

        /// <summary>
        /// While frozen, returns the stock captured at freeze time, with 0 for tags not captured.
        /// Live reads return 0 when the recorder is missing or does not know the tag, unlike
        /// GetRequiredCurrentTagCount, which throws.
        /// </summary>
        private int GetCurrentTagCount(string tagID)
        {
            if (_isRuntimeStatsFrozen)
            {
                return _frozenResourceCounts.GetValueOrDefault(tagID);
            }

            if (_mainResourceRecorder == null)
            {
                return 0;
            }

            try
            {
                return _mainResourceRecorder.GetCount(tagID);
            }
            catch (KeyNotFoundException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Only items of type Resource count as deliveries; empty IDs and failed type lookups are
        /// not tracked.
        /// </summary>
        private static bool ShouldTrackDeliveredItem(string itemID)
        {
            if (string.IsNullOrEmpty(itemID))
            {
                return false;
            }

            try
            {
                return ItemParamGetter.GetType(itemID) == Item.Type.Resource;
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts any known item type except None, and rejects the literal "None" ID before the
        /// lookup.
        /// </summary>
        private static bool ShouldTrackItemFlow(string itemID)
        {
            if (string.IsNullOrEmpty(itemID) || itemID == "None")
            {
                return false;
            }

            try
            {
                return ItemParamGetter.GetType(itemID) != Item.Type.None;
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return false;
            }
        }

        private static string GetItemNameOrID(string itemID)
        {
            try
            {
                return ItemParamGetter.GetName(itemID);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return itemID;
            }
        }

        /// <summary>
        /// Rich text tags are removed so that sorting compares the visible name, not the markup
        /// around it.
        /// </summary>
        private static string GetItemSortName(string itemID)
        {
            return RichTextTagAdder.RemoveRichTextTag(GetItemNameOrID(itemID));
        }

        private static string GetTagNameOrID(string tagID)
        {
            try
            {
                return TagParamGetter.GetName(tagID);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return tagID;
            }
        }

        /// <summary>
        /// The resource row shows its icon separately, so the tag's inline sprite markup, when one
        /// is registered, is removed from the name.
        /// </summary>
        private static string GetTagNameWithoutSpriteOrID(string tagID)
        {
            string name = GetTagNameOrID(tagID);
            return RecordableTags.TAG_SPRITE.TryGetValue(tagID, out string sprite)
                ? name.Replace(sprite, string.Empty)
                : name;
        }

        private static string GetMessage(string key)
        {
            return LocalizedTextGetter.GetLocalizedText(LocalizationInitializer.StringTableType.Message, key);
        }

        /// <summary>
        /// Scans every loaded sprite and returns the first with this exact name, or null; the scan
        /// cost is paid once per Initialize.
        /// </summary>
        private static Sprite ResolveSpriteByName(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName))
            {
                return null;
            }

            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (Sprite sprite in sprites)
            {
                if (sprite && sprite.name == spriteName)
                {
                    return sprite;
                }
            }

            return null;
        }

        private static string FormatCount(int count)
        {
            return NumberFormatter.Format(count);
        }

        /// <summary>
        /// The selection helpers read the same counter fields in either range, so one flag switches
        /// every tab between lifetime totals and the last 60 seconds.
        /// </summary>
        private int GetSelectedAdd(StatsCounter counter)
        {
            return _isLastMinuteRangeSelected ? counter.RecentAdd : counter.TotalAdd;
        }

        private int GetSelectedConsume(StatsCounter counter)
        {
            return _isLastMinuteRangeSelected ? counter.RecentConsume : counter.TotalConsume;
        }

        private int GetSelectedAddOrZero(StatsRollingCounters counters, string key)
        {
            return counters.TryGet(key, out StatsCounter counter) ? GetSelectedAdd(counter) : 0;
        }

        /// <summary>
        /// Shows the magnitude with the tag's inline icon, and the caller's color shows the
        /// direction. In the last-minute range, " /min" is appended; for example 45 becomes the
        /// icon followed by the formatted 45 and " /min".
        /// </summary>
        private string FormatBalanceCardFlow(int value, string tagID)
        {
            string magnitude = FormatCount(Mathf.Abs(value));
            string icon = RecordableTags.TAG_SPRITE.TryGetValue(tagID, out string sprite) ? sprite : string.Empty;
            return _isLastMinuteRangeSelected
                ? icon + magnitude  + " /min"
                : icon + magnitude;
        }

        private string FormatItemPositiveValue(int value)
        {
            return FormatItemSignedValue(value, true);
        }

        private string FormatItemNegativeValue(int value)
        {
            return FormatItemSignedValue(value, false);
        }

        /// <summary>
        /// Positive balances get "+", negative ones "-" with the magnitude, and zero is shown
        /// without a sign: "0", or "0 /min " in the last-minute range.
        /// </summary>
        private string FormatItemBalanceValue(int value)
        {
            if (value > 0)
            {
                return FormatItemSignedValue(value, true);
            }

            if (value < 0)
            {
                return FormatItemSignedValue(value, false);
            }

            return _isLastMinuteRangeSelected ? "0 /min " : "0";
        }

        /// <summary>
        /// The sign comes from the flag, not from the value; the magnitude is formatted from the
        /// absolute value.
        /// </summary>
        private string FormatItemSignedValue(int value, bool isPositive)
        {
            string sign = isPositive ? "+" : "-";
            string magnitude = FormatCount(Mathf.Abs(value));
            return _isLastMinuteRangeSelected
                ? sign + magnitude + " /min "
                : sign + magnitude;
        }

        private static string GetCrafterKindHeaderText(CrafterKind kind)
        {
            try
            {
                return LocalizedTextGetter.GetCharacterData(kind);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
                return kind.ToString();
            }
        }

        /// <summary>
        /// Uses the face icon of the crafter kind's type; when it is missing or the lookup fails,
        /// it falls back to the sprite of the kind's summon item.
        /// </summary>
        private static Sprite GetCrafterFaceIcon(CrafterKind kind)
        {
            try
            {
                Sprite faceIcon = FamTypes.GetFaceIcon(FamTypes.GetFamTypeFromCrafterKind(kind));
                if (faceIcon)
                {
                    return faceIcon;
                }
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NullReferenceException)
            {
            }

            return TryGetCrafterCatalystSprite(kind);
        }

        /// <summary>
        /// Only five kinds map to a summon item ID; any other kind gets no sprite.
        /// </summary>
        private static Sprite TryGetCrafterCatalystSprite(CrafterKind kind)
        {
            string itemID = kind switch
            {
                CrafterKind.Caretaker => "Summon-Caretaker",
                CrafterKind.Farmer => "Summon-Farmer",
                CrafterKind.Smelter => "Summon-Smelter",
                CrafterKind.Summoner => "Summon-Summoner",
                CrafterKind.Crafter => "Summon-Crafter",
                _ => null
            };

            return string.IsNullOrEmpty(itemID) ? null : ItemParamGetter.GetSprite(itemID);
        }

        /// <summary>
        /// Sets sizeDelta and then the anchor-relative size on both axes, so the requested size
        /// holds whether the anchors are points or stretched.
        /// </summary>
        private static void SetRectSize(RectTransform rectTransform, float width, float height)
        {
            if (!rectTransform)
            {
                return;
            }

            rectTransform.sizeDelta = new Vector2(width, height);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private static void SetRectHeight(RectTransform rectTransform, float height)
        {
            if (!rectTransform)
            {
                return;
            }

            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Adds a LayoutElement if missing. A preferred size of zero or less leaves the current
        /// value unchanged, while the flexible width is always overwritten, with zero as the
        /// default.
        /// </summary>
        private static void SetLayoutSize(
            GameObject target,
            float preferredWidth,
            float preferredHeight,
            float flexibleWidth = 0f)
        {
            if (!target)
            {
                return;
            }

            LayoutElement layoutElement = target.GetComponent<LayoutElement>();
            if (!layoutElement)
            {
                layoutElement = target.AddComponent<LayoutElement>();
            }

            if (preferredWidth > 0f)
            {
                layoutElement.preferredWidth = preferredWidth;
            }

            if (preferredHeight > 0f)
            {
                layoutElement.preferredHeight = preferredHeight;
            }

            layoutElement.flexibleWidth = flexibleWidth;
        }

        private void SetCraftNoDataVisible(bool visible)
        {
            SetPageDefaultChildrenVisible(_craftPage ? _craftPage.gameObject : null, visible);
        }

        /// <summary>
        /// Toggles a page's static children, such as no-data labels, while leaving the dynamic
        /// parts alone: scroll views, rows roots, tag tab views and any child named with a
        /// rows-root prefix.
        /// </summary>
        private void SetPageDefaultChildrenVisible(GameObject page, bool visible)
        {
            if (!page)
            {
                return;
            }

            Transform t = page.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (_itemScrollRoot && child == _itemScrollRoot)
                {
                    continue;
                }

                if (_craftScrollRoot && child == _craftScrollRoot)
                {
                    continue;
                }

                if (_craftRowsRoot && child == _craftRowsRoot)
                {
                    continue;
                }

                if (_incomeTagKindTabView && child == _incomeTagKindTabView.transform)
                {
                    continue;
                }

                if (_expenseTagKindTabView && child == _expenseTagKindTabView.transform)
                {
                    continue;
                }

                if (child.name.StartsWith("RowsRoot_", StringComparison.Ordinal)
                    || child.name.StartsWith("StatsRowsRoot_", StringComparison.Ordinal))
                {
                    continue;
                }

                child.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Unlike SetPageDefaultChildrenVisible, this skips nothing: every child whose name does
        /// not contain "NoData" is deactivated, the rows root and scroll view included.
        /// </summary>
        private void SetStatsNoDataOnlyVisible(int tabIndex)
        {
            if (tabIndex < 0 || tabIndex >= _pages.Length)
            {
                return;
            }

            GameObject page = _pages[tabIndex];
            if (!page)
            {
                return;
            }

            Transform t = page.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                child.gameObject.SetActive(child.name.Contains("NoData", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Dims and blocks the whole toggle group as well as the button itself, then resyncs the
        /// switch visual so it matches the current range.
        /// </summary>
        private void SetRangeToggleEnabled(bool enabled)
        {
            if (!_rangeToggleCanvasGroup)
            {
                return;
            }

            _rangeToggleCanvasGroup.alpha = enabled ? EnabledRangeToggleAlpha : DisabledRangeToggleAlpha;
            _rangeToggleCanvasGroup.interactable = enabled;
            _rangeToggleCanvasGroup.blocksRaycasts = enabled;
            if (_rangeToggleButton)
            {
                _rangeToggleButton.interactable = enabled;
            }

            SyncRangeToggleVisual();
        }

        /// <summary>
        /// Every tab except craft shows counter values that depend on the range.
        /// </summary>
        private static bool IsRangeToggleMeaningful(int tabIndex)
        {
            return tabIndex == ItemsTabIndex || tabIndex == ResourcesTabIndex || tabIndex == BalanceIncomeTabIndex ||
                   tabIndex == BalanceExpenseTabIndex;
        }

        /// <summary>
        /// Showing activates the GameObject if needed; hiding only zeroes alpha and turns off
        /// interaction and raycasts, and never deactivates. Hiding also drops any pending refresh.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (!visible)
            {
                ClearPendingRefresh();
            }

            if (visible && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            if (_canvasGroup)
            {
                _canvasGroup.alpha = visible ? 1f : 0f;
                _canvasGroup.interactable = visible;
                _canvasGroup.blocksRaycasts = visible;
            }
        }

        /// <summary>
        /// Idempotent: returns when the requested state matches. Registration is refused while a
        /// common overlay manages the window. Without an action map the flag is not changed, so a
        /// later call can still register.
        /// </summary>
        private void RegisterInput(bool canInput)
        {
            if (canInput == _isInputRegistered)
            {
                return;
            }

            if (canInput && _isCommonOverlayManaged)
            {
                return;
            }

            if (PlayerActionMap.Instance == null)
            {
                return;
            }

            _isInputRegistered = canInput;
            if (canInput)
            {
                // The cancel handler is registered on the window layer and always accepts;
                // disposing the returned handle unregisters it.
                _cancelTarget = PlayerActionMap.Instance.CancelInput.Register(
                    transform,
                    () => true,
                    () => OnCancel(default),
                    CancelTargetLayer.Window);
            }
            else
            {
                _cancelTarget?.Dispose();
                _cancelTarget = null;
            }
        }

        /// <summary>
        /// Cancel is ignored while tips block input; otherwise it plays the cancel sound and takes
        /// the same close path as the back button.
        /// </summary>
        private void OnCancel(UnityEngine.InputSystem.InputAction.CallbackContext _)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            UISoundPlayer.Instance?.PlayConfirmSE(false);
            RequestCloseFromContent();
        }

        /// <summary>
        /// Under a common overlay the close request is forwarded to the overlay handler, which
        /// decides how to close; otherwise the window closes itself.
        /// </summary>
        private void RequestCloseFromContent()
        {
            if (_isCommonOverlayManaged)
            {
                _commonOverlayCloseRequestHandler?.RequestClose(CommonUIOverlayContent.Stats);
                return;
            }

            Close();
        }

        /// <summary>
        /// The compound assignment acquires the block only once, so repeated opens do not stack
        /// blocks that EnableOpenActions would not release.
        /// </summary>
        private void DisableOpenActions()
        {
            _openActionBlock ??= PlayerActionMap.Instance.AcquireOpenActionBlock();
        }

        private void EnableOpenActions()
        {
            _openActionBlock?.Dispose();
            _openActionBlock = null;
            _windowOpenBlock?.Dispose();
            _windowOpenBlock = null;
        }

        /// <summary>
        /// The presentation scope is abandoned rather than disposed, without restoring the
        /// hierarchy. Before Initialize has run nothing else was acquired, so it returns early.
        /// After that it releases input, blocks and pause and runs the close callback, without
        /// touching visibility.
        /// </summary>
        private void OnDisable()
        {
            ReleasePresentationScope(false);
            if (!_initialized)
            {
                return;
            }

            RegisterInput(false);
            EnableOpenActions();
            _pauseHandle.ExitPause();
            NotifyClosed();
        }

        /// <summary>
        /// Full teardown, whether or not the window was initialized: subscriptions, buff recorder,
        /// presentation scope, input, blocks and pause are all released, and any pending close
        /// callback runs.
        /// </summary>
        private void OnDestroy()
        {
            DisposeRuntimeSubscriptions();
            UnsubscribeBuffRecorder();
            ReleasePresentationScope(false);
            RegisterInput(false);
            EnableOpenActions();
            _pauseHandle.ExitPause();
            NotifyClosed();
        }

        private void DisposeRuntimeSubscriptions()
        {
            for (int i = 0; i < _runtimeSubscriptions.Count; i++)
            {
                _runtimeSubscriptions[i]?.Dispose();
            }

            _runtimeSubscriptions.Clear();
        }

        /// <summary>
        /// One row of the items table: the values of the selected range for one item, plus the name
        /// used for sorting.
        /// </summary>
        private readonly struct StatsItemTableEntry
        {
            public StatsItemTableEntry(
                string itemID,
                string sortName,
                int produced,
                int delivered,
                int consumed)
            {
                ItemID = itemID;
                SortName = sortName;
                Produced = produced;
                Delivered = delivered;
                Consumed = consumed;
            }

            public string ItemID { get; }
            public string SortName { get; }
            public int Produced { get; }
            public int Delivered { get; }
            public int Consumed { get; }

            /// <summary>
            /// Computed in long so that large inputs cannot overflow, then clamped to
            /// ±int.MaxValue. For example, produced 10, delivered 3 and consumed 4 give 3.
            /// </summary>
            public int Balance =>
                Player.ZALRALIAParamLimits.ClampInt(
                    (long)Produced - Delivered - Consumed,
                    -int.MaxValue,
                    int.MaxValue);
        }

        /// <summary>
        /// A string-keyed set of counters. Get creates missing counters while TryGet does not. Once
        /// frozen, records are ignored and new counters are created already frozen; Clear empties
        /// the set and lifts the freeze.
        /// </summary>
        private sealed class StatsRollingCounters
        {
            private readonly Dictionary<string, StatsCounter> _entries = new();
            private bool _isFrozen;

            public IReadOnlyDictionary<string, StatsCounter> Entries => _entries;

            public void Clear()
            {
                _entries.Clear();
                _isFrozen = false;
            }

            public void Freeze()
            {
                if (_isFrozen)
                {
                    return;
                }

                foreach (StatsCounter value in _entries.Values)
                {
                    value.Freeze();
                }

                _isFrozen = true;
            }

            public StatsCounter Get(string key)
            {
                if (_entries.TryGetValue(key, out StatsCounter counter))
                {
                    return counter;
                }

                counter = new StatsCounter();
                // A counter created after freezing is frozen at once, so its Recent values are
                // fixed at the current second and its totals stay zero.
                if (_isFrozen)
                {
                    counter.Freeze();
                }
                _entries.Add(key, counter);
                return counter;
            }

            public bool TryGet(string key, out StatsCounter counter)
            {
                return _entries.TryGetValue(key, out counter);
            }

            public void RecordAdd(string key, int delta)
            {
                if (_isFrozen)
                {
                    return;
                }

                // A zero delta returns before Get, so it never creates an empty counter.
                if (delta == 0)
                {
                    return;
                }

                Get(key).RecordAdd(delta);
            }

            public void RecordConsume(string key, int delta)
            {
                if (_isFrozen)
                {
                    return;
                }

                if (delta == 0)
                {
                    return;
                }

                Get(key).RecordConsume(delta);
            }
        }

        /// <summary>
        /// Keeps lifetime totals plus a ring of 60 one-second buckets. Each slot stores the game
        /// second it belongs to, so the last-minute sums include only slots stamped within the last
        /// 60 seconds. Sums are cached per second and recomputed only when the second changes or a
        /// value is recorded.
        /// </summary>
        private sealed class StatsCounter
        {
            private const int WindowSeconds = 60;
            private readonly int[] _addBuckets = new int[WindowSeconds];
            private readonly int[] _consumeBuckets = new int[WindowSeconds];
            private readonly int[] _bucketSeconds = new int[WindowSeconds];
            /// <summary>
            /// int.MinValue never matches a real second, so it forces the next Recent read to
            /// recompute.
            /// </summary>
            private int _cachedRecentSecond = int.MinValue;
            private int _cachedRecentAdd;
            private int _cachedRecentConsume;
            private bool _isFrozen;

            public int TotalAdd { get; private set; }
            public int TotalConsume { get; private set; }
            public int RecentAdd
            {
                get
                {
                    RefreshRecentCache();
                    return _cachedRecentAdd;
                }
            }

            public int RecentConsume
            {
                get
                {
                    RefreshRecentCache();
                    return _cachedRecentConsume;
                }
            }

            /// <summary>
            /// The absolute value of the delta is recorded, so a negative delta counts the same as
            /// a positive one; zero is ignored. The total saturates at int.MaxValue.
            /// </summary>
            public void RecordAdd(int delta)
            {
                if (_isFrozen)
                {
                    return;
                }

                int value = GetAbsoluteValue(delta);
                if (value <= 0)
                {
                    return;
                }

                TotalAdd = AddWithSaturation(TotalAdd, value);
                AddToCurrentBucket(_addBuckets, value);
            }

            public void RecordConsume(int delta)
            {
                if (_isFrozen)
                {
                    return;
                }

                int value = GetAbsoluteValue(delta);
                if (value <= 0)
                {
                    return;
                }

                TotalConsume = AddWithSaturation(TotalConsume, value);
                AddToCurrentBucket(_consumeBuckets, value);
            }

            /// <summary>
            /// The window is summed one last time before the flag is set; afterwards
            /// RefreshRecentCache returns early, so the Recent values stay at the moment of
            /// freezing.
            /// </summary>
            public void Freeze()
            {
                if (_isFrozen)
                {
                    return;
                }

                RefreshRecentCache();
                _isFrozen = true;
            }

            /// <summary>
            /// Slot index is the second modulo 60; for example second 125 uses slot 5. If the slot
            /// still holds an older second, such as 65, both its add and consume values are reset,
            /// because the two arrays share the stamp. Recording then invalidates the cache.
            /// </summary>
            private void AddToCurrentBucket(int[] buckets, int value)
            {
                int currentSecond = GetCurrentGameSecond();
                int bucketIndex = currentSecond % WindowSeconds;
                if (_bucketSeconds[bucketIndex] != currentSecond)
                {
                    _bucketSeconds[bucketIndex] = currentSecond;
                    _addBuckets[bucketIndex] = 0;
                    _consumeBuckets[bucketIndex] = 0;
                }

                buckets[bucketIndex] = AddWithSaturation(buckets[bucketIndex], value);
                _cachedRecentSecond = int.MinValue;
            }

            /// <summary>
            /// Sums every slot whose stamp is less than 60 seconds old. At second 125 a slot
            /// stamped 70 (55 old) counts and one stamped 65 (60 old) does not, so the window
            /// covers seconds 66 through 125. Unused slots hold zeros and add nothing.
            /// </summary>
            private void RefreshRecentCache()
            {
                if (_isFrozen)
                {
                    return;
                }

                int currentSecond = GetCurrentGameSecond();
                if (_cachedRecentSecond == currentSecond)
                {
                    return;
                }

                int recentAdd = 0;
                int recentConsume = 0;
                for (int i = 0; i < WindowSeconds; i++)
                {
                    if (currentSecond - _bucketSeconds[i] < WindowSeconds)
                    {
                        recentAdd = AddWithSaturation(recentAdd, _addBuckets[i]);
                        recentConsume = AddWithSaturation(recentConsume, _consumeBuckets[i]);
                    }
                }

                _cachedRecentSecond = currentSecond;
                _cachedRecentAdd = recentAdd;
                _cachedRecentConsume = recentConsume;
            }

            /// <summary>
            /// Widened to long before Math.Abs, because the absolute value of int.MinValue does not
            /// fit in an int; that case is clamped to int.MaxValue.
            /// </summary>
            private static int GetAbsoluteValue(int value)
            {
                return Player.ZALRALIAParamLimits.ClampInt(Math.Abs((long)value), 0, int.MaxValue);
            }

            /// <summary>
            /// Clamps the sum to the range from 0 to int.MaxValue, so totals and buckets stop at
            /// the maximum instead of wrapping negative.
            /// </summary>
            private static int AddWithSaturation(int current, int value)
            {
                return Player.ZALRALIAParamLimits.ClampInt((long)current + value, 0, int.MaxValue);
            }

            /// <summary>
            /// Buckets are keyed by the whole game second taken from Time.time.
            /// </summary>
            private static int GetCurrentGameSecond()
            {
                return Mathf.FloorToInt(Time.time);
            }
        }

        /// <summary>
        /// Balance counters keyed by tag, display kind and source ID. Each entry holds an amount
        /// counter, a sold-item counter for sales and an event count. Freezing works as in
        /// StatsRollingCounters.
        /// </summary>
        private sealed class StatsBalanceCounters
        {
            private readonly Dictionary<StatsBalanceKey, StatsBalanceEntry> _entries = new();
            private readonly List<StatsBalanceEntry> _scratchEntries = new();
            private bool _isFrozen;

            public bool HasAnyData { get; private set; }

            public IEnumerable<StatsBalanceEntry> Entries => _entries.Values;

            public void Clear()
            {
                _entries.Clear();
                _scratchEntries.Clear();
                HasAnyData = false;
                _isFrozen = false;
            }

            public void Freeze()
            {
                if (_isFrozen)
                {
                    return;
                }

                foreach (StatsBalanceEntry entry in _entries.Values)
                {
                    entry.Counter.Freeze();
                    entry.SaleItemCounter?.Freeze();
                }

                _isFrozen = true;
            }

            /// <summary>
            /// Maps the event's cash reason to a display kind; the source ID is kept only for kinds
            /// that show per-source cards, so the other kinds collapse into one entry per tag and
            /// kind. Every accepted event increments the entry's record count.
            /// </summary>
            public void Record(TagRecordedEvent tagRecordedEvent)
            {
                if (_isFrozen)
                {
                    return;
                }

                if (tagRecordedEvent.delta <= 0)
                {
                    return;
                }

                StatsBalanceDisplayKind kind = ResolveDisplayKind(tagRecordedEvent);
                string sourceID = UsesSourceID(kind) ? tagRecordedEvent.statsSourceID : null;
                StatsBalanceEntry entry = GetOrCreate(tagRecordedEvent.tagID, kind, sourceID);
                if (tagRecordedEvent.isAdd)
                {
                    entry.Counter.RecordAdd(tagRecordedEvent.delta);
                }
                else
                {
                    entry.Counter.RecordConsume(tagRecordedEvent.delta);
                }

                // Only sale entries have a sold-item counter; for them a positive item count from
                // the event is added.
                if (entry.SaleItemCounter != null && tagRecordedEvent.saleItemCountDelta > 0)
                {
                    entry.SaleItemCounter.RecordAdd(tagRecordedEvent.saleItemCountDelta);
                }

                entry.RecordCount++;
                HasAnyData = true;
            }

            /// <summary>
            /// Returns a reused scratch list that the next call overwrites; callers copy what they
            /// keep before calling again.
            /// </summary>
            public IReadOnlyList<StatsBalanceEntry> GetEntries(string tagID, StatsBalanceDisplayKind kind)
            {
                _scratchEntries.Clear();
                foreach (KeyValuePair<StatsBalanceKey, StatsBalanceEntry> entry in _entries)
                {
                    if (entry.Value.Kind != kind ||
                        !string.Equals(entry.Value.TagID, tagID, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    _scratchEntries.Add(entry.Value);
                }

                return _scratchEntries;
            }

            private StatsBalanceEntry GetOrCreate(string tagID, StatsBalanceDisplayKind kind, string sourceID)
            {
                var key = new StatsBalanceKey(tagID, kind, sourceID);
                if (_entries.TryGetValue(key, out StatsBalanceEntry entry))
                {
                    return entry;
                }

                entry = new StatsBalanceEntry(tagID, kind, sourceID);
                _entries.Add(key, entry);
                return entry;
            }

            /// <summary>
            /// Income reasons not listed, and any reason on the wrong side, such as an expense
            /// reason on an add event, fall to IncomeOther or ExpenseOther.
            /// </summary>
            private static StatsBalanceDisplayKind ResolveDisplayKind(TagRecordedEvent tagRecordedEvent)
            {
                if (tagRecordedEvent.isAdd)
                {
                    return tagRecordedEvent.statsCashReason switch
                    {
                        StatsCashReason.OrderIncome => StatsBalanceDisplayKind.IncomeOrder,
                        StatsCashReason.SaleIncome => StatsBalanceDisplayKind.IncomeSale,
                        StatsCashReason.CraftIncome => StatsBalanceDisplayKind.IncomeCraft,
                        StatsCashReason.BuffRelicIncome => StatsBalanceDisplayKind.IncomeBuffRelic,
                        _ => StatsBalanceDisplayKind.IncomeOther
                    };
                }

                return tagRecordedEvent.statsCashReason switch
                {
                    StatsCashReason.RepaymentExpense => StatsBalanceDisplayKind.ExpenseRepayment,
                    StatsCashReason.CraftExpense => StatsBalanceDisplayKind.ExpenseCraft,
                    StatsCashReason.OrderExpense => StatsBalanceDisplayKind.ExpenseOrder,
                    StatsCashReason.DebuffPenaltyExpense => StatsBalanceDisplayKind.ExpenseDebuffPenalty,
                    _ => StatsBalanceDisplayKind.ExpenseOther
                };
            }

            /// <summary>
            /// This includes both craft kinds, which the run export drops in
            /// UsesRunCashFlowSourceID because it folds craft into the Other kinds.
            /// </summary>
            private static bool UsesSourceID(StatsBalanceDisplayKind kind)
            {
                return kind is StatsBalanceDisplayKind.IncomeSale or StatsBalanceDisplayKind.IncomeCraft or StatsBalanceDisplayKind.IncomeBuffRelic or
                    StatsBalanceDisplayKind.ExpenseCraft or StatsBalanceDisplayKind.ExpenseDebuffPenalty;
            }
        }

        /// <summary>
        /// Value key for the balance dictionary. Null tag and source are stored as empty strings,
        /// so a null source and an empty source name the same entry. Equality and hashing are
        /// ordinal.
        /// </summary>
        private readonly struct StatsBalanceKey : IEquatable<StatsBalanceKey>
        {
            private readonly string _tagID;
            private readonly StatsBalanceDisplayKind _kind;
            private readonly string _sourceID;

            public StatsBalanceKey(string tagID, StatsBalanceDisplayKind kind, string sourceID)
            {
                _tagID = tagID ?? string.Empty;
                _kind = kind;
                _sourceID = sourceID ?? string.Empty;
            }

            public bool Equals(StatsBalanceKey other)
            {
                return _kind == other._kind &&
                       string.Equals(_tagID, other._tagID, StringComparison.Ordinal) &&
                       string.Equals(_sourceID, other._sourceID, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is StatsBalanceKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = StringComparer.Ordinal.GetHashCode(_tagID);
                    hash = (hash * 397) ^ (int)_kind;
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(_sourceID);
                    return hash;
                }
            }
        }

        /// <summary>
        /// SaleItemCounter exists only for IncomeSale entries and is null otherwise;
        /// GetBalanceEntryCountText reads it only for that kind.
        /// </summary>
        private sealed class StatsBalanceEntry
        {
            public StatsBalanceEntry(string tagID, StatsBalanceDisplayKind kind, string sourceID)
            {
                TagID = tagID;
                Kind = kind;
                SourceID = sourceID;
                if (kind == StatsBalanceDisplayKind.IncomeSale)
                {
                    SaleItemCounter = new StatsCounter();
                }
            }

            public string TagID { get; }
            public StatsBalanceDisplayKind Kind { get; }
            public string SourceID { get; }
            public StatsCounter Counter { get; } = new();
            public StatsCounter SaleItemCounter { get; }
            public int RecordCount { get; set; }
            public bool IsIncome =>
                Kind == StatsBalanceDisplayKind.IncomeOrder ||
                Kind == StatsBalanceDisplayKind.IncomeSale ||
                Kind == StatsBalanceDisplayKind.IncomeCraft ||
                Kind == StatsBalanceDisplayKind.IncomeBuffRelic ||
                Kind == StatsBalanceDisplayKind.IncomeOther;

            /// <summary>
            /// Income entries report the add side and expense entries the consume side, each in the
            /// selected range, so both sort and display as positive amounts.
            /// </summary>
            public int GetSelectedAmount(bool isLastMinuteRangeSelected)
            {
                if (!IsIncome)
                {
                    return isLastMinuteRangeSelected ? Counter.RecentConsume : Counter.TotalConsume;
                }

                return isLastMinuteRangeSelected ? Counter.RecentAdd : Counter.TotalAdd;
            }

            public bool HasSelectedValue(bool isLastMinuteRangeSelected)
            {
                return GetSelectedAmount(isLastMinuteRangeSelected) > 0;
            }
        }

        private sealed class CraftRecipeSummary
        {
            public CraftRecipeSummary(CrafterKind kind, Recipe recipe)
            {
                Kind = kind;
                Recipe = recipe;
            }

            public CrafterKind Kind { get; }
            public Recipe Recipe { get; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Groups one crafter kind's running recipes. The dictionary finds a recipe's summary by
        /// ID, while the list keeps them in insertion order until SortSummaries orders them
        /// ordinally. Clear keeps the instance for reuse by CollectCraftRecipeSections.
        /// </summary>
        private sealed class CraftRecipeSection
        {
            private readonly Dictionary<string, CraftRecipeSummary> _summaryByRecipeID = new();

            public CraftRecipeSection(CrafterKind kind)
            {
                Kind = kind;
            }

            public CrafterKind Kind { get; }
            public int PlacedCrafterCount { get; set; }
            public List<CraftRecipeSummary> RecipeSummaries { get; } = new();

            public CraftRecipeSummary GetOrCreateSummary(Recipe recipe)
            {
                if (_summaryByRecipeID.TryGetValue(recipe.RecipeID, out CraftRecipeSummary summary))
                {
                    return summary;
                }

                summary = new CraftRecipeSummary(Kind, recipe);
                _summaryByRecipeID.Add(recipe.RecipeID, summary);
                RecipeSummaries.Add(summary);
                return summary;
            }

            public void Clear()
            {
                PlacedCrafterCount = 0;
                _summaryByRecipeID.Clear();
                RecipeSummaries.Clear();
            }

            public void SortSummaries()
            {
                RecipeSummaries.Sort(CompareCraftRecipeSummaries);
            }
        }

        private readonly struct CraftRecipeLayoutMetrics
        {
            public CraftRecipeLayoutMetrics(
                float entryWidth,
                float entryHeight,
                float gridWidth,
                float recipeWidth,
                float recipeHeight,
                float countCellWidth,
                float countCellHeight,
                float countCellScale)
            {
                EntryWidth = entryWidth;
                EntryHeight = entryHeight;
                GridWidth = gridWidth;
                RecipeWidth = recipeWidth;
                RecipeHeight = recipeHeight;
                CountCellWidth = countCellWidth;
                CountCellHeight = countCellHeight;
                CountCellScale = countCellScale;
            }

            public float EntryWidth { get; }
            public float EntryHeight { get; }
            public float GridWidth { get; }
            public float RecipeWidth { get; }
            public float RecipeHeight { get; }
            public float CountCellWidth { get; }
            public float CountCellHeight { get; }
            public float CountCellScale { get; }
        }

        /// <summary>
        /// ResolveDisplayKind produces these from an event's cash reason. The export uses names
        /// through GetRunCashFlowKindID, with its own fixed order, rather than these enum values.
        /// </summary>
        private enum StatsBalanceDisplayKind
        {
            IncomeOrder,
            IncomeSale,
            IncomeCraft,
            IncomeBuffRelic,
            IncomeOther,
            ExpenseRepayment,
            ExpenseCraft,
            ExpenseOrder,
            ExpenseDebuffPenalty,
            ExpenseOther
        }
    }
}
