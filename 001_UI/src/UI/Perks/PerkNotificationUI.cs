/*
 * Shows a notification window that lists newly unlocked perks and, on a second page, the next
 * perks. ShowAsync filters the input lists and binds one cell per perk through RefreshAsync while
 * the canvas is transparent. It then makes the window visible, records the shown perks as
 * discovered, plays the unlock reveal on every unlocked cell, enables input, and waits until the
 * window is closed. Each open and close bumps _openVersion, and the version and _isOpen are
 * checked after each await, so a Close or a newer ShowAsync makes stale work stop without touching
 * the window. Cancel and the Next button move from the unlocked page to the next page, and Back or
 * a further cancel closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using DG.Tweening;
using Sounds;
using TMPro;
using UI.OfficeUI;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;
using Unlocks.Perks;
using Utility.Localization;
using Utility.SaveData;

namespace UI.Perks
{
    public sealed class PerkNotificationUI : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        [SerializeField]
        private CanvasGroup _canvasGroup;
        [SerializeField]
        private HorizontalSelectionScrollView _selectionScrollView;
        [SerializeField]
        private TextMeshProUGUI _headerTMP;
        [SerializeField]
        private PerkCellComponents _cellTemplate;
        [SerializeField]
        private PerkCellComponents _cellNextTemplate;
        [SerializeField]
        private Button _buttonNext;
        [SerializeField]
        private Button _buttonBack;

        /// <summary>
        /// Cells for unlocked perks, created on demand and reused across opens; only the first
        /// _unlockedPerkCount are in use.
        /// </summary>
        private readonly List<PerkCellComponents> _cells = new();
        /// <summary>
        /// Cells for next perks; the first entry is the next-cell template itself, followed by its
        /// clones.
        /// </summary>
        private readonly List<PerkCellComponents> _nextCells = new();
        /// <summary>
        /// Set while the window accepts input; both cancel paths act only when it is true.
        /// </summary>
        private bool _isInputRegistered;
        /// <summary>
        /// Registration handle for cancel input; it is disposed before re-registering and on
        /// disable or destroy.
        /// </summary>
        private IDisposable _cancelTarget;
        private bool _isInitialized;
        private bool _isOpen;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private int _unlockedPerkCount;
        private int _nextPerkCount;
        private NotificationPage _currentPage = NotificationPage.Unlocked;
        /// <summary>
        /// Bumped on every open and close; async steps compare their captured copy with it to find
        /// out they are stale.
        /// </summary>
        private int _openVersion;
        /// <summary>
        /// Token of the current showing, checked by RecordVisiblePage so a cancelled showing
        /// records no discoveries.
        /// </summary>
        private CancellationToken _presentationToken;

        private enum NotificationPage : int
        {
            Unlocked = 0,
            Next,
        }

        /// <summary>
        /// Idempotent setup. Any call may supply or replace the router, but only the first call
        /// hides the templates, attaches the button listeners and hides the window. Removing each
        /// listener before adding it keeps the listener from being registered twice.
        /// </summary>
        public void Initialize(OfficeCancelSubActionRouter cancelSubActionRouter = null)
        {
            _cancelSubActionRouter = cancelSubActionRouter ?? _cancelSubActionRouter;

            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            if (_cellTemplate)
            {
                _cellTemplate.gameObject.SetActive(false);
            }
            if (_cellNextTemplate)
            {
                _cellNextTemplate.gameObject.SetActive(false);
            }
            _buttonNext?.onClick.RemoveListener(ShowNextPage);
            _buttonNext?.onClick.AddListener(ShowNextPage);
            _buttonBack?.onClick.RemoveListener(Close);
            _buttonBack?.onClick.AddListener(Close);
            Hide();
        }

        public async UniTask ShowAsync(
            IReadOnlyList<PerkProperty> unlockedPerks,
            IReadOnlyList<PerkProperty> nextPerks,
            CancellationToken ct)
        {
            // Called with no router, Initialize keeps any router set earlier, so this only matters
            // for a window that was never initialized.
            Initialize();
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                ct,
                this.GetCancellationTokenOnDestroy());
            // The linked token cancels when either the caller's token cancels or this component is
            // destroyed; its source is disposed when ShowAsync returns.
            CancellationToken linkedCt = linkedCts.Token;
            linkedCt.ThrowIfCancellationRequested();

            // Null entries are dropped from both lists, and a next perk whose PerkID is among the
            // unlocked ones is dropped too, so no perk shows on both pages. A null list becomes
            // empty.
            PerkProperty[] unlocked = unlockedPerks?.Where(perk => perk != null).ToArray()
                                      ?? Array.Empty<PerkProperty>();
            HashSet<string> unlockedIDs = new(unlocked.Select(perk => perk.PerkID));
            PerkProperty[] next = nextPerks?.Where(perk =>
                                          perk != null
                                          && !unlockedIDs.Contains(perk.PerkID))
                                      .ToArray()
                                  ?? Array.Empty<PerkProperty>();
            // With nothing to show, the window is not opened and no version is used up.
            if (unlocked.Length == 0 && next.Length == 0)
            {
                return;
            }

            // Claiming a new version makes any earlier ShowAsync that is still awaiting see a
            // mismatch and stop.
            int version = ++_openVersion;
            _presentationToken = linkedCt;
            gameObject.SetActive(true);
            // The window is active but transparent while cells load, so half-bound cells are never
            // seen.
            SetVisible(false);
            _isOpen = true;
            _cancelSubActionRouter?.SetActive(this, true);
            _cancelTarget?.Dispose();
            // Cancel is routed here only while the window is open, and the handler ignores it
            // until input is enabled after the reveal.
            _cancelTarget = PlayerActionMap.Instance.CancelInput.Register(
                transform,
                () => _isOpen,
                () =>
                {
                    if (_isInputRegistered)
                    {
                        OnCancel(default);
                    }
                },
                CancelTargetLayer.Window,
                opensMenu => !opensMenu || _cancelSubActionRouter == null);

            try
            {
                await RefreshAsync(unlocked, next, version, linkedCt);
                linkedCt.ThrowIfCancellationRequested();
                // A Close, destruction or newer open during loading ends this call here; the
                // finally block decides whether to close.
                if (!this || !_isOpen || version != _openVersion)
                {
                    return;
                }

                SetVisible(true);
                // Recorded only after the window becomes visible, because RecordVisiblePage
                // ignores a window whose canvas alpha is 0.
                RecordVisiblePage();
                UISoundPlayer.Instance?.PlayMoneySE(true);
                // Input is enabled only after every unlocked reveal finishes, so the window cannot
                // be left mid-animation.
                await RevealUnlockedSpritesAsync(linkedCt);
                linkedCt.ThrowIfCancellationRequested();
                if (!this || !_isOpen || version != _openVersion)
                {
                    return;
                }

                SetInteractionEnabled(true);
                RegisterInput(true);
                // Waits for Close, which clears _isOpen and bumps the version, or for a newer
                // open; cancellation throws out of the wait into the finally block.
                await UniTask.WaitUntil(
                    () => !_isOpen || version != _openVersion,
                    PlayerLoopTiming.Update,
                    linkedCt);
            }
            finally
            {
                // Closes only when no newer open has taken over, so a superseded call never closes
                // its successor's window.
                if (this && version == _openVersion)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Grows the cell pools to fit, hides unused cells, then loads each perk's sprite and binds
        /// it in order. After every load it checks cancellation, _isOpen and the version, and stops
        /// if the work is stale. It ends by showing the unlocked page, or the next page when
        /// nothing was unlocked.
        /// </summary>
        private async UniTask RefreshAsync(
            IReadOnlyList<PerkProperty> unlockedPerks,
            IReadOnlyList<PerkProperty> nextPerks,
            int version,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!this)
            {
                return;
            }

            EnsureCells(unlockedPerks.Count);
            EnsureNextCells(nextPerks.Count);
            _unlockedPerkCount = unlockedPerks.Count;
            _nextPerkCount = nextPerks.Count;

            for (int i = 0; i < _cells.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (!this)
                {
                    return;
                }

                PerkCellComponents cell = _cells[i];
                if (!cell)
                {
                    continue;
                }

                bool active = i < unlockedPerks.Count;
                cell.gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                PerkProperty perk = unlockedPerks[i];
                await perk.LoadSpriteAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (!this || !cell || !_isOpen || version != _openVersion)
                {
                    return;
                }
                // Unlocked cells are bound with the locked sprite and an armed overlay for the
                // later reveal.
                cell.SetPerkForUnlockNotice(perk);
                // Cells are display-only here: no selection effect, a no-op action and a
                // non-interactable button.
                DisableCellInteraction(cell);
            }

            for (int i = 0; i < _nextCells.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (!this)
                {
                    return;
                }

                PerkCellComponents cell = _nextCells[i];
                if (!cell)
                {
                    continue;
                }

                bool active = i < nextPerks.Count;
                cell.gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                PerkProperty perk = nextPerks[i];
                await perk.LoadSpriteAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (!this || !cell || !_isOpen || version != _openVersion)
                {
                    return;
                }
                // Next cells are bound normally, with the sprite that matches their current unlock
                // state.
                cell.SetPerk(perk);
                DisableCellInteraction(cell);
            }

            ShowPage(_unlockedPerkCount > 0 ? NotificationPage.Unlocked : NotificationPage.Next);
        }

        /// <summary>
        /// Starts the reveal on every in-use unlocked cell at once and waits for all of them; a
        /// cell with no armed overlay returns without animating.
        /// </summary>
        private async UniTask RevealUnlockedSpritesAsync(CancellationToken ct)
        {
            var tasks = new List<UniTask>(_unlockedPerkCount);
            for (int i = 0; i < _unlockedPerkCount; i++)
            {
                PerkCellComponents cell = _cells[i];
                if (cell)
                {
                    tasks.Add(cell.RevealUnlockedSpriteAsync(ct));
                }
            }

            if (tasks.Count > 0)
            {
                await UniTask.WhenAll(tasks);
            }
        }

        private void ShowNextPage()
        {
            // Ignored when the window is closed or there is no next page.
            if (!_isOpen || _nextPerkCount == 0)
            {
                return;
            }

            ShowPage(NotificationPage.Next);
        }

        /// <summary>
        /// Activates only the in-use cells of the chosen page, sets the header, shows Next when the
        /// unlocked page has a next page and Back otherwise, hands the visible cells to the scroll
        /// view, and records discoveries. For example, with 2 unlocked and 3 next perks, the
        /// unlocked page shows 2 cells and Next, and the next page shows 3 cells and Back.
        /// </summary>
        private void ShowPage(NotificationPage page)
        {
            _currentPage = page;
            bool isUnlocked = page == NotificationPage.Unlocked;
            for (int i = 0; i < _cells.Count; i++)
            {
                PerkCellComponents cell = _cells[i];
                if (cell)
                {
                    cell.gameObject.SetActive(isUnlocked && i < _unlockedPerkCount);
                }
            }
            for (int i = 0; i < _nextCells.Count; i++)
            {
                PerkCellComponents cell = _nextCells[i];
                if (cell)
                {
                    cell.gameObject.SetActive(!isUnlocked && i < _nextPerkCount);
                }
            }
            if (_headerTMP)
            {
                _headerTMP.SetText(LocalizedTextGetter.GetMessageData(
                    isUnlocked ? "NewPerkUnlocked" : "NewPerkArrived"));
            }
            bool canShowNext = isUnlocked && _nextPerkCount > 0;
            if (_buttonNext)
            {
                _buttonNext.gameObject.SetActive(canShowNext);
            }
            if (_buttonBack)
            {
                _buttonBack.gameObject.SetActive(!canShowNext);
            }

            if (isUnlocked)
            {
                _selectionScrollView?.SetCells(_cells.GetRange(0, _unlockedPerkCount), true);
            }
            else
            {
                _selectionScrollView?.SetCells(_nextCells.GetRange(0, _nextPerkCount), true);
            }

            RecordVisiblePage();
        }

        /// <summary>
        /// Records each active cell of the current page as discovered, inside one discovery batch.
        /// It is skipped while the window is closed, cancelled, at alpha 0 or inactive, so the
        /// ShowPage call made during loading records nothing until the window is shown.
        /// </summary>
        private void RecordVisiblePage()
        {
            if (!_isOpen
                || _presentationToken.IsCancellationRequested
                || !_canvasGroup
                || _canvasGroup.alpha <= 0f
                || !gameObject.activeInHierarchy)
            {
                return;
            }

            IReadOnlyList<PerkCellComponents> cells = _currentPage == NotificationPage.Unlocked
                ? _cells
                : _nextCells;
            using ZalraliaSaveDataAccessor.DiscoveryBatch batch = EncyclopediaDiscoveryService.BeginBatch();
            for (int i = 0; i < cells.Count; i++)
            {
                PerkCellComponents cell = cells[i];
                if (cell && cell.gameObject.activeInHierarchy)
                {
                    EncyclopediaDiscoveryService.Perk(cell.Perk, cell.DiscoveryCandidateBiome);
                }
            }
        }

        public void Close()
        {
            if (!this)
            {
                return;
            }

            // Nothing to do when the window is neither open nor active.
            if (!_isOpen && !gameObject.activeSelf)
            {
                return;
            }

            _isOpen = false;
            // Bumping the version makes every pending async step of the current showing stop at
            // its next check.
            _openVersion++;
            _cancelSubActionRouter?.SetActive(this, false);
            RegisterInput(false);
            Hide();
        }

        private void Hide()
        {
            if (!this)
            {
                return;
            }

            SetVisible(false);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Interaction is always turned off here, and SetInteractionEnabled turns it back on after
        /// the reveal; raycasts are blocked only while visible.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (!_canvasGroup)
            {
                return;
            }

            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = visible;
        }

        private void SetInteractionEnabled(bool enabled)
        {
            if (_canvasGroup)
            {
                _canvasGroup.interactable = enabled;
            }
        }

        /// <summary>
        /// Clones the unlocked-cell template under the scroll content until there are count cells;
        /// the pool never shrinks. Each clone is moved to the next template's sibling index, which
        /// places it ahead of that template.
        /// </summary>
        private void EnsureCells(int count)
        {
            if (!_cellTemplate || !_selectionScrollView || !_selectionScrollView.Content)
            {
                return;
            }

            while (_cells.Count < count)
            {
                var cell = UIInputFactory.Create<PerkCellComponents>(
                    _selectionScrollView.GenerationOwner,
                    _cellTemplate,
                    _selectionScrollView.Content,
                    false);
                cell.gameObject.SetActive(true);
                if (_cellNextTemplate)
                {
                    cell.transform.SetSiblingIndex(_cellNextTemplate.transform.GetSiblingIndex());
                }
                _cells.Add(cell);
            }
        }

        /// <summary>
        /// Uses the next template itself as the first next cell and clones it for the rest, so for
        /// a count of 3 the pool is the template plus two clones.
        /// </summary>
        private void EnsureNextCells(int count)
        {
            if (!_cellNextTemplate || !_selectionScrollView || !_selectionScrollView.Content)
            {
                return;
            }

            if (_nextCells.Count == 0)
            {
                _nextCells.Add(_cellNextTemplate);
            }

            while (_nextCells.Count < count)
            {
                var cell = UIInputFactory.Create<PerkCellComponents>(
                    _selectionScrollView.GenerationOwner,
                    _cellNextTemplate,
                    _selectionScrollView.Content,
                    false);
                cell.gameObject.SetActive(true);
                _nextCells.Add(cell);
            }
        }

        /// <summary>
        /// Scroll navigation follows canInput on every call; the flag that gates cancel handling
        /// changes only when the value differs.
        /// </summary>
        private void RegisterInput(bool canInput)
        {
            _selectionScrollView?.SetNavigationEnabled(canInput);

            if (canInput == _isInputRegistered)
            {
                return;
            }

            _isInputRegistered = canInput;
        }

        private void OnCancel(UnityEngine.InputSystem.InputAction.CallbackContext _)
        {
            HandleCancel();
        }

        /// <summary>
        /// Cancel routed through the office sub-action router; it is ignored until input is
        /// enabled.
        /// </summary>
        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            if (_isInputRegistered)
            {
                HandleCancel();
            }
        }

        /// <summary>
        /// On the unlocked page, cancel moves to the next page when there is one; anywhere else it
        /// closes.
        /// </summary>
        private void HandleCancel()
        {
            if (_currentPage == NotificationPage.Unlocked && _nextPerkCount > 0)
            {
                ShowNextPage();
                return;
            }
            Close();
        }

        private void DisableCellInteraction(PerkCellComponents cell)
        {
            if (!cell)
            {
                return;
            }

            cell.HandleSelectedEffect(false);
            cell.AssignAction(Noop);
            Button button = cell.GetButton();
            if (button)
            {
                button.interactable = false;
            }
        }

        private static void Noop()
        {
        }

        /// <summary>
        /// Deactivation, including Hide, releases the router slot, the cancel registration and
        /// input, so a closed window holds no input hooks.
        /// </summary>
        private void OnDisable()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            _cancelTarget?.Dispose();
            _cancelTarget = null;
            RegisterInput(false);
        }

        /// <summary>
        /// Also detaches the button listeners added in Initialize.
        /// </summary>
        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            _cancelTarget?.Dispose();
            RegisterInput(false);
            if (_buttonNext)
            {
                _buttonNext.onClick.RemoveListener(ShowNextPage);
            }
            if (_buttonBack)
            {
                _buttonBack.onClick.RemoveListener(Close);
            }
        }
    }
}
