/*
 * Builds the orderer lists for a game mode from the stored current patrons. When none are stored
 * it falls back to Lucifer, Leviathan and Satan and logs that it did.
 */
using System.Collections.Generic;
using BaseSystem;
using GameState;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers;

public class OrdererSelector
{
	private readonly List<Patron> _ordererList;

	public List<Patron> OrdererList => _ordererList;

	public List<Patron> UniqueOrdererList => _uniqueOrdererList;

	public List<Patron> _uniqueOrdererList = new();

	// NOTE: index 0 is 'None'
	public OrdererSelector(GameMode gameMode)
	{
		// Index 0 holds Patron.Gehenna ahead of the patrons. UniqueOrdererList gets the same
		// patrons without it.
		_ordererList = new List<Patron>{Patron.Gehenna};
		_ordererList.AddRange(SelectCandidateFromInitialPointData(gameMode));
		_uniqueOrdererList.AddRange(SelectCandidateFromInitialPointData(gameMode));
	}

	private Patron[] SelectCandidateFromInitialPointData(GameMode gameMode)
	{
		var patrons = StaticStateHolders.CurrentPatrons.Get(gameMode);
		if (patrons is null)
		{
			patrons = new []
			{
				Patron.Lucifer,
				Patron.Leviathan,
				Patron.Satan
			};
			Debug.Log("UseBackupPatronData");
		}

		return patrons;
	}
}
