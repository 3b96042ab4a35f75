/*
 * Builds a new session's starting inventory and deposits it through the inventory's depositor
 * during construction. Tutorial games get one Wand. Other modes start from a fixed set, then add
 * one catalyst reward per initial patron and any perk-granted items, summing counts when an ID
 * repeats. The merged table is numbered and deposited entry by entry, so the depositor's
 * conversion rules apply to each starting item.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Fams;
using GameState;
using Player;
using Unlocks.Perks;
using Utility.SaveData;

namespace Items.Inventory;

public class InitialItems
{
	private readonly InventoryDepositor _inventoryDepositor;

	private readonly InventoryDB _inventoryDB;

	/// <summary>
	/// The deposits happen in the constructor, so the manager's depositor and DB must already be
	/// usable when this object is created.
	/// </summary>
	public InitialItems(InventoryManager inventoryManager, Patron[] initialPatrons, GameMode gameMode = GameMode.NormalGame)
	{
		_inventoryDepositor = inventoryManager.GetDepositor();
		_inventoryDB = inventoryManager.GetDB();
		if (gameMode != GameMode.TutorialGame)
		{
			GiveItem(initialPatrons);
		}
		else
		{
			GiveItemTutorial();
		}
	}

	private void GiveItemTutorial()
	{
		var initialItems = new Dictionary<string, int>
		{
			{ "Wand", 1 }
		};
		GiveInternal(initialItems);
	}

	private void GiveItem(Patron[] initialPatrons)
	{
		var initialItems = new Dictionary<string, int>
		{
			{"Wand", 1},
			{"Summon-Conveyor", 40},
			{"Summon-Worker", 2}
		};
		
		void AddPatronInitialItem()
		{
			foreach (var patron in initialPatrons)
			{
				var catalyst = Patrons.SUMMON_CATALYST[patron];
				var itemCount = FamTypes.CATALYST_REWARD[catalyst];
				// Repeated catalysts add up, so two patrons sharing a catalyst each add their
				// reward count to one entry.
				if (!initialItems.TryAdd(catalyst, itemCount))
					initialItems[catalyst] += itemCount;
			}
		}
		
		void AddPerkInitialItems()
		{
			foreach (var (itemId, itemCount) in PerkEffectService.GetInitialItems())
			{
				if (!initialItems.TryAdd(itemId, itemCount))
					initialItems[itemId] += itemCount;
			}

			var maxOutBonusConveyor =
				PerkGameSessionService.GetMaxOutGehennaInitialItemCount("Summon-Conveyor");
			if (maxOutBonusConveyor > 0)
				initialItems["Summon-Conveyor"] += maxOutBonusConveyor;
		}
		
		AddPatronInitialItem();
		AddPerkInitialItems();
		GiveInternal(initialItems);
	}

	private void GiveInternal(Dictionary<string, int> initialItems)
	{
		var initialInventory = new Dictionary<int, (string Item1, int Item2)>();
		var i = 0;
		foreach (var (item1, item2) in initialItems)
		{
			initialInventory.Add(i, (item1, item2));
			i++;
		}

		if (initialInventory == null)
		{
			throw new ArgumentNullException("initialInventory");
		}

		var num = initialInventory.Count;
		// Entry j is deposited only while j is below the entry count, so at most cellIDEnd + 1
		// entries go in. With 3 entries and 10 cells, j = 0..2 deposit and j = 3..9 are skipped.
		for (var j = InventoryDB.CellIDStart; j <= _inventoryDB.cellIDEnd; j++)
		{
			if (j >= num)
				continue;
			
			var item = initialInventory[j].Item1;
			var num2 = initialInventory[j].Item2;
			_inventoryDepositor.Deposit(item, num2);
		}
	}
}
