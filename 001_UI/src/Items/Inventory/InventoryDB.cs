/*
 * Holds a fixed number of cells keyed 0..cellCount-1, each with an item ID and count, and owns the
 * depositor and withdrawer that change them. Cell writes go through SetCellItem. It publishes a
 * change event at once, or queues it while EconomyNotificationScope is deferring. Cells start as
 * "None" with count 0, and the depositor and exchange plan treat that ID as an empty cell.
 */
using System.Collections.Generic;
using GameState;
using Items.ValueCountSettings;
using R3;
using Unity.VisualScripting;
using UnityEngine;
using Utility.StringFormatter;

namespace Items.Inventory;

public class InventoryDB : IValueCountRecorder
{
	private readonly InventoryDepositor _inventoryDepositor;
	private readonly InventoryWithdrawer _inventoryWithdrawer;

	public const int CellIDStart = 0;

	public readonly int cellIDEnd;

	public InventoryDepositor GetDepositor() => _inventoryDepositor;
	public InventoryWithdrawer GetWithdrawer() => _inventoryWithdrawer;

	// インベントリのセル変更を通知する Observable
	public Observable<InventoryCellChangeEvent> OnCellChanged => _cellChanged;

	public Dictionary<int, ItemCount> StoragedItems { get; private set; } = new();

	public int GetCount(string itemID)
	{
		var sum = 0;
		foreach (var keyValuePair in StoragedItems)
		{
			if (keyValuePair.Value.ItemID == itemID)
				sum = Player.ZALRALIAParamLimits.ClampInt((long)sum + keyValuePair.Value.Count, Player.ZALRALIAParamLimits.RECORD_MIN, Player.ZALRALIAParamLimits.RECORD_MAX);
		}
		return sum;
	}
	
	private int _cellCapacity;
	public int GetCellCapacity => _cellCapacity;
	public void SetCapacity(int capacity)
	{
		capacity = Mathf.Clamp(capacity, 0, int.MaxValue);
		_cellCapacity = capacity;
	}
	
	private readonly Subject<InventoryCellChangeEvent> _cellChanged = new();

	public InventoryDB(int cellCount, int cellCapacity, bool isPlaySE = false)
	{
		RegisterNone(cellCount);
		// With cellCount 0 this is -1, and loops bounded by cellIDEnd do not run.
		cellIDEnd = cellCount - 1;

		_cellCapacity = cellCapacity;
		_inventoryDepositor = new InventoryDepositor(this, isPlaySE);
		_inventoryWithdrawer = new InventoryWithdrawer(this, isPlaySE);
	}

	public List<int> GetKeys() => new(StoragedItems.Keys);
	public string ItemID(int cellID) => StoragedItems[cellID].ItemID;
	public int ItemCount(int cellID) => StoragedItems[cellID].Count;
	public Sprite ItemSprite(int cellID) => ItemParamGetter.GetSprite(ItemID(cellID));

	public void SetCellItem(int cellID, string itemID, int count)
	{
		// Indexing throws for cell IDs outside 0..cellIDEnd. The stored ItemCount is changed in
		// place, so its old values are read first for the event.
		var current = StoragedItems[cellID];
		var oldItemID = current.ItemID;
		var oldCount = current.Count;
		// 値が不変の場合は通知を出さない
		if (oldItemID == itemID && oldCount == count)
			return;

		if (oldItemID != itemID)
		{
			current.SetItemID(itemID);	
		}
		current.SetCount(count);
		var change = new InventoryCellChangeEvent(cellID, oldItemID, oldCount, itemID, count);
		if (EconomyNotificationScope.IsDeferring)
		{
			EconomyNotificationScope.Enqueue(() => _cellChanged.OnNext(change));
			return;
		}
		_cellChanged.OnNext(change);
	}

	private void RegisterNone(int cellCount)
	{
		for (var i = 0; i < cellCount; i++)
			StoragedItems.Add(i, new ItemCount("None", 0));
	}

	public (bool, int) GetAnyContainsIndex()
	{
		// Scans from the highest cell down and returns the last non-empty cell. With counts only
		// in cells 0 and 3 it yields (true, 3).
		for (var i = cellIDEnd; i >= 0; i--)
		{
			if (ItemCount(i) > 0)
				return (true, i);
		}

		return (false, -1);
	}

	public bool AddRecord(ValueCount valueCount)
	{
		if (valueCount is not ItemCount itemCount)
			return false;

		// Only the success flag is returned. After a partial deposit, the cells that were filled
		// stay filled.
		return _inventoryDepositor.Deposit(itemCount).Item1;
	}

	public bool TryConsume(ValueCount valueCount)
	{
		if (valueCount is not ItemCount itemCount)
			return false;

		return _inventoryWithdrawer.Withdraw(itemCount);
	}
}
