/*
 * Wraps a RecipeUIManager so that each instance shows exactly one recipe, built either from a
 * Recipe with an owner sprite or from a pact recipe presentation. Every show call first clears the
 * manager and deactivates this object, and it reactivates only once something was built, so a call
 * that fails leaves the cell hidden. EnsureInitialized runs once, from Awake or from the first
 * public call, and logs an error when the manager is missing. Hit testing is handed straight to
 * the manager.
 */
using Items.Craft;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// レシピ情報を所有者アイコン付きで表示するセル。
    /// セルはレシピ1件に専念し、レシピ複数件の表示は呼び出し側が複数インスタンスを配置する。
    /// </summary>
    public sealed class CellRecipeWithFamIconComponents : MonoBehaviour
    {
        [SerializeField] RecipeUIManager _recipeUIManager;

        bool _isInitialized;

        void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// 指定レシピでセルを構成して表示する。
        /// 表示できるレシピが無い場合は何も表示せずfalseを返す。
        /// </summary>
        public bool TryShowRecipe(Sprite ownerSprite, Recipe recipe, bool needRecipeCount = true)
        {
            EnsureInitialized();
            // The reset runs before the null checks, so a previous recipe is never left visible
            // when this call shows nothing.
            ResetAndHide();

            if (recipe == null || !_recipeUIManager) { return false; }

            _recipeUIManager.SetRecipeOwnerSprite(ownerSprite);
            _recipeUIManager.CreateView(recipe, needRecipeCount);
            gameObject.SetActive(true);
            return true;
        }

        public void CreatePresentationView(Pact.RecipeDisplayPresentation recipe,
                                           PactDescriptionInteractionContext interaction)
        {
            EnsureInitialized();
            ResetAndHide();
            if (recipe == null || !_recipeUIManager) { return; }
            // Presentation views are always built without an owner icon.
            _recipeUIManager.SetRecipeOwnerSprite(null);
            _recipeUIManager.CreatePresentationView(recipe, true, interaction);
            gameObject.SetActive(true);
        }

        public bool TryHitTestPresentation(PactDescriptionPointerQuery query,
                                           PactDescriptionDisplaySession session,
                                           out PactDescriptionPointerHit hit,
                                           out int graphicDepth)
        {
            // Without a manager the outputs stay as no hit and the lowest possible depth, and the
            // method returns false.
            hit = default;
            graphicDepth = int.MinValue;
            return _recipeUIManager
                && _recipeUIManager.TryHitTestPresentation(query, session, out hit, out graphicDepth);
        }

        public void ClearPresentationView()
        {
            HideAndReset();
        }

        /// <summary>
        /// レシピ表示をリセットして非表示にする。
        /// </summary>
        public void HideAndReset()
        {
            EnsureInitialized();
            ResetAndHide();
        }

        void EnsureInitialized()
        {
            if (_isInitialized) { return; }
            // The flag is set first, so the missing-manager error is logged once per instance
            // rather than on every call.
            _isInitialized = true;

            if (!_recipeUIManager)
            {
                Debug.LogError($"{nameof(CellRecipeWithFamIconComponents)} requires {nameof(RecipeUIManager)}.", this);
            }

            ResetAndHide();
        }

        void ResetAndHide()
        {
            _recipeUIManager?.ClearPresentationView();
            // Deactivating this object hides the whole cell until a later show call reactivates
            // it.
            gameObject.SetActive(false);
        }
    }
}
