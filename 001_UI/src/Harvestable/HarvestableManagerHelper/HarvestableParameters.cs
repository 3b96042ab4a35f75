/*
 * Holds the settings of one harvestable kind: toughness, a rare-drop chance that can be overridden
 * for a while, and a common and a rare drop table. Chances and counts stay within the
 * ZALRALIAParamLimits ranges because the constructor, the override and the multiplier paths all
 * clamp them. RollDropTable turns a number of rolls into at most two combined drop entries.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;
using Utility;

namespace Harvestable.HarvestableManagerHelper
{
	public class HarvestableParameters
	{
		private float _rareDropChance;
		private bool _isRareDropChanceOverriden;
		private float _overridenRareDropChance;

		public HarvestableType Type { get; }
		public int Toughness { get; private set; }
		public void SetToughness(int setToughness)=> Toughness = setToughness;

		public int GetEffectiveToughness()
		{
			return Tax.TaxHarvestPenaltyService.GetEffectiveToughness(Type, Toughness);
		}

		/// <summary>
		/// New DropTableData objects are created so that multiplying the clone's counts leaves this
		/// object's tables unchanged. Both the base chance and any active override are copied.
		/// </summary>
		public HarvestableParameters Clone()
		{
			var clone = new HarvestableParameters(
				Type,
				Toughness,
				_rareDropChance,
				new DropTableData(CommonDropTable.GetItemID,CommonDropTable.GetDropCount()),
				new DropTableData(RareDropTable.GetItemID,RareDropTable.GetDropCount()));
				
			if(_isRareDropChanceOverriden)
				clone.StartOverrideRareDropChance(_overridenRareDropChance);
				
			return clone;
		}

		/// <summary>
		/// The override is stored next to the base chance instead of replacing it, so
		/// EndOverrideRareDropChance brings back the base value. While an override is active,
		/// MultiplyDropRate changes only the base, which stays hidden until the override ends.
		/// </summary>
		public void StartOverrideRareDropChance(float overrideValue)
		{
			_overridenRareDropChance = ClampRareDropChance(overrideValue);
			_isRareDropChanceOverriden = true;
		}

		public void EndOverrideRareDropChance()
		{
			_isRareDropChanceOverriden = false;
		}

		public float GetRareDropChance()
		{
			if (!_isRareDropChanceOverriden)
				return _rareDropChance;

			return _overridenRareDropChance;
		}

		public DropTableData CommonDropTable { get; }
		public DropTableData RareDropTable { get; private set; }

		public void MultiplyRareDropCount(int multiplier) => RareDropTable.MultiplyDropCount(multiplier);
		public void MultiplyCommonDropCount(int multiplier) => CommonDropTable.MultiplyDropCount(multiplier);

		public void MultiplyDropRate(float multiplier)
		{
			_rareDropChance = ZALRALIAParamLimits.MultiplyAndClampFloat(
				_rareDropChance,
				multiplier,
				ZALRALIAParamLimits.HARVESTABLE_RARE_CHANCE_MIN,
				ZALRALIAParamLimits.HARVESTABLE_RARE_CHANCE_MAX
			);
		} 


		// 固定値 field
		public HarvestableParameters(HarvestableType type, int toughness, float rareDropChance,DropTableData commonDropTable,DropTableData rareDropTable)
		{
			Type = type;
			Toughness = toughness;
			_rareDropChance = ClampRareDropChance(rareDropChance);
			CommonDropTable = commonDropTable;
			RareDropTable = rareDropTable;
		}

		/// Round of DropTable  Judge rare or common at random
		public static (List<DropTableData>,int) RollDropTable(HarvestableParameters p, int rollCount)
		{
			int rareCount = 0;
			int commonCount = 0;
			
			float currentDropRate = p.GetRareDropChance();

			for (int i = 0; i < rollCount; i++)
			{
				if (Random.value < currentDropRate)
					rareCount++;
				else
					commonCount++;
			}

			var dropTableData = new List<DropTableData>();

			if (rareCount > 0)
				dropTableData.Add(new DropTableData(
					p.RareDropTable.GetItemID,
					ClampAggregatedDropCount(p.RareDropTable.GetDropCount(), rareCount)));
			
			if (commonCount > 0)
				dropTableData.Add(new DropTableData(
					p.CommonDropTable.GetItemID,
					ClampAggregatedDropCount(p.CommonDropTable.GetDropCount(), commonCount)));

			return (dropTableData,rareCount);
		}

		private static float ClampRareDropChance(float chance)
		{
			return ZALRALIAParamLimits.ClampFloat(chance,
				ZALRALIAParamLimits.HARVESTABLE_RARE_CHANCE_MIN,
				ZALRALIAParamLimits.HARVESTABLE_RARE_CHANCE_MAX);
		}

		/// <summary>
		/// The product is computed as a long, so a large count times many rolls cannot wrap past
		/// the int range before it is clamped.
		/// </summary>
		private static int ClampAggregatedDropCount(int dropCount, int rollCount)
		{
			return ZALRALIAParamLimits.ClampInt(
				(long)dropCount * rollCount,
				ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MIN,
				ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MAX);
		}
	}
}
