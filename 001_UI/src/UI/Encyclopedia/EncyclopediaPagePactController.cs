/*
 * Runs the pact page of the encyclopedia, switching between a filtered, virtualized list of pacts
 * and an expanded view of one pact. Initialize must run once first. It wires the back buttons and
 * throws if a serialized dependency is missing. The first OpenAsync then lazily builds the data
 * source, the filter controller and the grid controller, which are reused on later opens until
 * ResetSession drops them. Following a link between pacts stores one return frame, which the back
 * action consumes. A shared gesture gate stops a repeated activation of the same pact from being
 * handled twice. ClosePage, ResetSession and OnDestroy tear the state down in increasing depth.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Pact;
using Sounds;
using UI.Interaction;
using UI.Perk;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Records where back navigation should return after a pact link is followed. It holds the
    /// substate and pact shown at that moment, the grid's selected pact ID and the grid's scroll
    /// position.
    /// </summary>
    public readonly struct EncyclopediaPactReturnFrame
    {
        public EncyclopediaPactReturnFrame(
            EncyclopediaPactPageSubstate sourceSubstate,
            string pactID,
            string listSelectionID,
            float scrollPosition)
        {
            SourceSubstate = sourceSubstate;
            PactID = pactID;
            ListSelectionID = listSelectionID;
            ScrollPosition = scrollPosition;
        }

        public EncyclopediaPactPageSubstate SourceSubstate { get; }
        public string PactID { get; }
        public string ListSelectionID { get; }
        public float ScrollPosition { get; }
    }

    /// <summary>
    /// Holds at most one return frame, and Capture overwrites any earlier frame. For links followed
    /// A to B to C, back from C restores B, and back again from B finds no frame and shows the
    /// list.
    /// </summary>
    public sealed class EncyclopediaPactNavigationHistory
    {
        private EncyclopediaPactReturnFrame? _frame;

        public bool HasFrame => _frame.HasValue;

        public void Capture(EncyclopediaPactReturnFrame frame)
        {
            _frame = frame;
        }

        /// <summary>
        /// Taking the frame clears it, so a second back after a restore no longer sees it.
        /// </summary>
        public bool TryTake(out EncyclopediaPactReturnFrame frame)
        {
            if (!_frame.HasValue)
            {
                frame = default;
                return false;
            }

            frame = _frame.Value;
            _frame = null;
            return true;
        }

        public void Clear() => _frame = null;
    }

    /// <summary>
    /// Rejects the same target when it arrives again within 0.18 s of unscaled time of its last
    /// acceptance. For example, "X" accepted at 10.00 causes "X" at 10.10 to be rejected (0.10 &lt;
    /// 0.18), while "X" at 10.20 or "Y" at 10.10 is accepted. Rejected calls do not move the
    /// window.
    /// </summary>
    public sealed class EncyclopediaDecisionGestureGate
    {
        private const double DuplicateWindowSeconds = 0.18;
        private string _lastTargetID;
        /// <summary>
        /// Starting at negative infinity makes the elapsed time infinite, so the time test cannot
        /// reject anything before the first acceptance.
        /// </summary>
        private double _lastAcceptedTime = double.NegativeInfinity;

        public bool TryAccept(string targetID, double unscaledTime)
        {
            // A null or empty target is never accepted and leaves the gate's state unchanged.
            if (string.IsNullOrEmpty(targetID)) return false;
            if (string.Equals(_lastTargetID, targetID, StringComparison.Ordinal)
                && unscaledTime - _lastAcceptedTime < DuplicateWindowSeconds)
            {
                return false;
            }

            _lastTargetID = targetID;
            _lastAcceptedTime = unscaledTime;
            return true;
        }

        public void Reset()
        {
            _lastTargetID = null;
            _lastAcceptedTime = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Activating the selected cell is allowed only while tips do not block input and the device is
    /// not a Pointer. In the Input System, mouse, pen and touchscreen all derive from Pointer.
    /// </summary>
    public static class EncyclopediaDecisionInputPolicy
    {
        public static bool CanActivateSelectedCell(InputDevice device)
            => !UI.Tips.TipsInputPolicy.IsBlocked && device is not Pointer;
    }

    public sealed class EncyclopediaPagePactController : MonoBehaviour
    {
        [SerializeField] private UIInputView _generationView;
        [SerializeField] private Button _pageBackButton;
        [SerializeField] private LocalizeStringEvent _pageBackLocalizer;
        [SerializeField] private GameObject _expandRoot;
        [SerializeField] private Button _expandBackButton;
        [SerializeField] private Button _expandFullscreenBackButton;
        [SerializeField] private LocalizeStringEvent _expandBackLocalizer;
        [SerializeField] private PactEncyclopediaExpandView _expandView;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private RectTransform _viewport;
        [SerializeField] private RectTransform _content;
        [SerializeField] private GridLayoutGroup _gridLayoutSource;
        [SerializeField] private GameObject _nothingToDisplay;
        [SerializeField] private PactThumbnailComponents _thumbnailTemplate;
        [SerializeField] private PactTextComponents _pactTextTemplate;
        [SerializeField] private RectTransform _patronButtonContainer;
        [SerializeField] private GridLayoutGroup _patronGridLayout;
        [SerializeField] private PerkPatronHotbarButtonBase _patronButtonTemplate;
        [SerializeField] private RectTransform _rarityToggleContainer;
        [SerializeField] private ToggleCell _rarityToggleTemplate;
        [SerializeField] private PactEncyclopediaInfoController _infoController;

        /// <summary>
        /// The history and the gate are shared by grid cell activation and link selection.
        /// ClosePage resets both.
        /// </summary>
        private readonly EncyclopediaPactNavigationHistory _history = new();
        private readonly EncyclopediaDecisionGestureGate _decisionGate = new();
        private System.Action _returnToIndex;
        private Action<EncyclopediaShellState> _stateChanged;
        /// <summary>
        /// The data source, grid and filters are null until the first successful OpenAsync, and
        /// they stay alive across ClosePage until ResetSession or OnDestroy.
        /// </summary>
        private PactEncyclopediaDataSource _dataSource;
        private PactVirtualizedGridController _grid;
        private PactEncyclopediaFilterController _filters;
        private bool _isInitialized;
        private bool _isPageOpen;

        /// <summary>
        /// Returns the back button graphic of the substate that is currently visible, judged by
        /// whether the expand root is active.
        /// </summary>
        public UnityEngine.UI.Graphic InputBodyGraphic
            => !_expandRoot.activeSelf ? _pageBackButton.targetGraphic : _expandBackButton.targetGraphic;
        public EncyclopediaPactPageSubstate Substate { get; private set; }
        public bool HasReturnFrame => _history.HasFrame;

        /// <summary>
        /// Each listener is removed before it is added, so calling this again does not register
        /// handlers twice. _isInitialized is set only at the end, so if validation throws,
        /// OpenAsync keeps returning Failed.
        /// </summary>
        public void Initialize(
            EncyclopediaSceneContext context,
            System.Action returnToIndex,
            Action<EncyclopediaShellState> stateChanged)
        {
            _returnToIndex = returnToIndex ?? throw new ArgumentNullException(nameof(returnToIndex));
            _stateChanged = stateChanged;
            ValidateDependencies();

            _pageBackButton.onClick.RemoveListener(HandlePageBack);
            _pageBackButton.onClick.AddListener(HandlePageBack);
            _expandBackButton.onClick.RemoveListener(HandleExpandBack);
            _expandBackButton.onClick.AddListener(HandleExpandBack);
            _expandFullscreenBackButton.onClick.RemoveListener(HandleExpandBack);
            _expandFullscreenBackButton.onClick.AddListener(HandleExpandBack);
            _pageBackLocalizer.StringReference.TableEntryReference = "BackToEncyclopedia";
            _pageBackLocalizer.RefreshString();
            _infoController.Initialize();
            _expandView.Initialize(HandleLinkHover, HandlePactLinkSelected);
            PrepareRuntimeInitialState();

            _expandRoot.SetActive(false);
            _isInitialized = true;
        }

        /// <summary>
        /// Templates are hidden so they never show as cells themselves. The fullscreen back graphic
        /// is made a raycast target so that clicks on it reach the button.
        /// </summary>
        private void PrepareRuntimeInitialState()
        {
            _thumbnailTemplate.gameObject.SetActive(false);
            _patronButtonTemplate.gameObject.SetActive(false);
            _rarityToggleTemplate.gameObject.SetActive(false);
            _nothingToDisplay.SetActive(false);
            if (_expandFullscreenBackButton.targetGraphic)
                _expandFullscreenBackButton.targetGraphic.raycastTarget = true;
        }

        /// <summary>
        /// Drops the controllers and the data source after closing, so the next OpenAsync creates
        /// everything again, starting with TryCreate.
        /// </summary>
        public void ResetSession()
        {
            ClosePage();
            _filters?.Dispose();
            _filters = null;
            _grid?.Dispose();
            _grid = null;
            _dataSource = null;
            _decisionGate.Reset();
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. A data source that fails to be
        /// created yields Failed, and one that is created is reused by later calls. Entries are
        /// rebuilt on every open, so current filter selections apply.
        /// </summary>
        public UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_isInitialized) return UniTask.FromResult(EncyclopediaOpenResult.Failed);
            if (_dataSource == null && !PactEncyclopediaDataSource.TryCreate(out _dataSource))
                return UniTask.FromResult(EncyclopediaOpenResult.Failed);

            EnsureRuntimeControllers();
            _isPageOpen = true;
            RebuildFilteredEntries();
            // A direct expand never calls ShowList. If no snapshot can be made for the ID, the
            // result is TargetNotFound, but the page stays marked open.
            if (request.TargetIntent == EncyclopediaTargetIntent.DirectExpand)
            {
                return TryShowExpand(request.TargetID, false)
                    ? UniTask.FromResult(EncyclopediaOpenResult.Succeeded)
                    : UniTask.FromResult(EncyclopediaOpenResult.TargetNotFound);
            }

            ShowList();
            // For list focus, an ID that is not in the filtered entries gives TargetNotFound after
            // the list is already shown.
            if (request.TargetIntent == EncyclopediaTargetIntent.ListFocus &&
                !_grid.TryFocusByID(request.TargetID))
            {
                return UniTask.FromResult(EncyclopediaOpenResult.TargetNotFound);
            }

            // When the list has entries but nothing is selected, the first entry is focused so
            // that keyboard and gamepad input has a target.
            if (_grid.Count > 0 && _grid.SelectedIndex < 0) _grid.FocusFirst();
            return UniTask.FromResult(EncyclopediaOpenResult.Succeeded);
        }

        /// <summary>
        /// Returns false only while the page is closed, so the caller can handle back itself. Every
        /// handled case plays the confirm sound. From Expand, back restores a pending frame or
        /// falls back to the list. From List, back goes to the index.
        /// </summary>
        public bool TryHandleBack()
        {
            if (!_isPageOpen) return false;
            UISoundPlayer.Instance?.PlayConfirmSE(true);
            if (Substate == EncyclopediaPactPageSubstate.Expand)
            {
                if (_history.TryTake(out EncyclopediaPactReturnFrame frame))
                    RestoreReturnFrame(frame);
                else ShowList();
                return true;
            }

            _returnToIndex();
            return true;
        }

        /// <summary>
        /// This is a no-op only when the controller is neither initialized nor open. The grid,
        /// filters and data source survive so that reopening is cheap, and Substate is reset to
        /// List.
        /// </summary>
        public void ClosePage()
        {
            if (!_isInitialized && !_isPageOpen) return;
            _isPageOpen = false;
            _history.Clear();
            _decisionGate.Reset();
            ClearPointerPresentation();
            _grid?.Clear();
            _expandView?.Clear();
            if (_expandRoot) _expandRoot.SetActive(false);
            Substate = EncyclopediaPactPageSubstate.List;
        }

        /// <summary>
        /// Filters are built before the grid because the grid receives _filters.FocusGehenna as a
        /// callback.
        /// </summary>
        private void EnsureRuntimeControllers()
        {
            _filters ??= new PactEncyclopediaFilterController(
                _generationView.GenerationOwner,
                _patronButtonContainer,
                _patronGridLayout,
                _patronButtonTemplate,
                _rarityToggleContainer,
                _rarityToggleTemplate,
                HandleFiltersChanged,
                FocusFirstPact);
            _grid ??= new PactVirtualizedGridController(
                _generationView.GenerationOwner,
                _scrollRect,
                _viewport,
                _content,
                _gridLayoutSource,
                _thumbnailTemplate,
                _pactTextTemplate,
                HandleCellActivated,
                _filters.FocusGehenna,
                HandleLinkHover,
                HandlePactLinkSelected);
        }

        /// <summary>
        /// The selected pact ID is read before SetEntries and passed along with the new entries. It
        /// is null on the first build, because the grid does not exist yet. An empty result shows
        /// the placeholder, and filter navigation is refreshed last.
        /// </summary>
        private void RebuildFilteredEntries()
        {
            ClearPointerPresentation();
            string previousSelection = _grid?.SelectedPactID;
            IReadOnlyList<PactEncyclopediaEntry> entries = _dataSource.Filter(
                _filters.SelectedPatrons,
                _filters.SelectedRarities);
            _grid.SetEntries(entries, CreateSnapshot, previousSelection);
            _nothingToDisplay.SetActive(entries.Count == 0);
            if (entries.Count == 0) ClearPointerPresentation();
            _filters.RefreshNavigation();
        }

        /// <summary>
        /// Serves as the snapshot factory given to the grid, and returns null when the data source
        /// cannot build a snapshot for the ID.
        /// </summary>
        private PactDisplaySnapshot CreateSnapshot(string pactID)
        {
            return _dataSource.TryCreateCatalogSnapshot(pactID, out PactDisplaySnapshot snapshot)
                ? snapshot
                : null;
        }

        /// <summary>
        /// Filter changes reach the grid only while the page is open and showing the list. A change
        /// made while the expand view is shown is not applied by this handler.
        /// </summary>
        private void HandleFiltersChanged()
        {
            if (_isPageOpen && Substate == EncyclopediaPactPageSubstate.List) RebuildFilteredEntries();
        }

        private bool FocusFirstPact() => _grid?.FocusFirst() ?? false;

        /// <summary>
        /// While the page is closed, the popup is cleared at once instead of being asked to hide. A
        /// null reference means the pointer left a link.
        /// </summary>
        private void HandleLinkHover(PactInfoReference? reference, Vector2 cursorPosition)
        {
            if (!_isPageOpen)
            {
                _infoController.Clear();
                return;
            }
            if (reference.HasValue) _infoController.Show(reference.Value, cursorPosition);
            else _infoController.RequestHide();
        }

        /// <summary>
        /// Passing through the gate means a double activation of the same cell within 0.18 s opens
        /// it once. No return frame is created here.
        /// </summary>
        private void HandleCellActivated(int index)
        {
            string pactID = _grid.GetPactID(index);
            if (!_decisionGate.TryAccept(pactID, Time.unscaledTimeAsDouble)) return;
            TryShowExpand(pactID, false);
        }

        /// <summary>
        /// The frame is captured before the target is shown, recording the current substate, the
        /// source pact, the grid selection and the scroll. For example, following a link from the
        /// expanded pact A to B stores (Expand, A, selection, scroll), and back from B reopens A.
        /// If the target cannot be shown, the frame is dropped so that back does not return to a
        /// page that never changed.
        /// </summary>
        private void HandlePactLinkSelected(string sourcePactID, string targetPactID)
        {
            if (!_decisionGate.TryAccept(targetPactID, Time.unscaledTimeAsDouble)) return;
            var frame = new EncyclopediaPactReturnFrame(
                Substate,
                sourcePactID,
                _grid.SelectedPactID,
                _grid.CaptureScroll());
            _history.Capture(frame);
            if (!TryShowExpand(targetPactID, true)) _history.Clear();
        }

        /// <summary>
        /// Returns false with nothing changed when no snapshot exists. The back label reads
        /// "BackOne" when a frame is pending or was just captured, and "BackToList" otherwise. The
        /// back button is selected so that keyboard and gamepad focus lands on it.
        /// </summary>
        private bool TryShowExpand(string pactID, bool createReturnFrame)
        {
            if (!_dataSource.TryCreateCatalogSnapshot(pactID, out PactDisplaySnapshot snapshot))
                return false;

            ClearPointerPresentation();
            _expandRoot.SetActive(true);
            _expandView.ApplySnapshot(snapshot);
            Substate = EncyclopediaPactPageSubstate.Expand;
            _expandBackLocalizer.StringReference.TableEntryReference =
                createReturnFrame || _history.HasFrame ? "BackOne" : "BackToList";
            _expandBackLocalizer.RefreshString();
            UISoundPlayer.Instance?.PlayConfirmSE(true);
            _expandBackButton.Select();
            return true;
        }

        /// <summary>
        /// Refocuses the previous selection. An unselected index of -1 becomes 0 through Mathf.Max.
        /// With an empty grid, focus moves to the filters and the popup is cleared.
        /// </summary>
        private void ShowList()
        {
            ClearPointerPresentation();
            Substate = EncyclopediaPactPageSubstate.List;
            _expandView?.Clear();
            _expandRoot.SetActive(false);
            if (_grid.Count > 0)
            {
                _grid.FocusIndex(Mathf.Max(0, _grid.SelectedIndex));
                return;
            }

            _infoController.Clear();
            _filters.FocusGehenna();
        }

        private void ClearPointerPresentation() => _infoController?.Clear();

        /// <summary>
        /// Scroll is restored before the selection is focused, and a blank selection ID is skipped.
        /// The frame has already been taken, so a reopened source pact shows "BackToList". If the
        /// source was the list, or its snapshot fails, the list is shown.
        /// </summary>
        private void RestoreReturnFrame(EncyclopediaPactReturnFrame frame)
        {
            _grid.RestoreScroll(frame.ScrollPosition);
            if (!string.IsNullOrWhiteSpace(frame.ListSelectionID))
                _grid.TryFocusByID(frame.ListSelectionID);

            if (frame.SourceSubstate == EncyclopediaPactPageSubstate.Expand &&
                TryShowExpand(frame.PactID, false))
            {
                return;
            }

            ShowList();
        }

        /// <summary>
        /// In List, this goes straight to the index without the confirm sound that TryHandleBack
        /// plays. In Expand, it behaves like the expand back buttons.
        /// </summary>
        private void HandlePageBack()
        {
            if (Substate == EncyclopediaPactPageSubstate.List) _returnToIndex();
            else TryHandleBack();
        }

        private void HandleExpandBack() => TryHandleBack();

        /// <summary>
        /// Besides checking assignment, this requires the expand view and the info controller to
        /// report themselves configured.
        /// </summary>
        private void ValidateDependencies()
        {
            if (!_pageBackButton || !_pageBackLocalizer || !_expandRoot || !_expandBackButton ||
                !_expandFullscreenBackButton || !_expandBackLocalizer || !_expandView ||
                !_expandView.IsConfigured || !_scrollRect || !_viewport || !_content ||
                !_gridLayoutSource || !_nothingToDisplay || !_thumbnailTemplate ||
                !_pactTextTemplate || !_patronButtonContainer || !_patronGridLayout ||
                !_patronButtonTemplate || !_rarityToggleContainer || !_rarityToggleTemplate ||
                !_infoController || !_infoController.IsConfigured)
            {
                throw new InvalidOperationException(
                    "EncyclopediaPagePactController dependencies are not assigned.");
            }
        }

        /// <summary>
        /// The listener removals are guarded because Unity objects destroyed before this one
        /// compare as false.
        /// </summary>
        private void OnDestroy()
        {
            ClosePage();
            _filters?.Dispose();
            _grid?.Dispose();
            if (_pageBackButton) _pageBackButton.onClick.RemoveListener(HandlePageBack);
            if (_expandBackButton) _expandBackButton.onClick.RemoveListener(HandleExpandBack);
            if (_expandFullscreenBackButton)
                _expandFullscreenBackButton.onClick.RemoveListener(HandleExpandBack);
        }
    }
}
