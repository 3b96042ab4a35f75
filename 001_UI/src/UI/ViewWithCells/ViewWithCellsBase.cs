/*
 * Base for views that copy a template cell into a layout group when constructed and expose the
 * list of copies.
 */
using System;
using System.Collections.Generic;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace UI.ViewWithCells
{
    public class ViewWithCellsBase
    {
        private readonly LayoutGroup _layoutGroup;
        protected readonly UIInputOwner GenerationOwner;

        private readonly List<CellComponents> _cells;

        /// <summary>
        /// owner is required. Without a layout or template no cells are made and
        /// GetCellComponentsList returns null, which derived views check for. The template is
        /// hidden after copying so only the copies show.
        /// </summary>
        public ViewWithCellsBase(UIInputOwner owner, LayoutGroup layoutGroup, int cellCount, CellComponents cellComponents)
        {
            GenerationOwner = owner ?? throw new ArgumentNullException(nameof(owner));
            _layoutGroup = layoutGroup;
            if (layoutGroup && cellComponents)
            {
                _cells = CellCreator.DuplicateCell(owner, cellCount, layoutGroup, cellComponents);
                cellComponents.gameObject.SetActive(false);
            }
        }
        
        private void HandleIsActive(bool isActive)
        {
            _layoutGroup.gameObject.SetActive(isActive);
        }

        public List<CellComponents> GetCellComponentsList()
        {
            return _cells;
        }
    }
}
