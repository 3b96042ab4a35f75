/*
 * A single-cell crafting inventory named after its result's ID that keeps the result value count
 * it stands for.
 */
using Items.ValueCountSettings;

namespace Items.Inventory.Crafting
{
    /// <summary>
    /// クラフト作成中に完成品の一時保管先として使う作業机在庫。
    /// </summary>
    public class CraftResultInventory : CraftInventoryBase
    {
        public ValueCount Result { get; }

        public CraftResultInventory(ValueCount result)
            : base(result.Key.GetID())
        {
            Result = result;
        }
    }
}
