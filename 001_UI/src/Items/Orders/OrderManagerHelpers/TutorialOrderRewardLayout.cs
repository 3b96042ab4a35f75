/*
 * Assigns three distinct tutorial reward IDs to fixed slots in a shuffled order that is decided
 * once, at construction. The default constructor uses three built-in IDs and Unity's random range.
 * The other constructor accepts any three IDs and a roll function, so the order can be made
 * predictable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers;

internal sealed class TutorialOrderRewardLayout
{
	internal const int FixedSlotCount = 3;
	private readonly string[] _rewardIDs;

	internal TutorialOrderRewardLayout()
		: this(new[]
		{
			"WorkerSpeedByTime",
			"ConveyorSpeedByTime",
			"Summon-Worker"
		}, maxExclusive => UnityEngine.Random.Range(0, maxExclusive))
	{
	}

	internal TutorialOrderRewardLayout(
		IReadOnlyList<string> rewardIDs,
		Func<int, int> rollIndex)
	{
		if (rewardIDs == null) throw new ArgumentNullException(nameof(rewardIDs));
		if (rewardIDs.Count != FixedSlotCount)
			throw new ArgumentException(
				$"Exactly {FixedSlotCount} tutorial rewards are required.",
				nameof(rewardIDs));
		if (rollIndex == null) throw new ArgumentNullException(nameof(rollIndex));

		_rewardIDs = new string[FixedSlotCount];
		var seen = new HashSet<string>(StringComparer.Ordinal);
		for (var i = 0; i < rewardIDs.Count; i++)
		{
			var id = rewardIDs[i];
			if (string.IsNullOrEmpty(id) || !seen.Add(id))
				throw new ArgumentException(
					"Tutorial reward IDs must be non-empty and unique.",
					nameof(rewardIDs));
			_rewardIDs[i] = id;
		}

		// A Fisher–Yates shuffle: for [a, b, c], rolls of 0 then 1 swap slots 2 and 0 and then
		// leave slot 1, giving [c, b, a].
		for (var i = _rewardIDs.Length - 1; i > 0; i--)
		{
			var selected = rollIndex(i + 1);
			if (selected < 0 || selected > i)
				throw new InvalidOperationException(
					$"Tutorial reward roll must be in [0, {i + 1}): {selected}");
			(_rewardIDs[i], _rewardIDs[selected]) =
				(_rewardIDs[selected], _rewardIDs[i]);
		}
	}

	internal bool TryGetRewardID(int slotIndex, out string rewardID)
	{
		// The unsigned cast turns a negative index into a huge value, so one comparison rejects
		// both ends.
		if ((uint)slotIndex < (uint)_rewardIDs.Length)
		{
			rewardID = _rewardIDs[slotIndex];
			return true;
		}

		rewardID = null;
		return false;
	}
}
