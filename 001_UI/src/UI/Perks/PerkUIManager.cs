/*
 * Shows the current patron's perks as cells in a horizontal scroll view, filtered by the locked
 * and unlocked toggles, and lets confirm flip a perk's enabled flag in save data. InitializeAsync
 * fills missing references, wires the back button, hotbar and toggles, awaits a first refresh and
 * then closes the window. Open and Close register or release input and the cancel router entry.
 * Refreshes run asynchronously and are versioned: each request bumps a counter, and any refresh
 * that finds a newer one after awaiting sprite loads stops before touching cells. Cells are pooled
 * and reused and are not destroyed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using Sounds;
using UI.OfficeUI;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using TMPro;
using Unlocks.Perks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.SaveData;

namespace UI.Perks
{
    public sealed class PerkUIManager : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        [SerializeField]
        private Patron _initialPatron = Patron.Gehenna;
        [SerializeField]
        private HorizontalSelectionScrollView _selectionScrollView;
        [SerializeField]
        private PerkCellComponents _cellTemplate;
        /// <summary>
        /// Keeps a value serialized under the older field name.
        /// </summary>
        [FormerlySerializedAs("_backToDealButton")]
        [SerializeField]
        private Button _buttonBack;
        [SerializeField]
        private PerkPatronHotbarController _patronHotbar;
        [SerializeField]
        private TextMeshProUGUI _tmpNothingToDisplay;
        [SerializeField]
        private ToggleCell _toggleLocked;
        [SerializeField]
        private ToggleCell _toggleUnlocked;

        /// <summary>
        /// Pool grown by EnsureCells and reused on every refresh; cell i is bound to perks[i].
        /// </summary>
        private readonly List<PerkCellComponents> _cells = new List<PerkCellComponents>();
        /// <summary>
        /// Visible, navigable cells in perk order; this is the list handed to the scroll view.
        /// </summary>
        private readonly List<PerkCellComponents> _navigationCells = new List<PerkCellComponents>();
        private Patron _currentPatron;
        private bool _showLocked = true;
        private bool _showUnlocked = true;
        /// <summary>
        /// Each refresh takes the incremented value and rebinds cells only if it is still current.
        /// For example, a toggle flipped while sprites load starts refresh 2, so refresh 1 returns
        /// without binding.
        /// </summary>
        private int _refreshRequestVersion;
        private IDisposable _cancelTarget;
        /// <summary>
        /// Lets RegisterInput skip duplicate registration and duplicate disposal.
        /// </summary>
        private bool _isInputRegistered;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;

        public Patron CurrentPatron => _currentPatron;
        public event Action<Patron> PatronChanged;

        public async UniTask InitializeAsync(CancellationToken ct, OfficeCancelSubActionRouter cancelSubActionRouter = null)
        {
            ct.ThrowIfCancellationRequested();
            _cancelSubActionRouter = cancelSubActionRouter;
            ResolveReferences();

            if (_cellTemplate)
            {
                _cellTemplate.gameObject.SetActive(false);
            }

            // Removing first leaves a single listener when InitializeAsync runs more than once.
            _buttonBack?.onClick.RemoveListener(Close);
            _buttonBack?.onClick.AddListener(Close);
            _currentPatron = _initialPatron;
            // The hotbar gets this manager, so hotbar clicks come back into SelectPatron.
            _patronHotbar?.Initialize(this);
            _toggleLocked?.Initialize(true, LocalizedTextGetter.GetMessageData("Locked"), SetShowLocked);
            _toggleUnlocked?.Initialize(true, LocalizedTextGetter.GetMessageData("Unlocked"), SetShowUnlocked);
            // The first refresh uses the caller's token and keeps the scroll selection; the window
            // is then hidden until Open.
            await RefreshAsync(ct);
            Close();
        }

        private void OnDisable()
        {
            // OnDisable and OnDestroy release the router entry and input as Close does, so
            // deactivation by other means leaves no registrations behind.
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
        }

        public void Open(Patron patron)
        {
            gameObject.SetActive(true);
            _cancelSubActionRouter?.SetActive(this, true);
            RegisterInput(true);
            // Reopening with the current patron refreshes without resetting the scroll selection.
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
            // Decides both whether the scroll selection resets and whether PatronChanged fires.
            // _currentPatron changes even if the hotbar rejects the patron.
            bool changed = _currentPatron != patron;
            _currentPatron = patron;
            _patronHotbar?.Select(patron);
            // Fire-and-forget; the refresh is cancelled when this object is destroyed.
            RefreshAsync(changed).Forget();

            if (changed)
            {
                PatronChanged?.Invoke(patron);
            }
        }

        public void SetShowLocked(bool show)
        {
            // An unchanged value triggers no refresh.
            if (_showLocked == show)
            {
                return;
            }

            _showLocked = show;
            RefreshAsync(true).Forget();
        }

        public void SetShowUnlocked(bool show)
        {
            if (_showUnlocked == show)
            {
                return;
            }

            _showUnlocked = show;
            RefreshAsync(true).Forget();
        }

        public void Refresh()
        {
            RefreshAsync().Forget();
        }

        /// <summary>
        /// Keeps the current scroll selection and is cancelled on destroy.
        /// </summary>
        public UniTask RefreshAsync()
        {
            return RefreshAsync(this.GetCancellationTokenOnDestroy());
        }

        private async UniTask RefreshAsync(CancellationToken ct)
        {
            await RefreshAsync(false, ct);
        }

        private async UniTask RefreshAsync(bool resetSelection)
        {
            await RefreshAsync(resetSelection, this.GetCancellationTokenOnDestroy());
        }

        private async UniTask RefreshAsync(bool resetSelection, CancellationToken ct)
        {
            // The patron and filters are captured here; later changes start their own refresh,
            // which supersedes this one through the version.
            ct.ThrowIfCancellationRequested();
            ResolveReferences();
            int requestVersion = ++_refreshRequestVersion;
            Patron patron = _currentPatron;
            bool showLocked = _showLocked;
            bool showUnlocked = _showUnlocked;

            if (resetSelection)
            {
                // On reset the scroll view is emptied before the awaits, so it holds no stale
                // cells while sprites load.
                _selectionScrollView?.SetCells(Array.Empty<PerkCellComponents>(), true);
            }

            IReadOnlyList<PerkProperty> perks = PerkVisibilityService.GetCurrencyVisiblePerks(patron);
            bool[] shouldDisplay = new bool[perks.Count];

            for (int perkIndex = 0; perkIndex < perks.Count; perkIndex++)
            {
                PerkProperty perk = perks[perkIndex];
                // For example, with showLocked false and showUnlocked true, only unlocked perks
                // are displayed and only their sprites are loaded.
                shouldDisplay[perkIndex] = perk.IsUnlocked ? showUnlocked : showLocked;
                if (!shouldDisplay[perkIndex])
                {
                    continue;
                }

                await perk.LoadSpriteAsync(ct);
                ct.ThrowIfCancellationRequested();
                // !this is Unity's destroyed-object check; the refresh stops if the object is gone
                // or a newer request began during the await.
                if (!this || requestVersion != _refreshRequestVersion)
                {
                    return;
                }
            }

            // Last version check before any cell is touched.
            if (requestVersion != _refreshRequestVersion)
            {
                return;
            }

            // If the template or scroll content is missing the pool does not grow, and perks
            // beyond _cells.Count get no cell.
            EnsureCells(perks.Count);
            _navigationCells.Clear();
            int perkCount = 0;
            for (int cellIndex = 0; cellIndex < _cells.Count; cellIndex++)
            {
                if (cellIndex >= perks.Count)
                {
                    // Surplus cells from an earlier, longer list are hidden.
                    _cells[cellIndex].gameObject.SetActive(false);
                    continue;
                }

                PerkProperty perk = perks[cellIndex];
                PerkCellComponents cell = _cells[cellIndex];
                // Every cell starts hidden, so binding happens on an inactive object.
                cell.gameObject.SetActive(false);

                if (!shouldDisplay[cellIndex])
                {
                    continue;
                }

                // Counts displayed perks even when the cell cannot navigate and stays hidden, so
                // the empty message depends only on the filters.
                perkCount++;
                cell.BindPerkWhileHidden(perk);
                if (cell.CanNavigate)
                {
                    // Captures this iteration's cell, so each action selects its own cell.
                    cell.AssignAction(() => SelectCell(cell));
                    cell.gameObject.SetActive(true);
                    _navigationCells.Add(cell);
                }
            }

            if (_tmpNothingToDisplay)
            {
                _tmpNothingToDisplay.gameObject.SetActive(perkCount == 0);
            }

            // Ends by re-evaluating hotbar availability and highlight.
            _selectionScrollView?.SetCells(_navigationCells, resetSelection);
            _patronHotbar?.RefreshUI();
        }

        private void EnsureCells(int count)
        {
            if (!_cellTemplate || !_selectionScrollView || !_selectionScrollView.Content)
            {
                return;
            }

            while (_cells.Count < count)
            {
                PerkCellComponents cell = UIInputFactory.Create(_selectionScrollView.GenerationOwner, _cellTemplate, _selectionScrollView.Content, false);
                cell.gameObject.SetActive(false);
                _cells.Add(cell);
            }
        }

        private void RegisterInput(bool canInput)
        {
            // Navigation is set on every call, even when the registration state is unchanged.
            _selectionScrollView?.SetNavigationEnabled(canInput);

            if (canInput == _isInputRegistered)
            {
                return;
            }

            _isInputRegistered = canInput;
            _ = PlayerActionMap.Instance;

            if (canInput)
            {
                // Confirm is offered only when the current cell can change its enabled state;
                // OnConfirm checks the same condition again.
                _selectionScrollView?.SetConfirmCommand(() => OnConfirm(default), () => GetCurrentCell()?.CanChangeEnabled ?? false);
                // The last argument returns true unless opensMenu is true and a cancel sub-action
                // router is set.
                _cancelTarget = PlayerActionMap.Instance.CancelInput.Register(transform, () => true, () => OnCancel(default), CancelTargetLayer.Window, opensMenu => !opensMenu || _cancelSubActionRouter == null);
            }
            else
            {
                _selectionScrollView?.SetConfirmCommand(null, null);
                // Disposing the handle removes the cancel registration.
                _cancelTarget?.Dispose();
                _cancelTarget = null;
            }
        }

        private void OnCancel(InputAction.CallbackContext _)
        {
            Close();
        }

        /// <summary>
        /// A cancel routed through the sub-action router closes the window just as cancel input
        /// does.
        /// </summary>
        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            Close();
        }

        private void SelectCell(PerkCellComponents cell)
        {
            _selectionScrollView?.Select(cell);
        }

        private void OnConfirm(InputAction.CallbackContext _)
        {
            PerkCellComponents cell = GetCurrentCell();
            if (cell == null || !cell.CanChangeEnabled)
            {
                return;
            }

            PerkProperty perk = cell.Perk;
            // Flips the stored flag, for example true becomes false, and then RefreshState redraws
            // the cell.
            bool isEnabled = ZalraliaSaveDataAccessor.IsPerkEnabled(perk.PerkID);
            ZalraliaSaveDataAccessor.SetPerkEnabled(perk.PerkID, !isEnabled);
            cell.RefreshState();
            UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        private void ResolveReferences()
        {
            // Only fields that are still unset are filled, by searching children (inactive ones
            // too) for matching names.
            if (!_buttonBack)
            {
                _buttonBack = GetComponentsInChildren<Button>(true).FirstOrDefault(button => button.name is "ButtonBack" or "ButtonClose");
            }

            if (!_patronHotbar)
            {
                _patronHotbar = GetComponentInChildren<PerkPatronHotbarController>(true);
            }

            if (!_tmpNothingToDisplay)
            {
                _tmpNothingToDisplay = GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(tmp => tmp.name == "TMPNothingToDisplay");
            }

            if (!_cellTemplate)
            {
                _cellTemplate = GetComponentsInChildren<PerkCellComponents>(true).FirstOrDefault(cell => cell.name.IndexOf("PerkCell", StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!_toggleLocked || !_toggleUnlocked)
            {
                ToggleCell[] toggles = GetComponentsInChildren<ToggleCell>(true);
                // Unlocked is matched first because "Unlocked" also contains "Locked" when case is
                // ignored; the Locked search then skips the toggle already taken.
                _toggleUnlocked = _toggleUnlocked ? _toggleUnlocked : toggles.FirstOrDefault(toggle => NameContains(toggle, "Unlocked"));
                _toggleLocked = _toggleLocked ? _toggleLocked : toggles.FirstOrDefault(toggle => toggle != _toggleUnlocked && NameContains(toggle, "Locked"));
                // Falls back to position: the first toggle becomes Locked and the second becomes
                // Unlocked.
                if (!_toggleLocked && toggles.Length > 0)
                {
                    _toggleLocked = toggles[0];
                }

                if (!_toggleUnlocked && toggles.Length > 1)
                {
                    _toggleUnlocked = toggles[1];
                }
            }
        }

        private static bool NameContains(ToggleCell toggle, string value)
        {
            // A null or destroyed toggle yields false.
            return toggle && toggle.name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private PerkCellComponents GetCurrentCell()
        {
            // Returns null when there is no scroll view or the current cell is not a
            // PerkCellComponents.
            return _selectionScrollView?.CurrentCell as PerkCellComponents;
        }
    }
}
