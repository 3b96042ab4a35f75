/*
 * Builds a cell view for recipe ingredients. At construction it keeps a typed list of those
 * base-created cells that are ItemViewCellComponents; other cell types are left out.
 */
using System.Collections.Generic;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using UnityEngine.UI;

namespace UI.SelectableWindow.ISelectableWindows
{
    public class CraftRecipeView : ViewWithCellsBase
    {
        private readonly List<ItemViewCellComponents> _ingredientCellComponentsList;

        public CraftRecipeView(
            UIInputOwner owner,
            LayoutGroup layoutGroup,
            int cellCount,
            ItemViewCellComponents cellComponents)
            : base(owner, layoutGroup, cellCount, cellComponents)
        {
            _ingredientCellComponentsList = new List<ItemViewCellComponents>();
            foreach (var cell in GetCellComponentsList())
            {
                if (cell is ItemViewCellComponents itemCell) _ingredientCellComponentsList.Add(itemCell);
            }
        }

        /// <summary>
        /// Returns the list built in the constructor itself, so cells the base creates afterwards
        /// are not in it.
        /// </summary>
        public List<ItemViewCellComponents> GetIngredientCellComponentsList()
        {
            return _ingredientCellComponentsList;
        }
    }
}
