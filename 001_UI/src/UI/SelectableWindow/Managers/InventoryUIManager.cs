/*
 * Shows an inventory in a window with at most ten cells. OpenUI builds the InventoryWindow on
 * first use, which needs the window switcher to be set first. It then sizes the cell index to the
 * inventory's cell count and opens the window. ActiveInventoryToken holds the token of the
 * inventory on screen and goes back to null when the window is hidden. Subscribers can use it to
 * tell which inventory is open. GetWindow builds the window lazily in the same way, so callers can
 * ask for it before any inventory has been opened.
 */
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;
using UnityEngine.Serialization;
using Items.Inventory;
using R3;
using System;
using System.Collections.Generic;
using TMPro;

namespace UI.SelectableWindow.Managers
{
    public class InventoryUIManager : WindowWithCellUIManager
    {
        [FormerlySerializedAs("_chestNameText")]
        [SerializeField] private TextMeshProUGUI _inventoryNameText;
        /// <summary>
        /// Observable token of the inventory now shown; null while no inventory window is open.
        /// </summary>
        public ReactiveProperty<Guid?> ActiveInventoryToken { get; } = new ReactiveProperty<Guid?>(null);
        private const int CellsMax = 10;

        public void OpenUI(InventoryManager inventory)
        {
            if (!CanOpenWindow())
            {
                return;
            }

            if (window == null)
            {
                // The window is created lazily, so the first OpenUI also performs the setup done
                // in InitializeWindow.
                InitializeWindow();
            }

            int count = inventory.GetCellCount();

            SetCells(count);
            OpenWindow(count);
            // Set only after the window is open, so subscribers see a token only for a window that
            // actually opened.
            ActiveInventoryToken.Value = inventory.InventoryToken;
        }

        void CloseUI()
        {
            HideWindow();
            ActiveInventoryToken.Value = null;
        }

        void InitializeWindow()
        {
            if (!isSetSwitcher)
            {
                throw new Exception("Cannot initialize window without setting switcher.");
            }
            // The window is created once with room for CellsMax cells; SetCells later shows only
            // as many as each inventory needs.
            window = new InventoryWindow(windowSwitcher, _layoutGroup, CellsMax, _cellComponents);
            // A newly built window starts hidden and with no active token until an inventory is
            // opened into it.
            CloseUI();
        }

        void SetCells(int cellCount)
        {
            if (window == null) return;

            // Caps the count at the window's capacity; for example, a 12-cell inventory is shown
            // as 10 cells and a warning is logged.
            if (cellCount > CellsMax)
            {
                cellCount = CellsMax;
                Debug.LogWarning("cell is too big");
            }

            Cell.CellIndex cellIndex = new Cell.CellIndex(cellCount);
            window.SetIndex(cellIndex);

            // Enables exactly the first cellCount cell objects and disables the rest.
            HideExceededCells(window.GetCellComponentsList(), cellCount);
        }

        void HideExceededCells(List<Cell.CellComponents> cells, int needCellCount)
        {
            // With 10 cell components and needCellCount 6, indices 0 to 5 are activated and 6 to 9
            // are deactivated. Every cell is set explicitly, so cells hidden by a larger earlier
            // inventory are shown again.
            for (int i = 0; i < cells.Count; i++)
            {
                GameObject cellObject = cells[i].GetGameObject();

                if (i >= needCellCount)
                {
                    cellObject.SetActive(false);

                    continue;
                }

                cellObject.SetActive(true);
            }
        }

        /// <summary>
        /// ウィンドウの取得（初期化前なら必要に応じて生成）
        /// </summary>
        public override WindowWithCells GetWindow()
        {
            if (window == null)
            {
                InitializeWindow();
            }
            return base.GetWindow();
        }
    }
}
