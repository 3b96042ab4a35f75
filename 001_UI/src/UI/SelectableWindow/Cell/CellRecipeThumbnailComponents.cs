/*
 * Draws a recipe as a result icon plus up to four ingredient icons in registration order. The
 * serialized template cell serves as the first ingredient cell, and extra cells are created from
 * it under the layout only as needed, so the pool grows but never shrinks. Unused cells are hidden
 * by handing them a null sprite. Raycasting is switched off on the result icon and on every listed
 * graphic, so the thumbnail never takes pointer input. _hasAssignedRecipe lets a recipe set before
 * Awake survive the Clear that Awake would otherwise run.
 */
using System.Collections.Generic;
using Items.Craft;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// レシピの完成品と材料アイコンを表示するサムネイルView。
    /// </summary>
    public class CellRecipeThumbnailComponents : MonoBehaviour
    {
        const int MaxIngredientCount = 4;

        [SerializeField] RectTransform _ingredientLayout;
        [UIInputDisplayTemplate]
        [SerializeField] CellRecipeThumbnailIngredientCell _ingredientCellTemplate;
        [SerializeField] Image _resultIcon;
        [SerializeField] List<Graphic> _raycastTargets = new();

        /// <summary>
        /// Ingredient cell pool; index 0 is the template itself once CaptureIngredientTemplate has
        /// run.
        /// </summary>
        readonly List<CellRecipeThumbnailIngredientCell> _ingredientCells = new();
        bool _hasAssignedRecipe;

        void Awake()
        {
            CaptureIngredientTemplate();
            DisableRaycastTargets();
            // SetRecipe can run before Awake on a freshly created object; skipping Clear here
            // keeps that recipe visible.
            if (!_hasAssignedRecipe)
            {
                Clear();
            }
        }

        void OnValidate()
        {
            DisableRaycastTargets();
        }

        /// <summary>成果物と登録順の材料を図解する</summary>
        public void SetRecipe(Recipe recipe)
        {
            _hasAssignedRecipe = recipe != null;
            CaptureIngredientTemplate();
            DisableRaycastTargets();
            if (recipe == null)
            {
                Clear();
                return;
            }

            SetResultSprite(recipe.Result?.GetSprite());

            var ingredients = recipe.Ingredients;
            // For example, 6 ingredients show 4, and a null list shows 0, which hides every cell.
            int displayedIngredientCount = Mathf.Min(ingredients?.Count ?? 0, MaxIngredientCount);
            EnsureIngredientCount(displayedIngredientCount);
            for (int index = 0; index < _ingredientCells.Count; index++)
            {
                // Cells past the displayed count get null and hide themselves; if the previous
                // recipe filled 4 cells and this one has 2, cells 2 and 3 are hidden.
                var sprite = index >= displayedIngredientCount ? null : ingredients[index]?.GetSprite();
                _ingredientCells[index]?.SetSprite(sprite);
            }
        }

        /// <summary>
        /// 再利用時に、前のレシピ表示を消す。
        /// </summary>
        public void Clear()
        {
            _hasAssignedRecipe = false;
            SetResultSprite(null);

            foreach (var ingredientCell in _ingredientCells)
            {
                ingredientCell?.Clear();
            }
        }

        void CaptureIngredientTemplate()
        {
            // The template is added only to an empty pool, so repeated calls from Awake and
            // SetRecipe never add it twice.
            if (_ingredientCells.Count > 0) { return; }
            if (_ingredientCellTemplate)
            {
                _ingredientCells.Add(_ingredientCellTemplate);
            }
        }

        void EnsureIngredientCount(int count)
        {
            if (!_ingredientCellTemplate || !_ingredientLayout) { return; }

            // テンプレートから生成すると、間隔・アンカー・Imageプロパティを引き継げる。
            while (_ingredientCells.Count < count)
            {
                var cell = UIInputFactory.CreateDisplay(
                    _ingredientCellTemplate,
                    _ingredientLayout,
                    false);
                // Names follow the pool index, so the second cell becomes the template name with
                // "_1" appended.
                cell.name = $"{_ingredientCellTemplate.name}_{_ingredientCells.Count}";
                _ingredientCells.Add(cell);
            }
        }

        void SetResultSprite(Sprite sprite)
        {
            if (!_resultIcon) { return; }

            _resultIcon.sprite = sprite;
            // アイコン端が欠けないよう縦横比を維持する。
            _resultIcon.preserveAspect = true;
            _resultIcon.raycastTarget = false;
            // The result icon object is hidden when there is no sprite, rather than left showing
            // an empty image.
            _resultIcon.gameObject.SetActive(sprite != null);
        }

        void DisableRaycastTargets()
        {
            if (_resultIcon)
            {
                _resultIcon.raycastTarget = false;
            }

            foreach (var raycastTarget in _raycastTargets)
            {
                if (raycastTarget)
                {
                    raycastTarget.raycastTarget = false;
                }
            }
        }
    }
}
