/*
 * Builds the starting tag counts from the current difficulty and perk unlocks; difficulties
 * ordered at or above Invested and Takeover get fewer supplies, and a perk grant for a tag already
 * present adds to its count instead of replacing it.
 */
using System.Collections.Generic;
using GameState;
using Unlocks.Perks;

namespace Buff.BuffManagerHelpers
{
	public class InitialBuffs
	{
		private readonly Dictionary<string, int> _tagDict;

		public InitialBuffs()
		{
			_tagDict = new();

			// コンベア用の物資を所持
			Difficulty difficulty = StaticStateHolders.CurrentDifficulty.Get;
			int initialSupplies = difficulty < Difficulty.Invested ? 20 : 10;
			_tagDict.Add("ConveyorSupplies", initialSupplies);

			// 空き地用の物資を所持
			int initialLandSupplies = difficulty < Difficulty.Takeover ? 3 : 1;
			_tagDict.Add("FreeLandSupplies", initialLandSupplies);

			// アンロックによる初期バフ
			foreach ((string tagID, int count) in PerkEffectService.GetInitialBuffs())
			{
				if (!_tagDict.TryAdd(tagID, count))
				{
					_tagDict[tagID] += count;
				}
			}
		}

		public Dictionary<string, int> GetDict()
		{
			return _tagDict;
		}
	}
}
