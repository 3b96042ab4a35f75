/*
 * Shared base for crafting-table inventories: a single cell with int.MaxValue capacity and no
 * sound effects.
 */
using Items.Craft;
using Items.ValueCountSettings;

namespace Items.Inventory.Crafting
{
    /// <summary>
    /// クラフト作成中に使う作業机在庫の共通基底。
    /// CellCount の値はここに置く。
    /// </summary>
    public class CraftInventoryBase : InventoryManager
    {
        private const int CellCount = 1;

        /// <summary>
        /// Reads cell 0, which is the only cell these inventories have.
        /// </summary>
        public int CurrentContainCount => GetDB().StoragedItems[0].Count;

        protected CraftInventoryBase(string namePrefix)
            : base(namePrefix, CellCount, int.MaxValue, false)
        {
        }
    }
}
