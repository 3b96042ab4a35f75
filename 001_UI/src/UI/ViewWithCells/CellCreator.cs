/*
 * Creates cell copies through UIInputFactory under a layout parent. The selectable variants check
 * their arguments and template, then give each cell its index, a selected predicate and a select
 * callback. If any creation throws, DuplicateSelectableCells destroys the cells it already made.
 * The DuplicateCell overloads make plain copies with no input setup.
 */
using System;
using System.Collections.Generic;
using Items.Tag;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace UI.ViewWithCells
{
    public static class CellCreator
    {
        public static T CreateSelectableCell<T>(UIInputView view, T template, Transform parent, int index,
            Func<bool> selected, Action<T> select, Action<T> configure = null) where T : CellComponents
        {
            if (!view) throw new ArgumentNullException(nameof(view));
            if (!template) throw new ArgumentNullException(nameof(template));
            if (selected == null) throw new ArgumentNullException(nameof(selected));
            if (select == null) throw new ArgumentNullException(nameof(select));
            // Checked before anything is created, so a bad template fails without leaving objects
            // behind.
            template.ValidateSelectableInput();
            return UIInputFactory.Create(view.GenerationOwner, template, parent, cell =>
            {
                // configure runs after input setup, so it sees a cell that is already wired.
                cell.InitializeInput(view, index, selected, () => select(cell));
                configure?.Invoke(cell);
            }, false);
        }

        public static List<CellComponents> DuplicateSelectableCells(UIInputView view, int count,
            LayoutGroup layout, CellComponents template, Func<bool> selected, Action<int> select,
            Action<CellComponents, int> configure)
        {
            if (!layout) throw new ArgumentNullException(nameof(layout));
            if (select == null) throw new ArgumentNullException(nameof(select));
            var result = new List<CellComponents>();
            try
            {
                for (var i = 0; i < count; i++)
                {
                    // Copies the loop counter, which is shared across iterations; without the copy
                    // every callback would see the final value, count.
                    var cellIndex = i;
                    result.Add(CreateSelectableCell(view, template, layout.transform, cellIndex, selected,
                        _ => select(cellIndex), cell => configure?.Invoke(cell, cellIndex)));
                }
                return result;
            }
            catch
            {
                // Hides each cell at once because Destroy in play mode is deferred to the end of
                // the frame. In edit mode DestroyImmediate is used instead, and the rethrow keeps
                // the original exception.
                foreach (var cell in result)
                {
                    cell.gameObject.SetActive(false);
                    if (Application.isPlaying) UnityEngine.Object.Destroy(cell.gameObject);
                    else UnityEngine.Object.DestroyImmediate(cell.gameObject);
                }
                throw;
            }
        }

        /// <summary>
        /// The list can hold nulls if the layout or template is missing, and it is empty when
        /// cellCount is zero or negative.
        /// </summary>
        public static List<CellComponents> DuplicateCell(UIInputOwner owner, int cellCount, LayoutGroup layoutGroup, CellComponents cellComponents)
        {
            var cellComponentsList = new List<CellComponents>();
            for (var i = 0; i < cellCount; i++)
            {
                var cell = DuplicateCell(owner, layoutGroup, cellComponents);
                cellComponentsList.Add(cell);
            }
            return cellComponentsList;

        }
        public static CellComponents DuplicateCell(UIInputOwner owner, LayoutGroup layoutGroup, CellComponents cellComponents)
        {
            if (!layoutGroup || !cellComponents) return null;
            return UIInputFactory.Create(owner, cellComponents, layoutGroup.transform, false);
        }
    }
}
