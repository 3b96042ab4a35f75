/*
 * Runs the office screen where the player fills three patron slots, picks a starting land and then
 * confirms to open difficulty selection. Initialize must run first: it clones one selection cell
 * for each patron value from 2 to 8 and three slot views, then wires the buttons. It also
 * subscribes to save-data changes. InitializeGridSummary builds one switch button per starting
 * land and applies a random one, which updates the demand tags on both kinds of cell.
 * _currentPatrons is the shared selection state. Selection cells, slot views, the confirm button
 * and the saved preparation are all refreshed from it. OpenUI, CloseAsync, OnDisable and
 * LockInputForGameStart set the flags that gate the unlock hint and block input while the panel
 * animates or the game is starting.
 */
using System;
using Adventure.EpisodeManagement;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Map.Initializer;
using R3;
using Scene.Initializer;
using UI.OfficeUI.Cell;
using UI.Perks;
using UI.SelectableWindow.Cell;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;


namespace UI.OfficeUI
{
    [RequireComponent(typeof(PatronSelectionUIManagerAnimator))]
    public class PrepareGameUIManager : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        /// <summary>
        /// Template for the patron selection cells. Initialize turns it on only while cloning it,
        /// so every clone starts active, then turns it off again.
        /// </summary>
        [FormerlySerializedAs("_patronSelectionCell")]
        [SerializeField] private PatronSelectionCell _patronSelectButton;
        /// <summary>
        /// Gets no select callback and is not stored in _patronSelectionButtons, so GetCell and all
        /// refresh loops leave it alone.
        /// </summary>
        [SerializeField] private PatronSelectionCell _patronSelectionCellGehenna;
        [FormerlySerializedAs("_layoutPatronList")]
        [SerializeField] private LayoutGroup _layoutPatronSelectButton;
        [SerializeField] private Button _buttonCloseUI;
        [SerializeField] private UnlockPerkHoverPresenter _unlockPerkHoverPresenter;

        [Header("確定用ボタン")]
        [SerializeField] private Button _buttonConfirmSelection;
        [SerializeField] private TMPro.TextMeshProUGUI _tmpConfirmSelection;
        [SerializeField] private InitialGridSummary _initialGridSummary;

        /// <summary>
        /// Localized labels for the confirm button, loaded once in Initialize; the selecting label
        /// holds a "&lt;count_remain&gt;" placeholder.
        /// </summary>
        private string _textWhileSelecting;
        private string _textConfirm;
        /// <summary>
        /// Patron value held by the first selection cell; GetCell subtracts it to turn a patron
        /// value into an array index.
        /// </summary>
        private int PatronCellStartIndex => 2;

        /// <summary>
        /// The three slot contents, taken from save data; Patron.Undefined marks an empty slot.
        /// </summary>
        private Patron[] _currentPatrons;
        /// <summary>
        /// Slot view i always shows _currentPatrons[i]; the length of 3 sets how many slots
        /// Initialize reads from the saved patrons.
        /// </summary>
        private readonly CurrentPatronCell[] _currentPatronViews = new CurrentPatronCell[3];
        [SerializeField] private CurrentPatronCell _currentPatronViewPrefab;
        [SerializeField] private LayoutGroup _layoutCurrentPatronView;
        [SerializeField] private PatronSelectionUIManagerAnimator _animator;

        /// <summary>
        /// One cell per patron value 2..8, stored in enum order so that (int)patron - 2 is the
        /// cell's index.
        /// </summary>
        private PatronSelectionCell[] _patronSelectionButtons;

        [SerializeField] private DifficultySelectionUIManager _difficultySelectionUIManager;

        [SerializeField] private AudioSource _clickSound;

        /// <summary>
        /// For example, (Patron)5 maps to index 3. Callers check for Patron.Undefined before
        /// calling, because only values 2..8 have a cell.
        /// </summary>
        private PatronSelectionCell GetCell(Patron patron)
        {
            return _patronSelectionButtons[(int)patron - PatronCellStartIndex];
        }

