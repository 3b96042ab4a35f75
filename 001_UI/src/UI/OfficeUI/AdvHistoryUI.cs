/*
 * Lists the ADV episodes of the current patron in a two-column grid of pooled AdvEpisodeCell rows
 * and plays the chosen one. InitializeAsync must run first: it binds move and confirm actions, the
 * back button, the patron hotbar and the locked/unlocked toggles, then builds the list once and
 * closes. SetAdvContext supplies the runtime service whose Changed event calls Refresh, and
 * Refresh does nothing until initialization has finished. Each refresh filters states by the two
 * toggles, fills cells in order, rebuilds the selectable list and clamps the cursor into it. Open
 * and Close pair visibility with cancel-router activity and cancel-input registration, and
 * playback suspends input until its completion callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Adventure;
using Adventure.Engine;
using Adventure.EpisodeManagement;
using BaseSystem;
using UI.Perks;
using Utility;
using Cysharp.Threading.Tasks;
using Input;
using Input.PlayerAction;
using UI.Interaction;
using UI.ViewWithCells;
using Utility.Localization;
using TMPro;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UI.OfficeUI
{
    /// <summary>
    /// Office ADV episode browser.
    /// </summary>
    public sealed class AdvHistoryUI : MonoBehaviour, IOfficeAdvContextReceiver, IOfficeCancelSubActionTarget
    {
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private LayoutGroup _layoutGroup;
        [SerializeField] private ContentSizeFitter _contentSizeFitter;
        private object _inputContext;
        /// <summary>
        /// Hidden during initialization; rows are cloned from it under the layout group.
        /// </summary>
        [SerializeField, UIInputCellTemplate] private AdvEpisodeCell _cellTemplate;
        [SerializeField] private Button _buttonBack;
        [SerializeField] private PerkPatronHotbarController _patronHotbar;
        [SerializeField] private TextMeshProUGUI _tmpNothingToDisplay;
        [SerializeField] private ToggleCell _toggleLocked;
        [SerializeField] private ToggleCell _toggleUnlocked;
        [SerializeField] private Patron _initialPatron = Patron.Gehenna;
        /// <summary>
        /// Pool of created rows; it only grows, and after a refresh its first entries hold the
        /// visible states in order.
        /// </summary>
        private readonly List<AdvEpisodeCell> _cells = new();
        /// <summary>
        /// Visible rows whose CanSelect is true, in display order; _currentIndex points into this
        /// list, and -1 means nothing is selected.
        /// </summary>
        private readonly List<AdvEpisodeCell> _selectableCells = new();
        private OfficeAdvContext _advContext;
        private ZalraliaAdvEngineController _advEngineController;
        private AdvEpisodePreviewProvider _previewProvider;
        private OfficeAdvPresentation _advPresentation;
        private Patron _currentPatron;
        private int _currentIndex = -1;
        private bool _showLocked = true;
        private bool _showUnlocked = true;
        private IDisposable _cancelTarget;
        /// <summary>
        /// Makes RegisterInput idempotent and gates the predicates handed to cells and to the
        /// cancel input.
        /// </summary>
        private bool _isInputRegistered;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private bool _initialized;

        public event Action<Patron> PatronChanged;
        public Patron CurrentPatron => _currentPatron;

        public async UniTask InitializeAsync(
            ZalraliaAdvEngineController advEngineController,
            OfficeAdvPresentation presentation,
            OfficeCancelSubActionRouter cancelSubActionRouter,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _advEngineController = advEngineController;
            _previewProvider = new AdvEpisodePreviewProvider(_advEngineController);
            _advPresentation = presentation;
            _cancelSubActionRouter = cancelSubActionRouter;
            ResolveReferences();
            if (!_inputView || _inputView.Router == null || !_inputView.SelectionTarget)
                throw new InvalidOperationException("ADV history input view is missing.");
            var actionTarget = _inputView.SelectionTarget;
            // The generated actions respond only while input is registered and some row is
            // selected.
            actionTarget.InitializeGenerated(_inputView.Router, this, () => _isInputRegistered && _currentIndex >= 0);
            actionTarget.Bind(GameActions.SelectBackAction, UIOperationPhase.Performed, _ => { MoveIndex(-1); return UIOperationResult.Executed; });
            actionTarget.Bind(GameActions.SelectNextAction, UIOperationPhase.Performed, _ => { MoveIndex(1); return UIOperationResult.Executed; });
            actionTarget.Bind(GameActions.ConfirmAction, UIOperationPhase.Performed, _ => { OnConfirm(default); return UIOperationResult.Executed; });

            if (_cellTemplate) _cellTemplate.gameObject.SetActive(false);
            // Removing before adding keeps a repeated initialization from doubling the Close
            // handler.
            _buttonBack?.onClick.RemoveListener(Close);
            _buttonBack?.onClick.AddListener(Close);
            _currentPatron = _initialPatron;
            _patronHotbar?.Initialize(SelectPatron);
            _toggleLocked?.Initialize(true, LocalizedTextGetter.GetMessageData("Locked"), SetShowLocked);
            _toggleUnlocked?.Initialize(true, LocalizedTextGetter.GetMessageData("Unlocked"), SetShowUnlocked);
            _initialized = true;
            // The first build happens while still hidden, and Close then leaves the browser closed
            // until Open.
            await RefreshAsync(ct);
            Close();
        }

        public void SetAdvContext(OfficeAdvContext context)
        {
            // The old context is unsubscribed first, so a context change never triggers two
            // refreshes per Changed event.
            if (_advContext?.RuntimeService != null) _advContext.RuntimeService.Changed -= Refresh;
            _advContext = context ?? throw new ArgumentNullException(nameof(context));
            _advContext.RuntimeService.Changed += Refresh;
        }

        public void Open(Patron patron)
        {
            gameObject.SetActive(true);
            _cancelSubActionRouter?.SetActive(this, true);
            RegisterInput(true);
            // SelectPatron resets the cursor and refreshes, so opening always starts at the first
            // selectable row.
            SelectPatron(patron);
        }

        public void Close()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
            gameObject.SetActive(false);
        }

        public void SelectPatron(Patron patron)
        {
            bool changed = _currentPatron != patron;
            _currentPatron = patron;
            // After the refresh clamp, -1 becomes 0 when any row is selectable.
            _currentIndex = -1;
            _patronHotbar?.Select(patron);
            Refresh();
            // The event fires only for a real change; selecting the current patron again just
            // refreshes.
            if (changed) PatronChanged?.Invoke(patron);
        }

        public void SetShowLocked(bool show) { _showLocked = show; Refresh(); }
        public void SetShowUnlocked(bool show) { _showUnlocked = show; Refresh(); }

        public void Refresh()
        {
            if (!_initialized) return;
            // Fire-and-forget; callers do not wait for the rebuild.
            RefreshAsync().Forget();
        }

        public UniTask RefreshAsync() => RefreshAsync(this.GetCancellationTokenOnDestroy());

        private async UniTask RefreshAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            ResolveReferences();
            // Without a context the list is empty, so every row is hidden and the
            // nothing-to-display text is shown.
            var states = _advContext?.RuntimeService.GetByPatron(_currentPatron) ?? Array.Empty<AdvEpisodeRuntimeState>();
            EnsureCells(states.Count);
            // If the pool could not grow to cover every state, the refresh stops and leaves the
            // rows unchanged.
            if (_cells.Count < states.Count) return;
            _selectableCells.Clear();
            int used = 0;
            for (int i = 0; i < states.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var state = states[i];
                // A state is shown when the toggle matching its lock status is on; with both
                // toggles off, no row is shown.
                if (!(state.IsUnlocked ? _showUnlocked : _showLocked)) continue;
                // Visible rows are packed from the start of the pool, so used ends up as the
                // visible count.
                var cell = _cells[used++];
                cell.gameObject.SetActive(true);
                // Locked episodes get a default preview and never query the provider.
                var preview = state.IsUnlocked && _previewProvider != null
                    ? _previewProvider.GetPreview(state.Definition)
                    : default;
                cell.SetEpisode(state, preview);
                // Input is re-initialized on every refresh so the click handler refers to this row
                // with its new state.
                cell.InitializeInput(_inputView, -1, () => _isInputRegistered, () => HandleCellClicked(cell));
                if (cell.CanSelect) _selectableCells.Add(cell);
            }
            // Surplus pooled rows are hidden rather than destroyed.
            for (int i = used; i < _cells.Count; i++) _cells[i].gameObject.SetActive(false);
            if (_tmpNothingToDisplay) _tmpNothingToDisplay.gameObject.SetActive(used == 0);
            // With 3 selectable rows, an index of 5 becomes 2 and -1 becomes 0; with none, it
            // becomes -1.
            _currentIndex = _selectableCells.Count > 0 ? Mathf.Clamp(_currentIndex, 0, _selectableCells.Count - 1) : -1;
            SyncSelection();
            _patronHotbar?.RefreshUI();
            await UniTask.CompletedTask;
        }

        private void HandleCellClicked(AdvEpisodeCell cell)
        {
            SelectCell(cell);
            TryPlayCell(cell);
        }

        private void SelectCell(AdvEpisodeCell cell)
        {
            // Locked rows are not in the selectable list, so clicking one leaves the cursor where
            // it was.
            int index = _selectableCells.IndexOf(cell);
            if (index < 0) return;
            _currentIndex = index;
            SyncSelection();
        }

        private void TryPlayCell(AdvEpisodeCell cell)
        {
            if (cell == null || !cell.CanSelect) return;
            var state = cell.State;
            // Play reports whether playback started; its completion callback refreshes and
            // registers input again only if the browser is still shown.
            bool started = AdvEpisodePlaybackRunner.Play(_advEngineController, _advContext,
                state.Definition, _advPresentation, this.GetCancellationTokenOnDestroy(), () =>
                {
                    Refresh();
                    if (gameObject.activeInHierarchy)
                        RegisterInput(true);
                });
            if (!started) return;
            // Input and cancel handling stay off while the episode plays.
            RegisterInput(false);
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        private void EnsureCells(int count)
        {
            // Without a template or layout the pool cannot grow, which the refresh guard then
            // detects.
            if (!_cellTemplate || !_layoutGroup) return;
            while (_cells.Count < count)
            {
                var cell = CellCreator.CreateSelectableCell(_inputView, _cellTemplate, _layoutGroup.transform,
                    -1, () => _isInputRegistered, HandleCellClicked);
                cell.gameObject.SetActive(true);
                _cells.Add(cell);
            }
        }

        private void RegisterInput(bool canInput)
        {
            // Repeated calls with the same value do nothing, so the cancel registration is never
            // duplicated or disposed twice.
            if (canInput == _isInputRegistered) return;
            _isInputRegistered = canInput;
            var input = PlayerActionMap.Instance;
            if (canInput)
            {
                // Cancel closes the browser at the window layer; the final predicate is true when
                // opensMenu is false or no cancel router was supplied.
                _cancelTarget = PlayerActionMap.Instance.CancelInput.Register(
                    transform, () => _isInputRegistered,
                    () => OnCancel(default), CancelTargetLayer.Window,
                    opensMenu => !opensMenu || _cancelSubActionRouter == null);
            }
            else
            {
                _cancelTarget?.Dispose();
                _cancelTarget = null;
            }
        }

        private void OnSelectLeft(InputAction.CallbackContext _) => MoveIndex(-1);
        private void OnSelectRight(InputAction.CallbackContext _) => MoveIndex(1);
        private void OnCancel(InputAction.CallbackContext _) => Close();
        void IOfficeCancelSubActionTarget.HandleCancelSubAction() => Close();

        private void MoveIndex(int delta)
        {
            if (_selectableCells.Count <= 0) return;
            // Wraps around the list: with 4 rows, index 0 and delta -1 give (0 - 1 + 4) % 4 = 3.
            _currentIndex = (_currentIndex + delta + _selectableCells.Count) % _selectableCells.Count;
            SyncSelection();
            Sounds.UISoundPlayer.Instance?.PlayCursorSE(delta > 0);
        }

        private void SyncSelection()
        {
            // Every pooled row is cleared first so only the current row keeps its highlight.
            foreach (var cell in _cells) cell.HandleSelectedEffect(false);
            if (_currentIndex < 0 || _currentIndex >= _selectableCells.Count) return;
            _selectableCells[_currentIndex].HandleSelectedEffect(true);
            if (_inputView && _inputView.Router != null)
            {
                var graphic = _selectableCells[_currentIndex].InputGraphic;
                // Points the input surface at the selected row's graphic, so router input targets
                // that row.
                _inputView.SelectionTarget.SetGeneratedSurface(graphic, graphic.canvas, _inputView.Raycaster);
                // A fresh context object is set on every selection change.
                _inputContext = new object();
                _inputView.SelectionTarget.SetOperationContext(_inputContext);
            }
        }

        private void OnConfirm(InputAction.CallbackContext _)
        {
            if (_currentIndex < 0 || _currentIndex >= _selectableCells.Count) return;
            TryPlayCell(_selectableCells[_currentIndex]);
        }

        private void ResolveReferences()
        {
            // Every listed reference must be assigned in the scene, because nothing is looked up
            // at runtime here.
            if (!_buttonBack || !_patronHotbar || !_tmpNothingToDisplay || !_cellTemplate || !_layoutGroup || !_contentSizeFitter || !_toggleLocked || !_toggleUnlocked)
                throw new InvalidOperationException("ADV history dependencies must be authored.");
            // Forces a two-column, row-first grid whatever the authored grid settings are.
            if (_layoutGroup is GridLayoutGroup grid)
            {
                grid.startAxis = GridLayoutGroup.Axis.Horizontal;
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 2;
            }
            _contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The content grows vertically to fit all rows, while its width stays as authored.
            _contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private void OnDisable()
        {
            // Close deactivates the object, so this also runs then, and repeating the release is
            // harmless.
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
        }
        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
            if (_buttonBack) _buttonBack.onClick.RemoveListener(Close);
            if (_advContext?.RuntimeService != null) _advContext.RuntimeService.Changed -= Refresh;
        }
    }
}
