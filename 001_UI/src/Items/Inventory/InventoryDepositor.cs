/*
 * Puts items into an InventoryDB's cells in two ways. InventoryDepositor writes to the DB
 * directly: it may convert the incoming ID and count, tops up cells of the same ID before claiming
 * "None" cells, and reports each touched cell along with sound and discovery side effects.
 * InventoryExchangePlan works on a copy of the cells, applies only the cells that differ, and
 * queues the deposit notifications on EconomyNotificationScope.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Items.Delivery;
using Items.ValueCountSettings;
using R3;
using Sounds;
using Telemetry;
using UnityEngine;
using Utility.SaveData;

namespace Items.Inventory;

public readonly struct InventoryDepositResult
{
	public InventoryDepositResult(string itemID, int requestedCount, int depositedCount)
	{
		ItemID = itemID;
		RequestedCount = requestedCount;
		DepositedCount = depositedCount;
	}

	public string ItemID { get; }
	public int RequestedCount { get; }
	public int DepositedCount { get; }
	/// <summary>
	/// Example: 10 requested and 7 deposited leaves 3 remaining, so IsFullDeposit is false.
	/// </summary>
	public int RemainingCount => RequestedCount - DepositedCount;
	public bool IsFullDeposit => RemainingCount == 0;
}

internal sealed class InventoryExchangePlan
{
	private readonly InventoryDB _inventory;
	private readonly ItemCount[] _cells;
	private InventoryDepositResult _receipt;
	private bool _slimeConversion;

	/// <summary>
	/// The copy is taken here. Apply later writes the plan's values over whatever the DB then holds
	/// in any cell that differs.
	/// </summary>
	public InventoryExchangePlan(InventoryDB inventory)
	{
		_inventory = inventory;
		_cells = new ItemCount[inventory.cellIDEnd + 1];
		for (var i = 0; i < _cells.Length; i++)
			_cells[i] = new ItemCount(inventory.ItemID(i), inventory.ItemCount(i));
	}

	public bool Withdraw(string itemID, int count)
	{
		// Takes from the highest cell down and resets emptied cells to "None". It returns true
		// only when the whole count was found, and a partial removal stays in the plan either way.
		for (var i = _cells.Length - 1; i >= 0 && count > 0; i--)
		{
			var cell = _cells[i];
			if (cell.ItemID != itemID) continue;
			var amount = Math.Min(cell.Count, count);
			cell.SetCount(cell.Count - amount);
			count -= amount;
			if (cell.Count == 0) cell.SetItemID("None");
		}
		return count == 0;
	}

	public int Deposit(string itemID, int count)
	{
		var remaining = count;
		// Pass 0 tops up cells that already hold the item, and pass 1 claims "None" cells. With
		// capacity 10, cells [A:7, None, A:10] and 8 of A: cell 0 takes 3, cell 2 is full, and
		// cell 1 takes 5, so the result is 8.
		for (var pass = 0; pass < 2; pass++)
		{
			foreach (var cell in _cells)
			{
				if (remaining == 0) break;
				if (cell.ItemID != (pass == 0 ? itemID : "None")) continue;
				var free = Math.Max(0, _inventory.GetCellCapacity - cell.Count);
				var amount = Math.Min(free, remaining);
				if (amount == 0) continue;
				cell.SetItemID(itemID);
				cell.SetCount(cell.Count + amount);
				remaining -= amount;
			}
		}
		return count - remaining;
	}

	/// <summary>
	/// Call this before Apply. With the default receipt, DepositedCount is 0 and Apply queues no
	/// notifications.
	/// </summary>
	public void SetReceipt(InventoryDepositResult receipt, bool slimeConversion)
	{
		_receipt = receipt;
		_slimeConversion = slimeConversion;
	}

	public void Apply()
	{
		for (var i = 0; i < _cells.Length; i++)
		{
			var plannedCell = _cells[i];
			if (_inventory.ItemID(i) == plannedCell.ItemID &&
				_inventory.ItemCount(i) == plannedCell.Count)
				continue;
			// SetCellItem raises or defers its own cell event. The depositor's per-cell notice is
			// queued only when something was deposited.
			_inventory.SetCellItem(i, plannedCell.ItemID, plannedCell.Count);
			if (_receipt.DepositedCount > 0)
				_inventory.GetDepositor().NotifyExchangeCell(i);
		}
		if (_receipt.DepositedCount > 0)
			EconomyNotificationScope.Enqueue(() => _inventory.GetDepositor()
				.CompleteExchangeDeposit(_receipt, _slimeConversion));
	}
}

public class InventoryDepositor : IDepositor, IDisposable
{
	private readonly bool _isPlaySE;
	private readonly InventoryDB _db;
	private readonly List<(string, int)> _depositQueue = new();
	public OnDepositConvertItemExecutor ConvertItemExecutor { get; }
	private readonly CancellationTokenSource _cts = new();
	public Observable<int> OnCellValueChanged => _onCellValueChanged;
	private readonly ReactiveProperty<int> _onCellValueChanged = new();

	public InventoryDepositor(InventoryDB db, bool isPlaySE)
	{
		_db = db;
		_isPlaySE = isPlaySE;
		ConvertItemExecutor = new OnDepositConvertItemExecutor();
	}

	internal void NotifyExchangeCell(int cellID)
	{
		EconomyNotificationScope.Enqueue(() => _onCellValueChanged.OnNext(cellID));
	}

	internal void CompleteExchangeDeposit(InventoryDepositResult result,
		bool slimeConversion)
	{
		if (_isPlaySE) Sounds.UISoundPlayer.Instance?.PlayStoragedSE();
		if (_db == InventoryManager.playerInventory?.GetDB())
			EncyclopediaDiscoveryService.Fam(result.ItemID, result.DepositedCount);
		if (slimeConversion)
			SteamStatsRecorder.RecordSlimePlanSmelters(result.DepositedCount);
	}

	/// <summary>
	/// A dry run with no writes. It totals the free space in cells that are empty or hold the same
	/// converted ID. After conversion, a count of zero or less is always accepted.
	/// </summary>
	public bool CanDeposit(string addItemID, int addItemCount, bool isConvert = true)
	{
		if (isConvert)
		{
			addItemID = ConvertItemExecutor.ExecuteConvertID(addItemID);
			addItemCount = ConvertItemExecutor.ExecuteConvertCount(addItemID, addItemCount);
		}

		if(addItemCount <= 0)
			return true;
        
		for (var i = 0; i <= _db.cellIDEnd && addItemCount > 0; i++)
		{
			if(_db.ItemID(i) != "None" && _db.ItemID(i) != addItemID) continue;
			var num = Mathf.Min(_db.GetCellCapacity - _db.ItemCount(i), addItemCount);
			addItemCount -= num;
		}

		if(addItemCount <= 0)
			return true;
        
		return false;
	}

	public bool CanDepositWithoutConvert(ItemCount itemCount)
	{
		return itemCount == null ? false : CanDeposit(itemCount.ItemID, itemCount.Count, false);
	}

	private (bool, int) DepositInternal(string addItemID, int addItemCount, bool isConvert = true)
	{
		// Zero returns before conversion, so it never plays a sound or records a discovery.
		if(addItemCount == 0) return (true, 0);
		var isSlimePlanSmelterConversion = false;
        
		void RecordSlimePlanConversion(int depositedCount)
		{
			if (_db == InventoryManager.playerInventory?.GetDB())
				EncyclopediaDiscoveryService.Fam(addItemID, depositedCount);
			if (isSlimePlanSmelterConversion && depositedCount > 0)
				SteamStatsRecorder.RecordSlimePlanSmelters(depositedCount);
		}
        
		void DepositWithConvert(string id, int count, int dbIndex)
		{
			_db.SetCellItem(dbIndex, id, count);
			_onCellValueChanged.OnNext(dbIndex);
		}
        
		if (isConvert)
		{
			addItemID = ConvertItemExecutor.ExecuteConvertID(addItemID, out isSlimePlanSmelterConversion);
			addItemCount = ConvertItemExecutor.ExecuteConvertCount(addItemID, addItemCount);
		}
		
		// Conversion can change both the ID and the count. This is the converted amount, used for
		// discovery and stats.
		var originalAddItemCount = addItemCount;
		for (var i = 0; i <= _db.cellIDEnd && addItemCount > 0; i++)
		{
			if (_db.ItemID(i) == addItemID)
			{
				var itemCount = _db.StoragedItems[i].Count;
				var num = _db.GetCellCapacity - itemCount;
				if (num <= 0) continue;
				var num2 = Mathf.Min(num, addItemCount);
				DepositWithConvert(addItemID, itemCount + num2, i);
				addItemCount -= num2;
			}
		}

		// Empty cells are claimed only after every existing stack of the ID is full.
		for (var i = 0; i <= _db.cellIDEnd && addItemCount > 0; i++)
		{
			if(_db.ItemID(i) != "None") continue;

			var num = Mathf.Min(_db.GetCellCapacity, addItemCount);
			DepositWithConvert(addItemID, num, i);
			addItemCount -= num;
		}
        
		// A partial deposit is not rolled back. The filled cells remain, the deposited part is
		// still recorded, and the leftover count is returned with false.
		if (addItemCount > 0)
		{
			RecordSlimePlanConversion(originalAddItemCount - addItemCount);
			if (_isPlaySE) Sounds.UISoundPlayer.Instance?.PlayFailedSE();
			return (false, addItemCount);
		}
		
		if(_isPlaySE) Sounds.UISoundPlayer.Instance?.PlayStoragedSE();
		RecordSlimePlanConversion(originalAddItemCount);
		return (true, 0);
        
	}

	
	public (bool, int) Deposit(ItemCount itemCount)
	{
		return DepositInternal(itemCount.ItemID, itemCount.Count);
	}

	public (bool, int) DepositWithoutConvert(ItemCount itemCount)
	{
		return DepositInternal(itemCount.ItemID, itemCount.Count, false);
	}
	
	public (bool, int) Deposit(string addItemID, int addItemCount)
	{
		return DepositInternal(addItemID, addItemCount);
	}

	/// <summary>
	/// The cell-index stream is completed before it is disposed, so subscribers receive
	/// OnCompleted.
	/// </summary>
	public void Dispose()
	{
		_cts.Cancel();
		_onCellValueChanged.OnCompleted();
		_onCellValueChanged.Dispose();
		_cts.Dispose();
	}
}
