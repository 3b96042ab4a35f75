/*
 * Links the inventory window's cell cursor to an InventoryDB. Each getter reads the cursor's
 * current cell when called and looks it up in the DB, so the results follow cursor moves without
 * caching. onMove passes on the cursor's move stream.
 */
using R3;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;
using Utility.StringFormatter;

namespace Items.Inventory;

public class InventoryIndex
{
	private readonly CellIndex _index;
	private readonly InventoryDB _db;
	public readonly Observable<int> onMove;

	public InventoryIndex(InventoryWindow window, InventoryDB db)
	{
		_index = window.GetCellIndex();
		onMove = _index.OnMove;
		_db = db;
	}

	public int GetCurrentSelectedID()
	{
		return _index.GetCurrent();
	}
	
	public string GetCurrentItemID()
	{
		return _db.ItemID(GetCurrentSelectedID());
	}
	
	public int GetCurrentItemCount()
	{
		return _db.ItemCount(GetCurrentSelectedID());
	}

	public string GetCurrentItemCountText()
	{
		return NumberFormatter.Format(GetCurrentItemCount());
	}

	public Sprite GetCurrentItemSprite()
	{
		return _db.ItemSprite(GetCurrentSelectedID());
	}

	public CellIndex GetCellIndex()
	{
		return _index;
	}
}