        /// <summary>
        /// Stays silent before Initialize finishes and while the panel is hidden.
        /// </summary>
        private void PlayClickSound()
        {
            if (_isInitialized && gameObject.activeSelf)
                _clickSound.Play();
        }

        private OfficeInitializer _officeInitializer;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        /// <summary>
        /// Must run before any other member is used, because every later method reads the arrays
        /// and references set here.
        /// </summary>
        public void Initialize(OfficeInitializer officeInitializer, OfficeCancelSubActionRouter cancelSubActionRouter)
        {
            _officeInitializer = officeInitializer;
            _cancelSubActionRouter = cancelSubActionRouter;
            _animator.InitializeHidden();
            _unlockPerkHoverPresenter.Initialize();

            // Slot views below read indexes 0..2 of this array, so the saved data is expected to
            // hold at least three entries.
            _currentPatrons = Utility.SaveData.ZalraliaSaveDataAccessor.GetPatrons();
            
            gameObject.SetActive(false);
            
            _textWhileSelecting = Utility.Localization.LocalizedTextGetter.GetMessageData("PatronSelectionWhile");
            _textConfirm = Utility.Localization.LocalizedTextGetter.GetMessageData("PatronSelectionConfirm");
            
            _patronSelectButton.gameObject.SetActive(true);
            _patronSelectionCellGehenna.Initialize(Patron.Gehenna, null, _unlockPerkHoverPresenter, CanShowUnlockHint);
            
            int startIndex = PatronCellStartIndex;
            // Inclusive upper bound, so the array gets 8 - 2 + 1 = 7 cells.
            int endIndex = 8;
            
            _patronSelectionButtons = new PatronSelectionCell[endIndex - startIndex + 1];
            for (int i = startIndex; i <= endIndex; i++)
            {
                // UIInputFactory creates each clone under the layout group, using
                // _generationView's GenerationOwner.
                var cell = UIInputFactory.Create(_generationView.GenerationOwner, _patronSelectButton, _layoutPatronSelectButton.transform);
                var patron = (Patron)i;
                cell.Initialize(patron, SwitchSelect, _unlockPerkHoverPresenter, CanShowUnlockHint);
                _patronSelectionButtons[i - startIndex] = cell;
            }
            _patronSelectButton.gameObject.SetActive(false);
            
            _currentPatronViewPrefab.gameObject.SetActive(true);
            
            for (int i = 0; i < _currentPatronViews.Length; i++)
            {
                var cellView = UIInputFactory.Create(_generationView.GenerationOwner, _currentPatronViewPrefab, _layoutCurrentPatronView.transform);
                cellView.SetPatron(_currentPatrons[i]);
                _currentPatronViews[i] = cellView;

                // A copy per iteration, so each remove listener captures its own slot index.
                int index = i;
                cellView.AddListener(() =>
                {
                    PlayClickSound();
                    RemovePatron(index);
                });
            }
            
            _currentPatronViewPrefab.gameObject.SetActive(false);
            
            _buttonConfirmSelection.onClick.AddListener(OnConfirm);
            _buttonCloseUI.onClick.AddListener(OnClose);
            RefreshButtonState();
            
            // LockInputForGameStart is passed as a callback, so the difficulty panel can freeze
            // this screen once a game start begins.
            _difficultySelectionUIManager.Initialize(GameState.GameMode.NormalGame, _cancelSubActionRouter, LockInputForGameStart);

            gameObject.SetActive(false);

            _isInitialized = true;
            
            // Only sets a flag, so several save-data changes in one frame cause a single refresh
            // in LateUpdate; AddTo(this) ends the subscription with this component.
            Observable.FromEvent(listener => Utility.SaveData.ZalraliaSaveDataAccessor.AdvConditionSourceChanged += listener, listener => Utility.SaveData.ZalraliaSaveDataAccessor.AdvConditionSourceChanged -= listener).Subscribe(_ => _patronAvailabilityDirty = true).AddTo(this);
        }
        
        [SerializeField] private CellComponents _buttonGridSwitch;
        [SerializeField] private UIInputView _generationView;
        
