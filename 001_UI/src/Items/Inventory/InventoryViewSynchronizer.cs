/*
 * Mirrors an InventoryDB into UI cells while its window token is active. A token stream sets an
 * open flag; when that flag turns true, every DB cell is redrawn in full, and while it stays true
 * each cell-change event redraws just that one cell. The second constructor drives a single
 * item-view cell's count instead of a grid of cells.
 */
using R3;
using System;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using System.Collections.Generic;

namespace Items.Inventory
{
    public class InventoryViewSynchronizer
    {
        /// <summary>
        /// Derived from the window token; starts false, so nothing is drawn until a matching token
        /// arrives.
        /// </summary>
        private readonly ReactiveProperty<bool> _isOpen = new(false);
        public InventoryViewSynchronizer(  List<CellComponents> cells,
            InventoryDB db,
            Guid resultInventoryToken,
            Observable<Guid?> windowToken)
        {
            // いまアクティブなWindowがこのIndexか
            windowToken.Subscribe(token => _isOpen.Value =
                token.HasValue && token.Value == resultInventoryToken);

            // OpenupsIndex切り替え時：全CellをDB値で復元（Clear は呼ばない）
            _isOpen.Where(isOpen => isOpen).Subscribe(_ =>
            {
                // The DB's cell keys are used as indices into the cells list, so that list must
                // cover every key.
                foreach (var kv in db.StoragedItems)
                {
                    Sync(cells[kv.Key], kv.Value.ItemID, kv.Value.Count);
                }
            });

            // 開いている間のみ個別Cell差分を反映
            db.OnCellChanged.Subscribe(x =>
            {
                // Changes made while closed are not drawn now; the next full refresh on opening
                // picks them up.
                if (_isOpen.Value) Sync(cells[x.CellId], x.NewItemID, x.NewCount);
            });
        }

        private void Sync(CellComponents cell, string itemID, int count)
        {
            var sprite = ItemParamGetter.GetSprite(itemID);
            SetCountText(cell, count);
            SetSprite(cell, sprite);
        }

        private void SetCountText(CellComponents cell, int count)
        {
            // Counts of 0 or 1 show no text; 5 shows its formatted number.
            var text = count <= 1 ? "" : Utility.StringFormatter.NumberFormatter.Format(count);
            cell.SetText(text);
        }

        private void SetSprite(CellComponents cell, UnityEngine.Sprite sprite)
        {
            cell.SetImageSprite(sprite);
        }

        //! Openups専用（動的セル生成用）
        public InventoryViewSynchronizer(ItemViewCellComponents viewCell,
            InventoryDB db,
            Guid resultInventoryToken,
            Observable<Guid?> windowToken)
        {
            windowToken.Subscribe(token => _isOpen.Value =
                token.HasValue && token.Value == resultInventoryToken);

            _isOpen.Where(isOpen => isOpen).Subscribe(_ =>
            {
                // Each entry overwrites the last, so after a refresh the view shows the count of
                // the last cell enumerated.
                foreach (var kv in db.StoragedItems)
                {
                    Sync(viewCell, kv.Value.Count);
                }
            });

            db.OnCellChanged.Subscribe(x =>
            {
                if (_isOpen.Value) Sync(viewCell, x.NewCount);
            });
        }

        private void Sync(ItemViewCellComponents cell, int count)
        {
            cell.SetCount(count);
        }

    }
}
