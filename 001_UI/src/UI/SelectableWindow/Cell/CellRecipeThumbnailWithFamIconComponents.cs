/*
 * Combines a recipe owner icon, a CellRecipeThumbnailComponents thumbnail and a satisfied toggle
 * into one view. SetRecipe sets the owner sprite and forwards the recipe to the thumbnail, while
 * Clear resets all three parts. _hasAssignedPresentation keeps Awake from wiping a presentation
 * assigned before the component awoke. The owner icon's visibility follows whether a sprite is
 * set, and it is applied to the owner root when one is assigned, otherwise to the icon's own
 * object.
 */
using Items.Craft;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// レシピ所有者アイコンと RecipeThumbnail を同時に表示するView。
    /// </summary>
    public class CellRecipeThumbnailWithFamIconComponents : MonoBehaviour
    {
        [SerializeField] GameObject _recipeOwnerRoot;
        [SerializeField] Image _recipeOwnerIcon;
        [SerializeField] CellRecipeThumbnailComponents _recipeThumbnail;
        [SerializeField] Toggle _satisfiedToggle;

        /// <summary>
        /// True between SetRecipe and Clear; Awake resets the owner icon and toggle only while it
        /// is false.
        /// </summary>
        bool _hasAssignedPresentation;

        void Awake()
        {
            if (_hasAssignedPresentation) { return; }
            SetRecipeOwnerSprite(null);
            SetSatisfied(false);
        }

        void OnValidate()
        {
            if (_recipeOwnerIcon)
            {
                _recipeOwnerIcon.raycastTarget = false;
            }
        }

        public void SetRecipe(UnityEngine.Sprite ownerSprite, Recipe recipe)
        {
            _hasAssignedPresentation = true;
            SetRecipeOwnerSprite(ownerSprite);
            _recipeThumbnail?.SetRecipe(recipe);
        }

        public void Clear()
        {
            _hasAssignedPresentation = false;
            SetRecipeOwnerSprite(null);
            _recipeThumbnail?.Clear();
            SetSatisfied(false);
        }

        public void SetSatisfied(bool isSatisfied)
        {
            if (_satisfiedToggle)
            {
                // Setting isOn goes through the Toggle's normal setter, so any onValueChanged
                // listeners on it also run.
                _satisfiedToggle.isOn = isSatisfied;
            }
        }

        void SetRecipeOwnerSprite(Sprite sprite)
        {
            if (_recipeOwnerIcon)
            {
                _recipeOwnerIcon.sprite = sprite;
                _recipeOwnerIcon.preserveAspect = true;
                _recipeOwnerIcon.raycastTarget = false;
            }

            // When a root is assigned, only the root is toggled and the icon object keeps its
            // current active state.
            if (_recipeOwnerRoot)
            {
                _recipeOwnerRoot.SetActive(sprite != null);
                return;
            }

            if (_recipeOwnerIcon)
            {
                _recipeOwnerIcon.gameObject.SetActive(sprite != null);
            }
        }
    }
}
