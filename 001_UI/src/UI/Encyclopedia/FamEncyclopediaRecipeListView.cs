/*
 * Holds the serialized references of the fam page's recipe list: scroll rect, viewport, content,
 * grid layout, size fitter and cell template. It exposes those six to the code that lays out the
 * virtualized grid. ValidateDependencies throws when any of its eight references is missing, and
 * the page controller calls it during its Initialize.
 */
using System;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class FamEncyclopediaRecipeListView : MonoBehaviour
    {
        [SerializeField]
        private ScrollRect _scrollRect;

        [SerializeField]
        private RectTransform _viewport;

        [SerializeField]
        private RectTransform _content;

        [SerializeField]
        private GridLayoutGroup _gridLayoutSource;

        [SerializeField]
        private ContentSizeFitter _contentSizeFitter;

        [SerializeField]
        private RectTransform _recipeCellTemplate;

        [SerializeField]
        private CellComponents _recipeCellComponents;

        [SerializeField]
        private RecipeUIManager _recipeUIManager;

        public ScrollRect ScrollRect => _scrollRect;
        public RectTransform Viewport => _viewport;
        public RectTransform Content => _content;
        public GridLayoutGroup GridLayoutSource => _gridLayoutSource;
        public ContentSizeFitter ContentSizeFitter => _contentSizeFitter;
        public RectTransform RecipeCellTemplate => _recipeCellTemplate;

        /// <summary>
        /// Also checks the cell components and recipe UI manager, which have no public accessor in
        /// this class.
        /// </summary>
        public void ValidateDependencies()
        {
            if (!_scrollRect || !_viewport || !_content || !_gridLayoutSource || !_contentSizeFitter
                || !_recipeCellTemplate || !_recipeCellComponents || !_recipeUIManager)
            {
                throw new InvalidOperationException("PageFam RecipesList dependencies are not assigned.");
            }
        }
    }
}
