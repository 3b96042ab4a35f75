/*
 * Drives the item page of the encyclopedia. Initialize checks the serialized references, wires the
 * back and price-mode buttons, and must run before OpenAsync, which otherwise reports Failed. Each
 * open first tears down any earlier content, then builds a fresh data snapshot, a filter
 * controller that creates the price-tag buttons, and a virtualized grid, and pushes the filtered
 * entries into that grid. The filter controller calls RefreshEntries whenever a tag is toggled. In
 * the in-game context, a subscription to runtime tag-parameter changes also rebuilds the snapshot.
 * ClosePage and Shutdown release everything through CloseContent, and Shutdown, which also runs
 * from OnDestroy, unhooks the button listeners as well.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Items;
using Items.Tag;
using R3;
using Sounds;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Utility.SaveData;

#nullable enable

namespace UI.Encyclopedia
{
    /// <summary>
    /// アイテム図鑑ページ本体。
    /// データ化、絞り込み、GridGroupを使った可視範囲限定生成、
    /// 破棄を自身の責務として閉じ込めて実装する。
    /// </summary>
    public sealed class EncyclopediaPageItemController : MonoBehaviour
    {
        /// <summary>
        /// Supplies the GenerationOwner handed to both the filter and grid controllers; unlike the
        /// other references, it is not part of the dependency check in Initialize.
        /// </summary>
        [SerializeField]
        private UIInputView _generationView;

        [SerializeField]
        private Button _pageBackButton = null!;

        [SerializeField]
        private LocalizeStringEvent _pageBackLocalizer = null!;

        [SerializeField]
        private ScrollRect _scrollRect = null!;

        [SerializeField]
        private RectTransform _viewport = null!;

        [SerializeField]
        private RectTransform _content = null!;

        [SerializeField]
        private GridLayoutGroup _gridLayoutSource = null!;

        [SerializeField]
        private GameObject _nothingToDisplay = null!;

        [SerializeField]
        private RectTransform _itemPriceTreeTemplate = null!;

        [SerializeField]
        private RectTransform _priceTagButtonContainer = null!;

        [SerializeField]
        private EncyclopediaPriceTagFilterButtonView _priceTagButtonTemplate = null!;

        [SerializeField]
        private CanvasGroup _priceModeToggleCanvasGroup = null!;

        [SerializeField]
        private Button _priceModeToggleButton = null!;

        [SerializeField]
        private ToggleSwitchVisuals _priceModeToggleVisuals = null!;

        /// <summary>
        /// Holds the ItemDB runtime-tag subscription; it is only set while the page is open in the
        /// in-game context, and CloseContent releases it.
        /// </summary>
        private IDisposable? _runtimeSubscription;
        private Action? _showIndex;
        /// <summary>
        /// Decides both the default price mode and whether the price-mode toggle is usable; only
        /// InGame enables the toggle and runtime prices.
        /// </summary>
        private EncyclopediaSceneContext _context;
        private ItemEncyclopediaDataSource? _dataSource;
        private ItemEncyclopediaFilterController? _filterController;
        private ItemEncyclopediaVirtualizedGridController? _gridController;
        private bool _isInitialized;
        private bool _isOpen;
        /// <summary>
        /// True builds entries from the runtime tag fields and false from the initial catalog
        /// values; OpenAsync resets it to the context default each time.
        /// </summary>
        private bool _useRuntimePrices;

        private const float EnabledPriceModeToggleAlpha = 1f;
        private const float DisabledPriceModeToggleAlpha = 0.5f;

        public Graphic? InputBodyGraphic => _pageBackButton.targetGraphic;

        public void Initialize(
            EncyclopediaSceneContext context,
            Action? showIndex)
        {
            // showIndex is required despite its nullable type; a null throws before any field is
            // assigned.
            _showIndex = showIndex ?? throw new ArgumentNullException(nameof(showIndex));
            _context = context;
            // Unity's bool operator treats unassigned and destroyed objects alike as false, so
            // this catches both cases.
            if (!_pageBackButton || !_pageBackLocalizer || !_scrollRect
                || !_viewport || !_content || !_gridLayoutSource || !_nothingToDisplay
                || !_itemPriceTreeTemplate || !_priceTagButtonContainer
                || !_priceTagButtonTemplate || !_priceModeToggleCanvasGroup
                || !_priceModeToggleButton || !_priceModeToggleVisuals)
            {
                // This list is only built on failure, so the exception names every missing field
                // at once instead of stopping at the first one.
                List<string> missingDependencies = new();
                foreach ((string name, UnityEngine.Object dependency) in new (string, UnityEngine.Object)[]
                {
                    ("_pageBackButton", _pageBackButton),
                    ("_pageBackLocalizer", _pageBackLocalizer),
                    ("_scrollRect", _scrollRect),
                    ("_viewport", _viewport),
                    ("_content", _content),
                    ("_gridLayoutSource", _gridLayoutSource),
                    ("_nothingToDisplay", _nothingToDisplay),
                    ("_itemPriceTreeTemplate", _itemPriceTreeTemplate),
                    ("_priceTagButtonContainer", _priceTagButtonContainer),
                    ("_priceTagButtonTemplate", _priceTagButtonTemplate),
                    ("_priceModeToggleCanvasGroup", _priceModeToggleCanvasGroup),
                    ("_priceModeToggleButton", _priceModeToggleButton),
                    ("_priceModeToggleVisuals", _priceModeToggleVisuals),
                })
                {
                    if (!dependency)
                    {
                        missingDependencies.Add(name);
                    }
                }

                throw new InvalidOperationException(
                    "EncyclopediaPageItemController dependencies are not assigned: "
                    + string.Join(", ", missingDependencies));
            }

            // Removing before adding keeps a repeated Initialize from registering a second
            // handler, which would run the back action twice per click.
            _pageBackButton.onClick.RemoveListener(HandleBackButton);
            _pageBackButton.onClick.AddListener(HandleBackButton);
            _priceModeToggleButton.onClick.RemoveListener(HandlePriceModeToggle);
            _priceModeToggleButton.onClick.AddListener(HandlePriceModeToggle);
            // Points the label at its localization entry, and RefreshString applies it now instead
            // of waiting for the next locale change.
            _pageBackLocalizer.StringReference.TableEntryReference =
                "BackToEncyclopedia";
            _pageBackLocalizer.RefreshString();
            // Both templates stay hidden so that only their clones ever show.
            _itemPriceTreeTemplate.gameObject.SetActive(false);
            _priceTagButtonTemplate.gameObject.SetActive(false);
            _nothingToDisplay.SetActive(false);
            _useRuntimePrices = GetDefaultUseRuntimePrices(_context);
            SyncPriceModeToggle();
            _isInitialized = true;
        }

        public UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken)
        {
            // The checks run in this order and return before any state changes: not initialized
            // gives Failed, a wrong page gives PageNotRegistered, and an already-canceled token
            // gives Canceled.
            if (!_isInitialized)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.Failed);
            }

            if (request.Page != EncyclopediaPageID.Item)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.PageNotRegistered);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.Canceled);
            }

            // Releases the previous buttons, grid and subscription first, so reopening cannot
            // leave duplicates or a second subscription behind.
            CloseContent();
            _isOpen = false;
            // A runtime or initial choice made with the toggle during the previous open does not
            // carry over.
            _useRuntimePrices = GetDefaultUseRuntimePrices(_context);
            SyncPriceModeToggle();
            // TryCreate fails only on an empty item catalog; the page then stays closed with its
            // content already cleared.
            if (!ItemEncyclopediaDataSource.TryCreate(
                    _useRuntimePrices,
                    out ItemEncyclopediaDataSource dataSource))
            {
                return UniTask.FromResult(EncyclopediaOpenResult.Failed);
            }

            _dataSource = dataSource;
            // The constructor clones the filter buttons and seeds the default selection;
            // RefreshEntries is its change callback.
            _filterController = new ItemEncyclopediaFilterController(
                _generationView.GenerationOwner,
                _priceTagButtonContainer,
                _priceTagButtonTemplate,
                RefreshEntries);
            _gridController = new ItemEncyclopediaVirtualizedGridController(
                _generationView.GenerationOwner,
                _scrollRect,
                _viewport,
                _content,
                _gridLayoutSource,
                _itemPriceTreeTemplate);

            if (_context == EncyclopediaSceneContext.InGame)
            {
                _runtimeSubscription = ItemDB.OnRuntimeTagParamsChanged
                    .Subscribe(_ => RefreshRuntimeData());
            }

            // Marked open before the first refresh, so the toggle and runtime-change handlers
            // accept events from here on.
            _isOpen = true;
            RefreshEntries();
            // Focus falls back to the back button when no filter button is both active and
            // interactable.
            if (!_filterController.FocusFirst())
            {
                _pageBackButton.Select();
            }

            // All work above is synchronous, so the task is already completed when returned.
            return UniTask.FromResult(EncyclopediaOpenResult.Succeeded);
        }

        /// <summary>
        /// Returns false while closed, so a caller can route the back input elsewhere.
        /// </summary>
        public bool TryHandleBack()
        {
            if (!_isOpen)
            {
                return false;
            }

            UISoundPlayer.Instance?.PlayConfirmSE();
            ClosePage();
            // The index is shown only after this page's content has been released.
            _showIndex?.Invoke();
            return true;
        }

        public void ClosePage()
        {
            CloseContent();
            _isOpen = false;
            // Hides the empty-state object so it cannot linger into the next open before the first
            // refresh.
            _nothingToDisplay?.SetActive(false);
        }

        public void Shutdown()
        {
            ClosePage();
            // Shutdown also runs from OnDestroy, possibly without Initialize having succeeded, so
            // each button is checked before its listener is removed.
            if (_pageBackButton)
            {
                _pageBackButton.onClick.RemoveListener(HandleBackButton);
            }
            if (_priceModeToggleButton)
            {
                _priceModeToggleButton.onClick.RemoveListener(HandlePriceModeToggle);
            }
            // After this, OpenAsync returns Failed until Initialize runs again.
            _isInitialized = false;
        }

        private void HandleBackButton()
        {
            // The bool result is dropped; a click while closed simply does nothing.
            _ = TryHandleBack();
        }

        private void HandlePriceModeToggle()
        {
            // The toggle is inert outside the in-game context, matching the non-interactable state
            // set by SyncPriceModeToggle.
            if (!_isOpen || _context != EncyclopediaSceneContext.InGame)
            {
                return;
            }

            // The new snapshot is built before the flag is committed, so a failed TryCreate leaves
            // both the mode and the shown data unchanged.
            bool nextUseRuntimePrices = !_useRuntimePrices;
            if (!ItemEncyclopediaDataSource.TryCreate(
                    nextUseRuntimePrices,
                    out ItemEncyclopediaDataSource dataSource))
            {
                return;
            }

            _dataSource = dataSource;
            _useRuntimePrices = nextUseRuntimePrices;
            // The confirm sound only plays once the switch has actually happened.
            UISoundPlayer.Instance?.PlayConfirmSE();
            SyncPriceModeToggle();
            RefreshEntries();
        }

        private void RefreshRuntimeData()
        {
            // Runtime tag changes only affect what is shown while runtime prices are displayed;
            // initial prices do not move.
            if (!_isOpen || _context != EncyclopediaSceneContext.InGame
                || !_useRuntimePrices)
            {
                return;
            }

            // This writes straight into _dataSource, so a failed rebuild leaves it null and
            // RefreshEntries returns early until the page is reopened or the mode toggled.
            if (!ItemEncyclopediaDataSource.TryCreate(
                    useRuntimeValues: true,
                    out _dataSource))
            {
                return;
            }

            RefreshEntries();
        }

        private void SyncPriceModeToggle()
        {
            // For example, outside InGame the toggle drops to half alpha and stops both clicks and
            // raycasts.
            bool interactable = _context == EncyclopediaSceneContext.InGame;
            _priceModeToggleCanvasGroup.alpha = interactable
                ? EnabledPriceModeToggleAlpha
                : DisabledPriceModeToggleAlpha;
            _priceModeToggleCanvasGroup.interactable = interactable;
            _priceModeToggleCanvasGroup.blocksRaycasts = interactable;
            _priceModeToggleButton.interactable = interactable;
            // The right side of the switch stands for runtime prices.
            _priceModeToggleVisuals.SetRightSelected(_useRuntimePrices);
        }

        private static bool GetDefaultUseRuntimePrices(
            EncyclopediaSceneContext context)
        {
            return context == EncyclopediaSceneContext.InGame;
        }

        private void RefreshEntries()
        {
            // CloseContent nulls all three, so refresh callbacks that arrive after closing do
            // nothing.
            if (_dataSource is null || _filterController is null
                || _gridController is null)
            {
                return;
            }

            // Filter returns nothing for an empty selection, so deselecting every tag empties the
            // grid and shows the nothing-to-display object.
            IReadOnlyList<ItemEncyclopediaEntry> matchingEntries =
                _dataSource.Filter(_filterController.SelectedTagIDs);
            _gridController.SetEntries(matchingEntries);
            _nothingToDisplay.SetActive(matchingEntries.Count == 0);
        }

        /// <summary>
        /// The subscription is disposed first, so no runtime change can trigger a refresh against a
        /// grid that is being disposed.
        /// </summary>
        private void CloseContent()
        {
            _runtimeSubscription?.Dispose();
            _runtimeSubscription = null;
            _gridController?.Dispose();
            _gridController = null;
            _filterController?.Dispose();
            _filterController = null;
            _dataSource = null;
        }

        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
