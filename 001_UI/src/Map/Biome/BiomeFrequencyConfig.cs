/*
 * Holds an integer weight for each biome type; the default config, built by GetDefaultConfig,
 * gives every value declared in BiomeType a weight of 1, and callers only ever receive a copy of
 * the stored table.
 */
using System.Collections.Generic;
using System.Linq;

namespace Map.Biome
{
    public class BiomeFrequencyConfig
    {
        private readonly Dictionary<BiomeType, int> _biomeWithWeight;

        private BiomeFrequencyConfig(Dictionary<BiomeType, int> weight)
        {
            _biomeWithWeight = new Dictionary<BiomeType, int>(weight);
        }

        public Dictionary<BiomeType, int> GetBiomeWithWeight()
        {
            // Returns a fresh copy on each call, so callers can edit the result without changing
            // this config.
            return new Dictionary<BiomeType, int>(_biomeWithWeight);
        }

        public static BiomeFrequencyConfig GetDefaultConfig()
        {
            var weightDictionary = System
                .Enum.GetValues(typeof(BiomeType))
                .Cast<BiomeType>()
                .ToDictionary(biomeType => biomeType, _ => 1);
            return new BiomeFrequencyConfig(weightDictionary);
        }
    }
}
