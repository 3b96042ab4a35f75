/*
 * Holds one order slot and fills it with orders rolled by NewOrderRoller for a chosen or random
 * orderer and level. Each attempt rejects an order for the item currently in progress unless its
 * goal is below the progress count, and tries again up to RetryCount times. Orderers are limited
 * to those TaxPatronLockService allows. An accepted order gets a crowdfunding name when one is
 * found.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Crowdfunding;
using Items.Orders.OrderPoolHelpers;
using Tax;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers;

public class OrderSlot
{
	internal const int RetryCount = 1000;
	private readonly List<Patron> _ordererCandidates;
	private readonly OrderLevelManager _orderLevelManager;
	private readonly NewOrderRoller _newOrderRoller;

	private readonly Func<(string itemID, int itemCount)> _getCurrentProgress;

	public IOrder CurrentOrder { get; private set; }

	// NOTE: _ordererCandidates must contain 'None' in 0 Index
	public OrderSlot(NewOrderRoller newOrderRoller, OrderLevelManager orderLevelManager, List<Patron> ordererCandidate, Func<(string itemID, int itemCount)> getCurrentProgress)
	{
		_orderLevelManager = orderLevelManager;
		_newOrderRoller = newOrderRoller;
		_ordererCandidates = ordererCandidate;
		_getCurrentProgress = getCurrentProgress;
	}

	public void DeleteOrder()
	{
		CurrentOrder = null;
	}

	/// <summary>
	/// A locked requested orderer is dropped. After each rejected attempt a random orderer replaces
	/// it, but a given level stays fixed. After RetryCount misses it logs a warning, returns null
	/// and leaves CurrentOrder unchanged.
	/// </summary>
	public IOrder SetNewOrder(Patron? newOrdererNullable = null, int? nextOrderLevelNullable = null)
	{
		// Progress is read once, so every attempt compares against the same values.
		var (itemID, itemCount) = _getCurrentProgress();

		if (newOrdererNullable.HasValue && !TaxPatronLockService.CanChooseOrderer(newOrdererNullable.Value))
		{
			newOrdererNullable = null;
		}

		for (var i = 0; i < RetryCount; i++)
		{
			var newOrderer = newOrdererNullable ?? RollRandomOrderer();
			newOrdererNullable = newOrderer;
			int orderLevel;
			if (!nextOrderLevelNullable.HasValue)
			{
				orderLevel = _orderLevelManager.GetRandomLevel();
			}
			else
			{
				orderLevel = nextOrderLevelNullable.Value;
			}

			var rollConfig = new OrderRollConfig(newOrderer, new OrderLevel(orderLevel));
			var newOrder = _newOrderRoller.CreateRandomOrderClone(rollConfig);
			if (newOrder != null)
			{
				var demand = newOrder.Demand;
				// Takes an order for the item already in progress only when its goal is below the
				// current count.
				if (demand.GetDemandedID() != itemID || demand.GetGoalCount() < itemCount)
				{
					var orderName = CrowdfundingCompanyNameSelector.SelectOrdererName(newOrder.Orderer);
					if (!string.IsNullOrEmpty(orderName))
					{
						newOrder.SetOrderName(orderName);
					}

					CurrentOrder = newOrder;
					return newOrder;
				}
			}

			newOrdererNullable = RollRandomOrderer();
		}

		Debug.LogWarning("Null order set");
		return null;
	}

	public IOrder SetNewOrderMatching(Patron newOrderer, int nextOrderLevel,
		Predicate<IOrder> predicate)
	{
		if (predicate == null) throw new ArgumentNullException(nameof(predicate));

		// Unlike SetNewOrder, the orderer and level never change between attempts. A locked
		// orderer or a null roll returns null at once, with no warning.
		if (!TaxPatronLockService.CanChooseOrderer(newOrderer)) return null;

		var (itemID, itemCount) = _getCurrentProgress();
		var rollConfig = new OrderRollConfig(
			newOrderer, new OrderLevel(nextOrderLevel));
		for (var i = 0; i < RetryCount; i++)
		{
			var newOrder = _newOrderRoller
				.CreateRandomOrderClone(rollConfig, predicate);
			if (newOrder == null) return null;

			var demand = newOrder.Demand;
			if (demand.GetDemandedID() != itemID ||
				demand.GetGoalCount() < itemCount)
			{
				var orderName = CrowdfundingCompanyNameSelector
					.SelectOrdererName(newOrder.Orderer);
				if (!string.IsNullOrEmpty(orderName))
				{
					newOrder.SetOrderName(orderName);
				}

				CurrentOrder = newOrder;
				return newOrder;
			}
		}

		Debug.LogWarning("Null matching order set");
		return null;
	}

	private Patron RollRandomOrderer()
	{
		// Picks evenly among choosable candidates. With candidates c0..c3 and c2 locked, 3 are
		// unlocked. If Range(0, 3) returns 2, the loop passes c0 (2→1) and c1 (1→0), skips the
		// locked c2, and returns c3.
		var unlockedCount = 0;
		for (var i = 0; i < _ordererCandidates.Count; i++)
		{
			if (TaxPatronLockService.CanChooseOrderer(_ordererCandidates[i]))
			{
				unlockedCount++;
			}
		}

		// With no choosable candidate it falls back to candidate 0, or to Patron.Gehenna when the
		// list is empty.
		if (unlockedCount <= 0)
		{
			return _ordererCandidates.Count > 0
				? _ordererCandidates[0]
				: Patron.Gehenna;
		}

		var selectedUnlockedIndex = UnityEngine.Random.Range(0, unlockedCount);
		for (var i = 0; i < _ordererCandidates.Count; i++)
		{
			var orderer = _ordererCandidates[i];
			if (!TaxPatronLockService.CanChooseOrderer(orderer))
			{
				continue;
			}

			if (selectedUnlockedIndex-- <= 0)
			{
				return orderer;
			}
		}

		return Patron.Gehenna;
	}
}
