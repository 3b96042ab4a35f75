/*
 * An immutable before-and-after snapshot of one cell. As built by InventoryDB.SetCellItem, the Old
 * and New values never both match, because an unchanged cell sends no event.
 */
namespace Items.Inventory;

/// <summary>
/// インベントリのセル変更 1 件分の情報。
/// InventoryDB.OnCellChanged から配信される。
/// </summary>
public readonly struct InventoryCellChangeEvent
{
	public readonly int CellId;
	public readonly string OldItemID;
	public readonly int OldCount;
	public readonly string NewItemID;
	public readonly int NewCount;

	public InventoryCellChangeEvent(int cellId, string oldItemID, int oldCount, string newItemID, int newCount)
	{
		CellId = cellId;
		OldItemID = oldItemID;
		OldCount = oldCount;
		NewItemID = newItemID;
		NewCount = newCount;
	}
}
