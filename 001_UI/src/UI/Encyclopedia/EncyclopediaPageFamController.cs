/*
 * Drives the fam page of the encyclopedia. It builds one filter button per registered fam, tracks
 * the selected fam by catalyst item ID, and fills a virtualized recipe grid with that fam's
 * recipes. Initialize must run first and wires the back and recipe-mode buttons. OpenAsync then
 * rebuilds entries, buttons and a fresh grid, and ClosePage or Shutdown tears them down again.
 * RefreshSelectedFam redraws selection, crafter description and grid; it runs from button clicks,
 * the mode toggle and, in game, from changes to the live recipe list, and it rebinds those list
 * subscriptions on each call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams;
using Items.Craft;
using ObservableCollections;
using Pact;
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Utility.SaveData;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaPageFamController : MonoBehaviour
    {
        [SerializeField]
        private UIInputView _generationView;

        [SerializeField]
        private Button _pageBackButton;

        [SerializeField]
        private LocalizeStringEvent _pageBackLocalizer;

        [SerializeField]
        private CanvasGroup _recipeModeToggleCanvasGroup;

        [SerializeField]
        private Button _recipeModeToggleButton;

        [SerializeField]
        private ToggleSwitchVisuals _recipeModeToggleVisuals;

        [SerializeField]
        private RectTransform _famButtonContainer;

        [SerializeField]
        private EncyclopediaFamFilterButtonView _famButtonTemplate;

        [SerializeField]
        private FamEncyclopediaRecipeListView _recipeListView;

        [SerializeField]
        private GameObject _nothingToDisplay;

        [SerializeField]
        private CrafterDescUIManager _crafterDesc;

        /// <summary>
        /// Full alpha for the recipe-mode toggle inside a game, half alpha outside, where the
        /// toggle is also made non-interactable.
        /// </summary>
        private const float EnabledRecipeModeToggleAlpha = 1f;
        private const float DisabledRecipeModeToggleAlpha = 0.5f;

        /// <summary>
        /// Buttons are created in _entries order, so a button's index equals its entry index.
        /// RefreshFamButtonSelection and FocusSelectedFamButton rely on this.
        /// </summary>
        private readonly List<EncyclopediaFamFilterButtonView> _famButtons = new List<EncyclopediaFamFilterButtonView>();
        private readonly FamEncyclopediaRecipeProvider _recipeProvider = new FamEncyclopediaRecipeProvider();

        /// <summary>
        /// Starts empty and is reset to empty by CloseContent, so lookups on a closed page find
        /// nothing.
        /// </summary>
        private IReadOnlyList<FamEncyclopediaEntry> _entries = Array.Empty<FamEncyclopediaEntry>();
        private R3.CompositeDisposable _runtimeSubscriptions;
        private Action _showIndex;
        private EncyclopediaSceneContext _context;
        /// <summary>
        /// Created on each open in OpenAsync and disposed in CloseContent. It is null while the
        /// page is closed, hence the null-conditional calls.
        /// </summary>
        private FamEncyclopediaVirtualizedRecipeGridController _recipeGrid;
        private string _selectedCatalystItemID;
        /// <summary>
        /// Passed to the recipe provider as its runtime flag. It is reset from the context on every
        /// open and flipped only by the in-game toggle, so it can be true only inside a game.
        /// </summary>
        private bool _useRuntimeRecipes;
        private bool _isInitialized;
        private bool _isOpen;
        /// <summary>
        /// Stops HandleRuntimeRecipeCollectionChanged from re-entering while a refresh it started
        /// is still running.
        /// </summary>
        private bool _isRebindingRuntimeSubscriptions;

        public Graphic InputBodyGraphic => _pageBackButton.targetGraphic;

        /// <summary>
        /// Throws on a null showIndex or on any missing serialized reference before a listener is
        /// added. Listeners are removed before being added, so a second Initialize leaves one
        /// handler per button. The templates are hidden so only their clones show.
        /// </summary>
        public void Initialize(EncyclopediaSceneContext context, Action showIndex)
        {
            _showIndex = showIndex ?? throw new ArgumentNullException(nameof(showIndex));
            _context = context;

            if (!_pageBackButton
                || !_pageBackLocalizer
                || !_recipeModeToggleCanvasGroup
                || !_recipeModeToggleButton
                || !_recipeModeToggleVisuals
                || !_famButtonContainer
                || !_famButtonTemplate
                || !_recipeListView
                || !_nothingToDisplay
                || !_crafterDesc)
            {
                throw new InvalidOperationException("EncyclopediaPageFamController dependencies are not assigned.");
            }

            // Fails early if the recipe list view's own references are missing.
            _recipeListView.ValidateDependencies();

            _pageBackButton.onClick.RemoveListener(HandleBackButton);
            _pageBackButton.onClick.AddListener(HandleBackButton);

            _recipeModeToggleButton.onClick.RemoveListener(HandleRecipeModeToggle);
            _recipeModeToggleButton.onClick.AddListener(HandleRecipeModeToggle);

            _pageBackLocalizer.StringReference.TableEntryReference = "BackToEncyclopedia";
            _pageBackLocalizer.RefreshString();

            _famButtonTemplate.gameObject.SetActive(false);
            _recipeListView.RecipeCellTemplate.gameObject.SetActive(false);
            _nothingToDisplay.SetActive(false);
            _useRuntimeRecipes = GetDefaultUseRuntimeRecipes(context);
            SyncRecipeModeToggle();
            _isInitialized = true;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. The checks are ordered: not
        /// initialized gives Failed, another page gives PageNotRegistered, and an already canceled
        /// token gives Canceled. The token is not consulted after that point.
        /// </summary>
        public UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken)
        {
            if (!_isInitialized)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.Failed);
            }
            if (request.Page != EncyclopediaPageID.Fam)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.PageNotRegistered);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromResult(EncyclopediaOpenResult.Canceled);
            }

            // Dropping the previous grid, buttons and subscriptions first makes a repeated open
            // start from empty.
            CloseContent();
            _useRuntimeRecipes = GetDefaultUseRuntimeRecipes(_context);
            SyncRecipeModeToggle();
            _entries = FamEncyclopediaDataSource.LoadRegisteredEntries();
            CreateFamButtons();
            // A requested target takes precedence over the default. For example, TargetID "X" with
            // no loaded entry "X" resolves to null, so the page is emptied again and the open ends
            // as TargetNotFound.
            _selectedCatalystItemID = ResolveRequestedCatalystItemID(request);
            if (!string.IsNullOrEmpty(request.TargetID) && string.IsNullOrEmpty(_selectedCatalystItemID))
            {
                CloseContent();
                return UniTask.FromResult(EncyclopediaOpenResult.TargetNotFound);
            }
            // With no target given, the default is the first entry matching an active patron, else
            // the first entry, else null when there are no entries.
            if (string.IsNullOrEmpty(_selectedCatalystItemID))
            {
                _selectedCatalystItemID = FamEncyclopediaDataSource.ResolveDefaultCatalystItemID(_entries, _context);
            }

            // FocusSelectedFamButton is handed to the grid as a callback. The grid must exist
            // before RefreshSelectedFam so that it can receive the entries.
            _recipeGrid = new FamEncyclopediaVirtualizedRecipeGridController(
                _generationView.GenerationOwner,
                _recipeListView,
                FocusSelectedFamButton);
            // Set before the refresh because BindRuntimeSubscriptions returns early while the page
            // is closed.
            _isOpen = true;
            RefreshSelectedFam(preserveRecipeSelection: false);
            // When the grid focuses no cell, focus falls back to the selected fam button, or to
            // the back button if none is selected.
            if (_recipeGrid is null || !_recipeGrid.FocusFirst())
            {
                FocusSelectedFamButton();
            }

            return UniTask.FromResult(EncyclopediaOpenResult.Succeeded);
        }

        /// <summary>
        /// While closed, returns false and does nothing. Otherwise it plays the confirm sound,
        /// closes the page and shows the index.
        /// </summary>
        public bool TryHandleBack()
        {
            if (!_isOpen)
            {
                return false;
            }

            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
            ClosePage();
            _showIndex?.Invoke();
            return true;
        }

        /// <summary>
        /// Unlike CloseContent, this also marks the page closed, which stops the LateUpdate layout
        /// refreshes and makes the click handlers ignore input. The Unity null checks keep it
        /// usable from OnDestroy, when these objects may already be destroyed.
        /// </summary>
        public void ClosePage()
        {
            CloseContent();
            _isOpen = false;

            if (_nothingToDisplay)
            {
                _nothingToDisplay.SetActive(false);
            }
            if (_crafterDesc)
            {
                _crafterDesc.Clear();
            }
        }

        /// <summary>
        /// After this, OpenAsync returns Failed until Initialize runs again.
        /// </summary>
        public void Shutdown()
        {
            ClosePage();
            if (_pageBackButton)
            {
                _pageBackButton.onClick.RemoveListener(HandleBackButton);
            }
            if (_recipeModeToggleButton)
            {
                _recipeModeToggleButton.onClick.RemoveListener(HandleRecipeModeToggle);
            }
            _isInitialized = false;
        }

        /// <summary>
        /// The grid layout is checked once per frame, after Update, and only while the page is
        /// open.
        /// </summary>
        private void LateUpdate()
        {
            if (_isOpen)
            {
                _recipeGrid?.RefreshLayoutIfNeeded();
            }
        }

        private void HandleBackButton()
        {
            TryHandleBack();
        }

        /// <summary>
        /// The toggle has an effect only while open in game. The flip passes the current recipe ID
        /// on, so the grid can keep it selected in the other list.
        /// </summary>
        private void HandleRecipeModeToggle()
        {
            if (!_isOpen || _context != EncyclopediaSceneContext.InGame)
            {
                return;
            }

            _useRuntimeRecipes = !_useRuntimeRecipes;
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
            SyncRecipeModeToggle();
            RefreshSelectedFam(preserveRecipeSelection: true);
        }

        /// <summary>
        /// Click callback from a filter button. Empty IDs and clicks on a closed page are ignored.
        /// </summary>
        private void HandleFamSelected(string catalystItemID)
        {
            if (!_isOpen || string.IsNullOrEmpty(catalystItemID))
            {
                return;
            }

            _selectedCatalystItemID = catalystItemID;
            RefreshSelectedFam(preserveRecipeSelection: true);
        }

        /// <summary>
        /// The steps run in order: button highlights, then crafter description, then the preserved
        /// recipe ID is read before SetEntries replaces the grid content, then subscriptions are
        /// rebound for this fam.
        /// </summary>
        private void RefreshSelectedFam(bool preserveRecipeSelection)
        {
            int entryIndex = FindEntryIndex(_selectedCatalystItemID);
            RefreshFamButtonSelection(entryIndex);

            // The selection matches no entry, for example when no fams are registered, so
            // everything is cleared and the empty-state panel is shown.
            if (entryIndex < 0)
            {
                DisposeRuntimeSubscriptions();
                _crafterDesc.Clear();
                _recipeGrid?.SetEntries(Array.Empty<RecipeDisplayPresentation>(), null);
                _nothingToDisplay.SetActive(true);
                return;
            }

            FamEncyclopediaEntry entry = _entries[entryIndex];
            _crafterDesc.SetFam(entry.FamType);

            string preservedRecipeID = preserveRecipeSelection
                ? _recipeGrid?.SelectedRecipeID
                : null;
            Patron[] selectedPatrons = ResolveActivePatrons();
            // When the provider cannot build a list, the grid is emptied but the crafter
            // description still shows this fam.
            if (!_recipeProvider.TryCreate(
                    entry.FamType,
                    _useRuntimeRecipes,
                    selectedPatrons,
                    out IReadOnlyList<RecipeDisplayPresentation> presentations))
            {
                DisposeRuntimeSubscriptions();
                _recipeGrid?.SetEntries(Array.Empty<RecipeDisplayPresentation>(), null);
                _nothingToDisplay.SetActive(true);
                return;
            }

            _recipeGrid?.SetEntries(presentations, preservedRecipeID);

            // A successful but empty list also shows the empty-state panel.
            _nothingToDisplay.SetActive(presentations.Count == 0);
            BindRuntimeSubscriptions(entry.FamType);
        }

        /// <summary>
        /// Always drops the previous subscriptions first, so switching fam or mode leaves no
        /// listeners on another fam's list. It binds only while open, in runtime mode and in game.
        /// </summary>
        private void BindRuntimeSubscriptions(EditIfFamAdd.FamType famType)
        {
            DisposeRuntimeSubscriptions();
            if (!_isOpen || !_useRuntimeRecipes || _context != EncyclopediaSceneContext.InGame)
            {
                return;
            }
            if (!_recipeProvider.TryGetRuntimeRecipes(famType, out ObservableCollections.ObservableList<Recipe> runtimeRecipes))
            {
                return;
            }

            _runtimeSubscriptions = new R3.CompositeDisposable();

            // Any structural change to the list triggers a full refresh. That refresh rebinds
            // these subscriptions and so also attaches per-recipe listeners to recipes that were
            // added.
            runtimeRecipes.ObserveAdd()
                .Subscribe(_ => HandleRuntimeRecipeCollectionChanged())
                .AddTo(_runtimeSubscriptions);
            runtimeRecipes.ObserveRemove()
                .Subscribe(_ => HandleRuntimeRecipeCollectionChanged())
                .AddTo(_runtimeSubscriptions);
            runtimeRecipes.ObserveReplace()
                .Subscribe(_ => HandleRuntimeRecipeCollectionChanged())
                .AddTo(_runtimeSubscriptions);
            runtimeRecipes.ObserveMove()
                .Subscribe(_ => HandleRuntimeRecipeCollectionChanged())
                .AddTo(_runtimeSubscriptions);
            runtimeRecipes.ObserveReset()
                .Subscribe(_ => HandleRuntimeRecipeCollectionChanged())
                .AddTo(_runtimeSubscriptions);

            // Per-recipe change listeners cover only the recipes present now, and null items are
            // skipped. Recipes added later are picked up by the rebind after a collection change.
            foreach (Recipe recipe in runtimeRecipes)
            {
                if (recipe is null)
                {
                    continue;
                }

                recipe.OnChanged.Subscribe(_ => RefreshRuntimeRecipeValues())
                    .AddTo(_runtimeSubscriptions);
            }
        }

        /// <summary>
        /// A list change raised while this handler's own refresh runs is dropped instead of
        /// starting a nested refresh and rebind.
        /// </summary>
        private void HandleRuntimeRecipeCollectionChanged()
        {
            if (_isRebindingRuntimeSubscriptions)
            {
                return;
            }

            _isRebindingRuntimeSubscriptions = true;
            try
            {
                RefreshSelectedFam(preserveRecipeSelection: true);
            }
            finally
            {
                _isRebindingRuntimeSubscriptions = false;
            }
        }

        /// <summary>
        /// A value change in one recipe refreshes the grid and keeps the selection, under the same
        /// conditions as binding.
        /// </summary>
        private void RefreshRuntimeRecipeValues()
        {
            if (!_isOpen || !_useRuntimeRecipes || _context != EncyclopediaSceneContext.InGame)
            {
                return;
            }
            RefreshSelectedFam(preserveRecipeSelection: true);
        }

        /// <summary>
        /// Rebuilds the buttons from scratch. Every button starts unselected, and
        /// RefreshFamButtonSelection applies the highlight later.
        /// </summary>
        private void CreateFamButtons()
        {
            DestroyFamButtons();
            for (int i = 0; i < _entries.Count; ++i)
            {
                FamEncyclopediaEntry entry = _entries[i];
                EncyclopediaFamFilterButtonView button = UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _famButtonTemplate,
                    _famButtonContainer,
                    instance => instance.Initialize(entry, selected: false, HandleFamSelected),
                    false);
                button.name = "FamFilter_" + entry.CatalystItemID;
                button.gameObject.SetActive(true);
                _famButtons.Add(button);
            }
        }

        /// <summary>
        /// Highlights only the button at selectedIndex, so -1 clears every highlight.
        /// </summary>
        private void RefreshFamButtonSelection(int selectedIndex)
        {
            for (int i = 0; i < _famButtons.Count; ++i)
            {
                _famButtons[i].SetSelected(i == selectedIndex);
            }
        }

        /// <summary>
        /// Falls back to the back button when nothing is selected or the index has no button.
        /// </summary>
        private void FocusSelectedFamButton()
        {
            int selectedIndex = FindEntryIndex(_selectedCatalystItemID);
            if (selectedIndex >= 0 && selectedIndex < _famButtons.Count)
            {
                _famButtons[selectedIndex].Button.Select();
                return;
            }
            _pageBackButton.Select();
        }

        /// <summary>
        /// Returns the target only when it matches a loaded entry. Null means either no target or
        /// an unknown one, and OpenAsync tells these apart by checking request.TargetID.
        /// </summary>
        private string ResolveRequestedCatalystItemID(EncyclopediaOpenRequest request)
        {
            if (string.IsNullOrEmpty(request.TargetID))
            {
                return null;
            }
            if (FindEntryIndex(request.TargetID) < 0)
            {
                return null;
            }
            return request.TargetID;
        }

        /// <summary>
        /// Linear ordinal search that returns the first matching index, or -1 for a null, empty or
        /// unknown ID.
        /// </summary>
        private int FindEntryIndex(string catalystItemID)
        {
            if (string.IsNullOrEmpty(catalystItemID))
            {
                return -1;
            }
            for (int i = 0; i < _entries.Count; ++i)
            {
                if (string.Equals(_entries[i].CatalystItemID, catalystItemID, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Outside a game the toggle is dimmed to half alpha and blocks no raycasts. Its visual
        /// state still follows _useRuntimeRecipes, with the right side meaning runtime recipes.
        /// </summary>
        private void SyncRecipeModeToggle()
        {
            bool interactable = _context == EncyclopediaSceneContext.InGame;
            _recipeModeToggleCanvasGroup.alpha = interactable
                ? EnabledRecipeModeToggleAlpha
                : DisabledRecipeModeToggleAlpha;
            _recipeModeToggleCanvasGroup.interactable = interactable;
            _recipeModeToggleCanvasGroup.blocksRaycasts = interactable;
            _recipeModeToggleButton.interactable = interactable;
            _recipeModeToggleVisuals.SetRightSelected(_useRuntimeRecipes);
        }

        private static bool GetDefaultUseRuntimeRecipes(EncyclopediaSceneContext context)
        {
            return context == EncyclopediaSceneContext.InGame;
        }

        /// <summary>
        /// In game, the patrons come from the current state for the current game mode; elsewhere
        /// they come from save data. This is the same rule as the context overload of
        /// ResolveDefaultCatalystItemID.
        /// </summary>
        private Patron[] ResolveActivePatrons()
        {
            if (_context != EncyclopediaSceneContext.InGame)
            {
                return ZalraliaSaveDataAccessor.GetPatrons();
            }
            return GameState.StaticStateHolders.CurrentPatrons.Get(
                GameState.StaticStateHolders.CurrentGameMode.Get);
        }

        /// <summary>
        /// Nulling the field after Dispose marks that no subscriptions are bound, and it makes
        /// repeated calls do nothing.
        /// </summary>
        private void DisposeRuntimeSubscriptions()
        {
            _runtimeSubscriptions?.Dispose();
            _runtimeSubscriptions = null;
        }

        /// <summary>
        /// Each button detaches its click listener before its object is destroyed. Buttons that are
        /// already destroyed are skipped.
        /// </summary>
        private void DestroyFamButtons()
        {
            foreach (EncyclopediaFamFilterButtonView instance in _famButtons)
            {
                if (!instance)
                {
                    continue;
                }
                instance.Dispose();
                DestroyRuntime(instance.gameObject);
            }
            _famButtons.Clear();
        }

        /// <summary>
        /// Clears grid, buttons, entries and selection, but leaves _isOpen and the empty-state
        /// panel as they are.
        /// </summary>
        private void CloseContent()
        {
            DisposeRuntimeSubscriptions();
            _recipeGrid?.Dispose();
            _recipeGrid = null;
            DestroyFamButtons();
            _entries = Array.Empty<FamEncyclopediaEntry>();
            _selectedCatalystItemID = null;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame and is allowed only in play mode, so outside
        /// play mode DestroyImmediate is used.
        /// </summary>
        private static void DestroyRuntime(UnityEngine.Object instance)
        {
            if (!instance)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(instance);
            }
            else
            {
                DestroyImmediate(instance);
            }
        }

        /// <summary>
        /// Removes the listeners and content when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
