/*
 * Static access point for recipe master data loaded from the RecipeDefinition CSV. InitializeAsync
 * must finish before any lookup. Every accessor goes through Repository, which throws until
 * loading has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Items.Craft
{
    public static class RecipeDatabase
    {
        private static RecipeMasterRepository _repository;
        private static bool _isInitialized;

        /// <summary>
        /// Cancellation is checked even when the data is already loaded. A null load throws and
        /// leaves the flag unset, so a later call tries again.
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }
            _repository = await RecipeMasterCsvLoader.LoadAsync(ct, "RecipeDefinition");
            if (_repository == null)
            {
                throw new InvalidOperationException("RecipeDefinition CSV load failed.");
            }

            _isInitialized = true;
        }

        public static IReadOnlyList<RecipeDefinition> GetAll()
        {
            return Repository.GetAll();
        }

        public static bool TryGetDefinition(string recipeID, out RecipeDefinition definition)
        {
            return Repository.TryGetDefinition(recipeID, out definition);
        }

        public static RecipeDefinition GetRequiredDefinition(string recipeID)
        {
            return Repository.GetRequiredDefinition(recipeID);
        }

        public static Dictionary<string, Recipe> CreateRecipes()
        {
            return Repository.CreateRecipes();
        }

        /// <summary>
        /// Both checks are needed because the flag is set only after a non-null load.
        /// </summary>
        private static RecipeMasterRepository Repository
        {
            get
            {
                if (_isInitialized && _repository != null)
                {
                    return _repository;
                }

                throw new InvalidOperationException("RecipeDatabase is not initialized. Load RecipeDefinition CSV before use.");
            }
        }
    }
}