        [SerializeField] private LayoutGroup _layoutGridSwitch;
        private bool _isGameStarting = false;
        private bool _isInitialized = false;
        /// <summary>
        /// True while the open or close animation runs; OpenUI and OnClose return early while it is
        /// set.
        /// </summary>
        private bool _isTransitioning = false;
        private bool _isUnlockHintReady = false;
        /// <summary>
        /// Increased by every open, close and disable. OpenUI compares it after its await, so an
        /// interrupted open does not mark the hint as ready.
        /// </summary>
        private int _viewVersion = 0;
        /// <summary>
        /// Set by the save-data subscription and cleared by LateUpdate.
        /// </summary>
        private bool _patronAvailabilityDirty = false;
        private CellComponents[] _buttonsGridSwitch;

        /// <summary>
        /// Each selection cell receives this predicate. The unlock hint may show only when the open
        /// animation has finished, no game start or transition is under way and the difficulty
        /// panel is not open.
        /// </summary>
        private bool CanShowUnlockHint()
        {
            return _isInitialized
                   && _isUnlockHintReady
                   && isActiveAndEnabled
                   && !_isGameStarting
                   && !_isTransitioning
                   && !_difficultySelectionUIManager.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Runs at most one availability refresh per frame, however many change events came in.
        /// </summary>
        private void LateUpdate()
        {
            if (!_patronAvailabilityDirty) return;

            _patronAvailabilityDirty = false;
            RefreshPatronAvailability();
        }

        /// <summary>
        /// Called after every change to a flag that CanShowUnlockHint reads. It does nothing before
        /// Initialize has built the cells.
        /// </summary>
        private void RefreshPatronAvailability()
        {
            if (_patronSelectionButtons == null) return;

            foreach (var cell in _patronSelectionButtons)
                cell.RefreshAvailability();
        }
        
        private Map.Initializer.InitialPointData[] _initialPoints;
        private string[] _initialPointOwnerNames;

        /// <summary>
        /// Can be called more than once; earlier switch buttons are destroyed first. initialPoints
        /// must hold at least one entry, since one is picked at random.
        /// </summary>
        public void InitializeGridSummary(InitialPointData[] initialPoints)
        {
            _initialGridSummary.Initialize();
            _initialGridSummary.gameObject.SetActive(true);

            _initialPoints = initialPoints;
            _initialPointOwnerNames = CreateInitialPointOwnerNames(initialPoints);

            ClearGridSwitchButtons();

            int count = initialPoints.Length;
            // With a single starting land there is nothing to switch, so the button row is hidden.
            _layoutGridSwitch.gameObject.SetActive(count > 1);
            _buttonGridSwitch.gameObject.SetActive(true);
            _buttonsGridSwitch = new CellComponents[count];

            for (int i = 0; i < count; i++)
            {
                var button = UIInputFactory.Create(_generationView.GenerationOwner, _buttonGridSwitch, _layoutGridSwitch.transform);
                var buttonIndex = i;
                
                // Each button shows the biome of its own land.
                button.GetComponentInChildren<UI.OfficeUI.Cell.BiomeIcon>().SetBiome(initialPoints[i].biomeType);

                _buttonsGridSwitch[i] = button;
                button.GetButton().onClick.AddListener(() => ApplyInitialPointSelection(buttonIndex));
            }

            // Highlights the chosen button and enlarges it by a factor of 1.1; every other button
            // goes back to scale 1.
            void UpdateButtonVisual(int selectedIndex)
            {
                for (int index = 0; index < _buttonsGridSwitch.Length; index++)
                {
                    var button = _buttonsGridSwitch[index];
                    var isSelected = index == selectedIndex;
                    button.HandleSelectedEffect(isSelected);
                    button.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
                }
            }

            // Asks the office initializer to use this land, then shows its summary under the owner
            // name made for it in advance. Demand tags are recomputed for both the selection cells
            // and the slots.
            void ApplyInitialPointSelection(int buttonIndex)
            {
                var data = _officeInitializer.SetInitialPoint(buttonIndex);
                _initialGridSummary.SetByInitialPointData(data, _initialPointOwnerNames[buttonIndex]);
                UpdateButtonVisual(buttonIndex);
                SetHasDemandTag(initialPoints[buttonIndex]);
                SetHasDemandTagCurrentPatron(initialPoints[buttonIndex]);
            }

            // Brings the selected state of the cells in line with the slots loaded from save data.
            RefreshAllCellSelectedState();
            _buttonGridSwitch.gameObject.SetActive(false);

            // The integer overload excludes the upper bound, so with three lands the index is 0, 1
            // or 2.
            int initialButtonIndex = UnityEngine.Random.Range(0, _buttonsGridSwitch.Length);
            ApplyInitialPointSelection(initialButtonIndex);
            SetHasDemandTagCurrentPatron(_initialPoints[initialButtonIndex]);
        }

        /// <summary>
        /// Owner names are drawn once per land, so switching back and forth between lands keeps
        /// showing the same name.
        /// </summary>
        private static string[] CreateInitialPointOwnerNames(InitialPointData[] initialPoints)
        {
            var names = new string[initialPoints.Length];
            for (int i = 0; i < initialPoints.Length; i++)
                names[i] = Map.Biome.LandNames.GetRandomOwnerName(initialPoints[i].biomeType);
            return names;
        }

        /// <summary>
        /// Leaves _buttonsGridSwitch null, so the next InitializeGridSummary starts with a fresh
        /// array.
        /// </summary>
        private void ClearGridSwitchButtons()
        {
            if (_buttonsGridSwitch == null) return;

            foreach (var button in _buttonsGridSwitch)
            {
                // Unity's overloaded bool check skips buttons that have already been destroyed.
                if (!button) continue;
                // Destroy takes effect only at the end of the frame, so the button is hidden first
                // to remove it from view at once.
                button.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(button.gameObject);
            }
            _buttonsGridSwitch = null;
        }

        /// <summary>
        /// A cell is flagged when its patron's tag from Patrons.TAG appears among the land's
        /// harvestable tags.
        /// </summary>
        private void SetHasDemandTag(InitialPointData initialPointData)
        {
            var canHarvestTags = initialPointData.GetCanHarvestTags();

            foreach (var cell in _patronSelectionButtons)
            {
                var tag = Patrons.TAG[cell.Patron];
                var hasDemand = canHarvestTags.Contains(tag);
                cell.OnChangeLand(hasDemand);
            }
        }

        private void SetHasDemandTagCurrentPatron(InitialPointData initialPointData)
        {
            var canHarvestTags = initialPointData.GetCanHarvestTags();

            for (int i = 0; i < _currentPatrons.Length; i++)
            {
                var patron = _currentPatrons[i];
                // Empty slots are never flagged, and the check also keeps Patron.Undefined out of
                // the Patrons.TAG lookup.
                var hasDemand = patron != Patron.Undefined && canHarvestTags.Contains(Patrons.TAG[patron]);
                _currentPatronViews[i].SetHasDemandTagToggleState(hasDemand);
            }
        }

        /// <summary>
        /// Click handler for the selection cells. Clicking a patron already in a slot empties that
        /// slot. Otherwise the patron goes into the first empty slot; with all three slots full the
        /// click only refreshes the visuals.
        /// </summary>
        private void SwitchSelect(Patron patron)
        {
            if (_isGameStarting) return;
            if (!PatronSelectionCell.CanSelectPatron(patron)) return;

            PlayClickSound();

            // 再選択：すでに選択済みなら外す
            for (int i = 0; i < _currentPatrons.Length; i++)
            {
                if (_currentPatrons[i] != patron) continue;

                // SetCurrentPatron reads this captured parameter, so reassigning it here makes the
                // slot store Patron.Undefined.
                patron = Patron.Undefined;
                SetCurrentPatron(i);
                return;
            }

            // All slots are full, so nothing is added; the refresh keeps the cells and the button
            // in line with the slots.
            if (CountRemain() <= 0)
            {
                RefreshAllCellSelectedState();
                RefreshButtonState();
                return;
            }

            // 未選択：空きスロットへ追加
            for (int i = 0; i < _currentPatrons.Length; i++)
            {
                if (_currentPatrons[i] != Patron.Undefined) continue;

                SetCurrentPatron(i);
                return;
            }

            return;

            // Writes the captured patron into slot i and updates its view. It then redraws the
            // cell highlights and the confirm button.
            void SetCurrentPatron(int i)
            {
                _currentPatrons[i] = patron;
                _currentPatronViews[i].SetPatron(patron);

                // Copies the demand flag from the patron's selection cell, which holds the state
                // set by the current land.
                var hasDemand = patron != Patron.Undefined && GetCell(patron).GetToggleState();
                _currentPatronViews[i].SetHasDemandTagToggleState(hasDemand);

                RefreshAllCellSelectedState();
                RefreshButtonState();
            }
        }
        
        /// <summary>
        /// A cell is highlighted when its patron appears in any slot.
        /// </summary>
        private void RefreshAllCellSelectedState()
        {
            foreach (var cell in _patronSelectionButtons)
            {
                bool isSelected = false;
                foreach (Patron p in _currentPatrons)
                {
                    if (p == cell.Patron)
                    {
                        isSelected = true;
                        break;
                    }
                }

                cell.SetSelected(isSelected);
            }
        }

        /// <summary>
        /// Click handler for a slot view. It ignores clicks once a game start has begun and accepts
        /// a slot that is already empty.
        /// </summary>
        private void RemovePatron(int index)
        {
            if (_isGameStarting) return;

            Patron removed = _currentPatrons[index];
            if (removed != Patron.Undefined)
            {
                // 選択解除表示
                GetCell(removed).SetSelected(false);
            }

            // The slot is cleared after the cell lookup above, which needs the patron that was
            // removed.
            _currentPatrons[index] = Patron.Undefined;
            _currentPatronViews[index].SetPatron(Patron.Undefined);
            RefreshButtonState();
        }

        /// <summary>
        /// Returns the number of empty slots; for example, [patron, Undefined, patron] gives 1.
        /// </summary>
        private int CountRemain()
        {
            int count = 0;

            foreach (var perk in _currentPatrons)
                if (perk == Patron.Undefined) count++;

            return count;
        }

        /// <summary>
        /// Returns without effect while closing or starting. It claims the cancel router, activates
        /// the panel and awaits the show animation. Only then does it allow the unlock hint.
        /// </summary>
        public async UniTask OpenUI(System.Threading.CancellationToken ct)
        {
            if (_isGameStarting || _isTransitioning) return;

            // The local copy lets the code after the await detect whether a close or disable
            // happened in between.
            _viewVersion++;
            var version = _viewVersion;
            _isUnlockHintReady = false;
            _isTransitioning = true;
            RefreshPatronAvailability();
            _cancelSubActionRouter?.SetActive(this, true);
            gameObject.SetActive(true);
            try
            {
                await _animator.EnableUI(true, ct);
                ct.ThrowIfCancellationRequested();
                // The this check covers a component destroyed during the await. The version check
                // covers an open that was overtaken by a close or disable.
                if (this && version == _viewVersion && isActiveAndEnabled && !_isGameStarting)
                {
                    _isUnlockHintReady = true;
                    RefreshButtonState();
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled open gives up the cancel router, so cancel input no longer goes to
                // this panel.
                _cancelSubActionRouter?.SetActive(this, false);
            }
            finally
            {
                // Skipped when the component was destroyed during the await.
                if (this)
                {
                    _isTransitioning = false;
                    RefreshPatronAvailability();
                }
            }
        }

        /// <summary>
        /// Enables confirm only when no slot is empty, and updates the button label to match. When
        /// all slots are full, every cell except the three chosen ones shows the limit image.
        /// </summary>
        private void RefreshButtonState()
        {
            int remain = CountRemain();

            string text;

            if (remain == 0)
            {
                text = _textConfirm;
                _buttonConfirmSelection.interactable = true;
            }
            else
            {
                text = _textWhileSelecting;
                // For example, with two empty slots "<count_remain>" becomes "2".
                text = text.Replace("<count_remain>", remain.ToString());
                _buttonConfirmSelection.interactable = false;
            }

            _tmpConfirmSelection.text = text;

            // In this branch no slot holds Patron.Undefined, so GetCell below always receives a
            // patron that has a cell.
            if (remain == 0)
            {
                foreach (var cell in _patronSelectionButtons)
                {
                    cell.SetImageLimit(true);
                }

                foreach (var patron in _currentPatrons)
                {
                    GetCell(patron).SetImageLimit(false);
                }
            }
            else
            {
                foreach (var cell in _patronSelectionButtons)
                {
                    cell.SetImageLimit(false);
                }
            }
        }

        /// <summary>
        /// Requires all three slots to be filled before it saves the selection and opens the
        /// difficulty panel.
        /// </summary>
        private void OnConfirm()
        {
            if (_isGameStarting) return;
            if (CountRemain() > 0) return;

            // Runs before saving, so if it throws, nothing is saved and the difficulty panel does
            // not open.
            BaseSystem.BuildContentPolicy.ThrowIfPatronSelectionUnavailable(_currentPatrons);
            SaveOfficePreparationSelection(_currentPatrons);
            _difficultySelectionUIManager.EnableUI(true, this.GetCancellationTokenOnDestroy()).Forget();
            // CanShowUnlockHint reads the difficulty panel's active state, so the cells are
            // refreshed after opening it.
            RefreshPatronAvailability();

            PlayClickSound();
        }

        private void OnClose()
        {
            if (_isGameStarting || _isTransitioning) return;

            CloseAsync().Forget();
        }

        /// <summary>
        /// Saves the selection, then plays the hide animation and always gives up the cancel router
        /// in the end.
        /// </summary>
        private async UniTask CloseAsync()
        {
            _viewVersion++;
            _isUnlockHintReady = false;
            _isTransitioning = true;
            RefreshPatronAvailability();
            // A complete selection is saved as it stands. An incomplete one falls back to the
            // patrons already in save data, so half-filled slots are never stored.
            BaseSystem.Patron[] islandPatrons = CountRemain() == 0
                ? _currentPatrons
                : Utility.SaveData.ZalraliaSaveDataAccessor.GetPatrons();
            SaveOfficePreparationSelection(islandPatrons);
            try
            {
                await _animator.EnableUI(false, this.GetCancellationTokenOnDestroy());
            }
            catch (OperationCanceledException)
            {
                // キャンセル済みならそのまま抜ける
            }
            finally
            {
                // Runs on success and on cancellation alike, so the router never stays pointed at
                // a closed panel.
                _cancelSubActionRouter?.SetActive(this, false);
                if (this)
                {
                    _isTransitioning = false;
                    RefreshPatronAvailability();
                }
            }
        }

        /// <summary>
        /// The cancel router closes the panel through the same path as the close button, with the
        /// same guards.
        /// </summary>
        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            OnClose();
        }

        /// <summary>
        /// Bumps the view version so an open still in progress does not enable the hint after the
        /// panel has been hidden.
        /// </summary>
        private void OnDisable()
        {
            _viewVersion++;
            _isUnlockHintReady = false;
            RefreshPatronAvailability();
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
        }

        /// <summary>
        /// Stores the patrons together with the starting land currently chosen in the office
        /// initializer.
        /// </summary>
        private void SaveOfficePreparationSelection(Patron[] patrons)
        {
            Utility.SaveData.ZalraliaSaveDataAccessor.SetOfficePreparationSelection(
                patrons,
                _officeInitializer.GetSelectedInitialPointIndex());
        }

        /// <summary>
        /// Callback from the difficulty panel. _isGameStarting blocks selection, removal, confirm,
        /// close and reopening, and the buttons and animator input are disabled as well.
        /// </summary>
        private void LockInputForGameStart()
        {
            _isGameStarting = true;
            RefreshPatronAvailability();
            _animator.SetInputEnabled(false);
            _buttonConfirmSelection.interactable = false;
            _buttonCloseUI.interactable = false;
        }
    }
}
