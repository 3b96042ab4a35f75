/*
 * Records what a fam was summoned with: the paid item, stored with a count of one, the global
 * address, and a callback used for the cell parent-edit check.
 */
using Items.ValueCountSettings;
using System;
using UnityEngine;

namespace Fams
{
    
    public class FamSummonPropertyKeeper
    {
        /// <summary>
        /// 召喚に使用したアイテム
        /// </summary>
        public readonly ItemCount paidItemCount = new ItemCount("None", 0);

        public readonly Vector2Int globalAddress;
        
        // CellParentEdit判定用デリゲート.
        public Func<bool> _isOwnParentGrid;
        // ファム召喚時の情報を保存するクラス
        public FamSummonPropertyKeeper(string itemID, Vector2Int inGlobalAddress, Func<bool> isOwnParentGrid)
        {
            paidItemCount.SetItemID(itemID);
            paidItemCount.SetCount(1);
            globalAddress = inGlobalAddress;
            _isOwnParentGrid = isOwnParentGrid;
        }
    }
}
