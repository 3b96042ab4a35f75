/*
 * Keeps a CraftRecipeManager of usable recipes for each crafter kind 0 to 4, and moves recipes out
 * of the shared undiscovered set into those managers. Every manager and every lookup here reads
 * one RecipesDict built from RecipeDatabase, which holds the runtime and undiscovered recipes for
 * each kind. TryUnlockRecipe and TryAddRecipeIfMissing add a recipe to a manager, remove its
 * undiscovered entry and then publish it on OnRecipeUnlocked. The object built most recently is
 * exposed through the static instance until the game state manager is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using GameState;
using Items.Craft;
using ObservableCollections;
using R3;
using UnityEngine;

namespace Items
{
    public class RecipeManagers
    {
        /// <summary>
        /// The constructor sets this, and it is cleared to null when GameStateManager.Instance
        /// reports its destruction; constructing another object replaces it.
        /// </summary>
        public static RecipeManagers instance;

        public RecipeTemporaryModifierService RecipeModifiers { get; }
        public Observable<Recipe> OnRecipeUnlocked => _recipeUnlockedSubject;
        private readonly Dictionary<CrafterKind, CraftRecipeManager> _craftDict;
        private readonly System.IDisposable _gameEndDisposable;
        private readonly RecipesDict _recipesDict;
        private readonly Subject<Recipe> _recipeUnlockedSubject = new Subject<Recipe>();

        public RecipeManagers()
        {
            instance = this;
            _craftDict = new Dictionary<CrafterKind, CraftRecipeManager>();

            _recipesDict = new RecipesDict(RecipeDatabase.GetAll(), RecipeDatabase.CreateRecipes());
            RecipeModifiers = new RecipeTemporaryModifierService(this);

            // Kinds 0 to 4 each get a manager that shares the same _recipesDict; GetManager
            // returns null for any other kind.
            for (var i = 0; i < 5; i++)
            {
                var kind = (CrafterKind)i;
                var recipeManager = new CraftRecipeManager(kind, _recipesDict);
                _craftDict.Add(kind, recipeManager);
            }

            // When the game state is destroyed, the singleton is dropped and OnRecipeUnlocked
            // completes, so subscribers receive no further recipes; AddTo disposes this
            // subscription together with GameStateManager.Instance.
            GameStateManager.Instance.OnDestroyed
                .Subscribe(_ =>
                {
                    instance = null;
                    _recipeUnlockedSubject.OnCompleted();
                })
                .AddTo(GameStateManager.Instance);
        }

        public CraftRecipeManager GetManager(CrafterKind kind)
        {
            return _craftDict.GetValueOrDefault(kind);
        }

        /// <summary>
        /// 未発見レシピを取得する。
        /// </summary>
        public bool TryGetUnavailableRecipe(CrafterKind kind, string recipeID, out Recipe recipe)
        {
            return TryFindUnavailableRecipe(kind, recipeID, out _, out _, out recipe);
        }

        /// <summary>
        /// 全レシピを解除されレシピとして取得する
        /// </summary>
        public bool TryGetRuntimeRecipe(CrafterKind kind, string recipeID, out Recipe recipe)
        {
            return _recipesDict.TryGetRuntimeRecipe(kind, recipeID, out recipe);
        }

        /// <summary>
        /// ランタイムレシピを取得する。見つからない場合は例外を投げる。
        /// </summary>
        public Recipe GetRuntimeRecipe(CrafterKind kind, string recipeID)
        {
            if (TryGetRuntimeRecipe(kind, recipeID, out var recipe))
                return recipe;

            throw new KeyNotFoundException($"Runtime Recipe is not found: {kind}/{recipeID}");
        }

        /// <summary>
        /// レシピを未発見状態から使用可能状態へ移動する。
        /// </summary>
        public bool TryUnlockRecipe(CrafterKind kind, string recipeID)
        {
            // A recipe that is not currently undiscovered for this kind is refused;
            // TryAddRecipeIfMissing then performs the move.
            if (!TryFindUnavailableRecipe(
                    kind,
                    recipeID,
                    out _,
                    out _,
                    out _))
                return false;

            return TryAddRecipeIfMissing(kind, recipeID);
        }

        /// <summary>
        /// ランタイムレシピを装置に追加し、未発見レシピから取り除く。
        /// </summary>
        public bool TryAddRecipeIfMissing(CrafterKind kind, string recipeID)
        {
            // This needs the runtime recipe and a manager that accepts it; if either is missing,
            // or TryAddRecipe refuses, nothing changes and the method returns false.
            if (!TryGetRuntimeRecipe(kind, recipeID, out var recipe))
                return false;

            var manager = GetManager(kind);
            if (manager == null || !manager.TryAddRecipe(recipe))
                return false;

            // If the recipe is undiscovered, its entry is removed; should that removal fail, the
            // manager addition is undone so the two sets agree. A recipe that was never
            // undiscovered still counts as added and is published.
            if (TryFindUnavailableRecipe(kind, recipeID, out var unavailableRecipes, out var unavailableKey, out _) &&
                !unavailableRecipes.Remove(unavailableKey))
            {
                manager.RemoveRecipe(recipe);
                return false;
            }

            _recipeUnlockedSubject.OnNext(recipe);
            return true;
        }

        public void RemoveRecipeOnUnlock(CrafterKind kind, string recipeID)
        {
            // Removes the undiscovered entry and publishes the recipe without adding it to any
            // manager; does nothing if the recipe is not undiscovered.
            if (!TryFindUnavailableRecipe(
                    kind,
                    recipeID,
                    out var unavailableRecipes,
                    out var unavailableKey,
                    out var recipe))
            {
                return;
            }

            if (!unavailableRecipes.Remove(unavailableKey))
                return;

            _recipeUnlockedSubject.OnNext(recipe);
        }

        private bool TryFindUnavailableRecipe(CrafterKind kind, string recipeID,
            out Dictionary<string, Recipe> unavailableRecipes, out string unavailableKey, out Recipe recipe)
        {
            unavailableRecipes = null;
            unavailableKey = null;
            recipe = null;

            // Null or blank IDs never match, and on every false return all three outputs are null.
            if (string.IsNullOrWhiteSpace(recipeID))
                return false;

            if (!_recipesDict.UnavailableRecipes.TryGetValue(kind, out unavailableRecipes))
                return false;

            // Fast path: the ID is the dictionary key and the stored recipe is not null.
            if (unavailableRecipes.TryGetValue(recipeID, out recipe) && recipe != null)
            {
                unavailableKey = recipeID;
                return true;
            }

            // Fallback scan for an entry whose RecipeID equals the ID but sits under another key;
            // the key is returned so callers remove the right entry. For example, RecipeID "r"
            // stored under "k" yields unavailableKey "k".
            foreach (var (key, value) in unavailableRecipes)
            {
                if (value?.RecipeID != recipeID)
                    continue;

                unavailableKey = key;
                recipe = value;
                return true;
            }

            unavailableRecipes = null;
            return false;
        }

        // 単一レシピ起動要素で使用可能なレシピのリストを取得する
        public ObservableList<Recipe> GetAllAvailableRecipes(CrafterKind kind)
        {
            return GetManager(kind).GetRecipes();
        }

        public ObservableList<Recipe> GetAllAvailableRecipes()
        {
            // Copies kinds 0 to 4 into a new list once, so later changes to a crafter's recipes do
            // not appear in it.
            var list = new ObservableList<Recipe>();
            for (int i = 0; i < 5; i++)
            {
                list.AddRange(GetAllAvailableRecipes((CrafterKind)i));
            }

            return list;
        }

        //未発見レシピを取得
        public Recipe GetUnavailableRecipe(CrafterKind kind, string recipeName)
        {
            try
            {
                // Indexes by dictionary key only, with no RecipeID scan.
                return _recipesDict.UnavailableRecipes[kind][recipeName];
            }
            catch (KeyNotFoundException)
            {
                Debug.Log("kind" + kind + " recipeName" + recipeName + " doesn't exist");
                foreach (var (key, value) in _recipesDict.UnavailableRecipes[kind])
                {
                    Debug.Log(key);
                }

                // After logging the keys that do exist for this kind, the original
                // KeyNotFoundException is rethrown with its stack.
                throw;
            }
        }

        /// <summary>
        ///  全ての未発見レシピを取得する
        /// </summary>
        public List<Recipe> GetAllUnavailableRecipes(CrafterKind targetCrafter = CrafterKind.Undefined)
        {
            var recipes = new List<Recipe>();

            // Undefined means every crafter; any other kind reads only its own entry, and the
            // indexer throws if that kind is absent.
            if (targetCrafter == CrafterKind.Undefined)
            {
                //条件が設定されていない場合は全ての装置から取得する
                foreach (var kindPair in _recipesDict.UnavailableRecipes)
                {
                    foreach (var (_, recipe) in kindPair.Value)
                    {
                        recipes.Add(recipe);
                    }
                }
            }
            else
            {
                foreach (var (_, recipe) in _recipesDict.UnavailableRecipes[targetCrafter])
                {
                    recipes.Add(recipe);
                }
            }

            return recipes;
        }

        /// <summary>
        /// 全ランタイムレシピのリストを取得する
        /// </summary>
        public List<Recipe> GetAllRuntimeRecipes(CrafterKind targetCrafter = CrafterKind.Undefined)
        {
            return _recipesDict.GetAllRuntimeRecipes(targetCrafter);
        }

        /// <summary>
        /// 使用可能なレシピに含まれないランタイムレシピを取得する。
        /// </summary>
        public List<Recipe> GetAllInactiveRuntimeRecipes(CrafterKind targetCrafter = CrafterKind.Undefined)
        {
            var availableRecipes = targetCrafter == CrafterKind.Undefined
                ? GetAllAvailableRecipes()
                : GetAllAvailableRecipes(targetCrafter);
            // Uses Recipe's default equality. For example, runtime recipes A, B and C with only A
            // available give B and C, in runtime order.
            var availableRecipeSet = new HashSet<Recipe>(availableRecipes);

            return GetAllRuntimeRecipes(targetCrafter)
                .Where(recipe => !availableRecipeSet.Contains(recipe))
                .ToList();
        }
    }
}
