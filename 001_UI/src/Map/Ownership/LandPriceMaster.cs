/*
 * Fixes the starting land price and the per-purchase price multiplier for a difficulty. It also
 * maps each biome to the tag kind that pays for land there.
 */
using System.Collections.Generic;
using Map.Biome;

namespace Map.Ownership
{
    public class LandPriceMaster
    {
        public int InitialPrice { get; }
        public int MultiplierPerPurchase { get; }

        private readonly Dictionary<BiomeType, string> _biomeToTagDict = new()
        {
            { BiomeType.Forest, "Construction" },
            { BiomeType.Resort, "Grocery" },
            { BiomeType.Cliff, "Luxury" },
            { BiomeType.Grassland, "Fertilizer" },
            { BiomeType.Swamp, "Chemical" },
            { BiomeType.Taiga, "Magic" },
            { BiomeType.Volcano, "Fuel" },
        };

        public LandPriceMaster(GameState.Difficulty difficulty)
        {
            InitialPrice = 50;

            switch (difficulty)
            {
                case GameState.Difficulty.NewCustomer:
                case GameState.Difficulty.Associate:
                    // With multiplier 3 the paid price goes 50, 150, 450; with 5 it goes 50, 250,
                    // 1250, before LandPurchaseManager clamps it.
                    MultiplierPerPurchase = 3;
                    break;
                default:
                    MultiplierPerPurchase = 5;
                    break;
            }
        }

        public string GetTag(BiomeType biomeType)
        {
            // A biome missing from the table yields null.
            return _biomeToTagDict.GetValueOrDefault(biomeType);
        }
    }
}
