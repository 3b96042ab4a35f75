/*
 * Keeps a single live instance that builds the craft window for whichever crafter kind is chosen.
 * Start runs the base setup, which hides the cell template and the window. It then hides the
 * empty-recipe template and the recipe list, wires every close button to HideWindow, and builds
 * the OwnTagView. CreateWindow reads that OwnTagView, so it must only be called after Start has
 * run. Each CreateWindow call resolves the recipe manager for the kind, then closes and releases
 * any previous window before building a fresh CraftWindow from the recipes, layout, cell templates
 * and own-tag view.
 */
using System.Collections.Generic;
using Items;
using Items.Craft;
using Items.Inventory.Crafting;
using R3;

namespace UI.SelectableWindow.Managers.Craft
{
    using UI.Interaction;
    using UI.Information.Hover;
    using UI.SelectableWindow.Cell;
    using UI.ViewWithCells;
    using UI.SelectableWindow.ISelectableWindows;
    using UnityEngine;
    using UnityEngine.UI;

    public class CraftUIManager : WindowWithCellUIManager, System.IDisposable
    {
        public static CraftUIManager Instance { get; private set; }

        [SerializeField] UIInputView _generationView;
        CraftRecipeManager _recipeManager;
        [SerializeField] RecipeUIManager _recipeListUIManager;
        [SerializeField] CrafterDescUIManager _crafterDescUIManager;
        [SerializeField] RecipeUIManager _onGoingRecipeUIManager;
        [SerializeField] private LayoutGroup _ownTagLayout;
        [SerializeField] private CellComponents _ownTagCellComponents;
        [SerializeField] private InfoPrefabController _ownTagInfoPrefab;
        private OwnTagView _ownTagView;
        [SerializeField, UIInputCellTemplate] CellComponents _cellRecipeEmpty;
        [SerializeField] List<Button> _closeButtons;
        CrafterKind _selectedKind;
        System.IDisposable _windowSyncSubscription;
        bool _isRebuilding;
        System.Threading.CancellationTokenSource _rebuildCts;

        void Awake()
        {
            // The first instance to wake registers itself; any later copy destroys its own
            // GameObject and returns, so only one manager stays in the scene.
            if (!Instance)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
                return;
            }
        }

        protected override void Start()
        {
            base.Start();
            _cellRecipeEmpty.gameObject.SetActive(false);
            _recipeListUIManager.gameObject.SetActive(false);
            SetButtons();
            _ownTagView = new OwnTagView(
                _generationView.GenerationOwner,
                _ownTagLayout,
                _ownTagCellComponents,
                _ownTagInfoPrefab
            );
        }

        void OnDestroy()
        {
            // Only the registered instance clears the static reference, so a destroyed duplicate
            // cannot wipe the pointer to the live manager.
            if (Instance == this)
                Instance = null;
            Dispose();
        }

        public void CreateWindow(CrafterKind kind)
        {
            // The kind and crafter description are updated before the manager lookup, so an
            // unknown kind still changes the description while the previous window stays as it
            // was.
            _selectedKind = kind;
            _crafterDescUIManager.SetCrafter(kind);
            _recipeManager = RecipeManagers.instance.GetManager(kind);
            if (_recipeManager == null) return;

            var recipes = _recipeManager.GetRecipes();
            var recipeCount = recipes.Count;
            _ownTagView.UpdateSprite();

            // The old window is closed and released before the field is overwritten; otherwise the
            // previous instance would be dropped while still open.
            window?.Close();
            window?.Dispose();
            window = new CraftWindow(
                windowSwitcher,
                _layoutGroup,
                recipeCount,
                _cellRecipeEmpty,
                _cellComponents,
                _onGoingRecipeUIManager,
                recipes, transform, _crafterDescUIManager, _ownTagView);

            _windowSyncSubscription?.Dispose();
        }

        void SetButtons()
        {
            foreach (var button in _closeButtons)
            {
                // Null entries in the serialized list are skipped.
                button?.onClick.AddListener(HideWindow);
            }
        }

        public void Dispose()
        {
            window?.Dispose();
            _windowSyncSubscription?.Dispose();
        }
    }

}
