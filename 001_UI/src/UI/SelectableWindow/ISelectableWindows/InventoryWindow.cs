/*
 * Cell window for an inventory: each cell's action passes its own index to HandleCellInput. For
 * player inventory cells, SubscribeAnimation plays an add animation when the matching depositor
 * slot changes. Only the constructor taking CellComponents makes Cancel close the window.
 */
using System.Collections.Generic;
using R3;
using UI.SelectableWindow.Cell;
using UnityEngine.UI;

namespace UI.SelectableWindow.ISelectableWindows
{
    public class InventoryWindow : WindowWithCells
    {
        public List<PlayerInventoryCellComponents> PlayerCellList => _playerCellList;

        // プレイヤーインベントリのセルのコンポーネントのリスト(拡大機能用)
        private readonly List<PlayerInventoryCellComponents> _playerCellList = new List<PlayerInventoryCellComponents>();

        public InventoryWindow(WindowSwitcher switcher, LayoutGroup layoutGroup, int cellCount,
            CellComponents cellComponents)
            : base(switcher, layoutGroup, cellCount, cellComponents, layoutGroup.transform.parent)
        {
            CancelActionPerformed += OnCancelPerformed;
        }

        public InventoryWindow(WindowSwitcher switcher, LayoutGroup layoutGroup, int cellCount,
            PlayerInventoryCellComponents cellComponents)
            : base(switcher, layoutGroup, cellCount, cellComponents, layoutGroup.transform.parent)
        {
        }

        /// <summary>
        /// Appends the player cells found on each call, then links cell i of that list to depositor
        /// slot i; AddTo(cell) ends each subscription with that cell's object.
        /// </summary>
        public void SubscribeAnimation(Items.Inventory.InventoryManager inventoryManager)
        {
            foreach (var cell in GetCellComponentsList())
            {
                if (cell is PlayerInventoryCellComponents playerInventoryCell)
                {
                    _playerCellList.Add(playerInventoryCell);
                }
            }

            if (_playerCellList == null) return;

            var depositer = inventoryManager.GetDepositor();
            for (var i = 0; i < _playerCellList.Count; i++)
            {
                var cell = _playerCellList[i];
                var index = i;

                // Filtering on the index makes each cell animate only for its own slot: a change
                // at slot 3 plays only on the fourth player cell.
                depositer.OnCellValueChanged
                    .Where(changedIndex => changedIndex == index)
                    .Subscribe(_ => cell.PlayItemAddAnimation())
                    .AddTo(cell);
            }
        }
        
        public override void Open(int cellCount)
        {
            base.Open(cellCount);
            
            var cellComponentsList = GetCellComponentsList();
            // Every cell in the list gets an action, each bound to its own copied index.
            for (var i = 0; i < cellComponentsList.Count; i++)
            {
                var comp = cellComponentsList[i];
                int i1 = i;
                comp.AssignAction(() => { HandleCellInput(i1);});
            }
        }

        private void OnCancelPerformed()
        {
            Close();
        }
    }
}
