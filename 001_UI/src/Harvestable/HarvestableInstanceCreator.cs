/*
 * Builds the catalogue of harvestable configurations. Each call returns a new list with one
 * HarvestableConfig per HarvestableType. The entries are made through separate factory methods for
 * plants, rocks, safes and one type that yields nothing. Plant and rock entries pair a type with
 * one item ID and some numeric settings. Safe entries also carry a second item string, which is
 * "None" in every entry here. Because the list is rebuilt on each call, a caller can change what
 * it receives without affecting later calls.
 */
using System.Collections.Generic;
using Harvestable.HarvestableManagerHelper;

namespace Harvestable
{
	public static class HarvestableInstanceCreator
	{
		public static List<HarvestableConfig> CreateInstance()
		{
			// The last entry, SafeOpened, comes from CreateNothingCanHarvest with only a type and
			// one number and names no item. This sets it apart from Safe1 to Safe8, which all go
			// through CreateSafe.
			return new List<HarvestableConfig>
			{
				//Plant ---------------------
				HarvestableConfig.CreatePlant(HarvestableType.Tree, "Wood", 3, 0.2f, 1, 2),
				HarvestableConfig.CreatePlant(HarvestableType.LemonTree, "Lemon", 3, 0.2f, 1, 2),
				HarvestableConfig.CreatePlant(HarvestableType.OliveTree, "Olive", 3, 0.2f, 1, 2),
				HarvestableConfig.CreatePlant(HarvestableType.BeeHive, "Wax", 3, 0.2f, 1, 2),
				HarvestableConfig.CreatePlant(HarvestableType.MushroomTree, "Mushroom", 3, 0.2f, 1, 2),
				HarvestableConfig.CreatePlant(HarvestableType.CoinTree, "Coin", 3, 0.2f, 5, 10),

				//Rock -----------------------
				HarvestableConfig.CreateRock(HarvestableType.IronRock, "IronOre", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.GoldRock, "GoldOre", 12, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.CinnabarRock, "Cinnabar", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.SulfurRock, "Sulfur", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.SaltRock, "Salt", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.JadeRock, "Jade", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.AmethystRock, "Amethyst", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.CobaltRock, "Cobalt", 3, 0.2f, 5),
				HarvestableConfig.CreateRock(HarvestableType.RubyRock, "Ruby", 3, 0.2f, 5),

				//Safe -----------------------
				HarvestableConfig.CreateSafe(HarvestableType.Safe1, "Coin", "None", 3, 0, 1f, 30),
				HarvestableConfig.CreateSafe(HarvestableType.Safe2, "Iron", "None", 3, 0, 1f, 1),
				HarvestableConfig.CreateSafe(HarvestableType.Safe3, "Honey", "None", 3, 0, 1f, 1),
				HarvestableConfig.CreateSafe(HarvestableType.Safe4, "Gold", "None", 40,0, 1f,2),
				HarvestableConfig.CreateSafe(HarvestableType.Safe5, "Compost", "None", 3, 0, 1f, 1),
				HarvestableConfig.CreateSafe(HarvestableType.Safe6, "Lye", "None", 3, 0, 1f, 1),
				HarvestableConfig.CreateSafe(HarvestableType.Safe7, "GemPowder", "None", 3, 0, 1f, 1),
				HarvestableConfig.CreateSafe(HarvestableType.Safe8, "Gunpowder", "None", 3, 0, 1f, 1),

				//Don't Create Resources
				HarvestableConfig.CreateNothingCanHarvest(HarvestableType.SafeOpened,3)
			};
		}
	}
}
