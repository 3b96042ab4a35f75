/*
 * Removes items from an InventoryDB. CheckStock compares the total held against the demand and
 * caches the matching cells in descending index order. Withdraw calls it first and then drains
 * those cached cells one at a time, clearing emptied cells to "None". It plays a failure sound
 * effect on shortage when enabled. The single-box methods work on one given cell.
 */
using System.Collections.Generic;
using UnityEngine;
using Sounds;
using Items.ValueCountSettings;

namespace Items.Inventory
{
    public class InventoryWithdrawer
    {
        private readonly bool _playSE;
        private readonly InventoryDB _db;

        /// <summary>
        /// A buffer reused across calls so that each check does not allocate a new list.
        /// </summary>
        private readonly List<int> _checkStockList = new();
        /// <summary>
        /// Written by CheckStock and read by Withdraw; it is valid only right after a successful
        /// check.
        /// </summary>
        private int[] _withdrawCellsArray;

        public InventoryWithdrawer(InventoryDB db, bool playSE)
        {
            //SEなら再生する。
            _playSE = playSE;
            _db = db;
        }

        public bool CheckStock(string demandId, int demandCount)
        {
            // Compares against the total across all cells, so a demand can be spread over several
            // cells.
            var stock = _db.GetCount(demandId);
            if (stock < demandCount) 
                return false;

            _checkStockList.Clear();

            //必要なアイテムが入っているCellの羅列。
            var candiateCells = _checkStockList;
            foreach (var kvp in _db.StoragedItems)
            {
                if (kvp.Value.ItemID == demandId)
                {
                    candiateCells.Add(kvp.Key);
                }
            }

            // Cell番号の降順にソート
            candiateCells.Sort((a, b) => b.CompareTo(a));
            //使うための配列化
            _withdrawCellsArray = candiateCells.ToArray();
            return true;
        }

        public bool Withdraw(ItemCount itemCount)
        {
            return Withdraw(itemCount.ItemID, itemCount.Count);
        }

        // Withdraw（一つのInventoryID）
        //      アイテムが足りない場合：`false`を返すのみ。
        //      アイテムが足りている場合：指定した数を指定したID分を`Withdraw`
        public bool Withdraw(string demandId, int demandCount)
        {
            var clearId = "None";    //? null にすると String上書きできない。

            if (!CheckStock(demandId, demandCount))
            {
                //SE
                if (_playSE)
                    UISoundPlayer.Instance?.PlayFailedSE(true);

                return false;
            }

            foreach (var cell in _withdrawCellsArray)
            {
                //Query
                var itemCount = _db.ItemCount(cell);

                //Snapshot
                var storagedItem = _db.StoragedItems[cell];

                // For example, a demand of 7 with cell 4 holding 5 and cell 2 holding 10: cell 4
                // is cleared and the demand drops to 2, then cell 2 is set to 8 and the method
                // returns.
                if (itemCount > demandCount)
                {
                    //保管できる数から必要な数引いて戻り値作成
                    var result = itemCount - demandCount;

                    _db.SetCellItem(cell, storagedItem.ItemID, result);
                    return true;
                }
                else if (itemCount <= demandCount)
                {
                    //必要な数から保管できる数を引く（ループで次の人につなげる）
                    demandCount -= itemCount;

                    _db.SetCellItem(cell, clearId, 0);
                }
            }
            // Reached when the cleared cells used up the demand exactly.
            return true;
        }

        public bool CheckStockSingleBox(int demandCount,int cellID)
        {
            // Compares only the count in that cell, not its item ID.
            var itemCount =  _db.ItemCount(cellID);
            var result = itemCount >= demandCount;
            return result;
        }
        
        public bool WithdrawSingleBox(int demandCount,int cellID)
        {
            var clearId = "None";    //? null にすると String上書きできない。
            var check = CheckStockSingleBox(demandCount,cellID);

            if (check)
            {
                var storagedItem = _db.StoragedItems[cellID];

                // Taking the exact amount empties the cell and resets it to "None" with a count of
                // 0.
                if (demandCount == storagedItem.Count)
                {
                    _db.SetCellItem(cellID, clearId, 0);
                }
                else
                {
                    _db.SetCellItem(cellID, storagedItem.ItemID, storagedItem.Count - demandCount);
    
                }
                return true;
            }
            else
            {
                return false;
            }
        }
         
    }

}
