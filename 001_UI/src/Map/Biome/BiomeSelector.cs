/*
 * Picks a biome at random, with each biome's chance proportional to its weight. The weights come
 * from a copy of a BiomeFrequencyConfig's table, or from the default equal-weight config when none
 * is given. GetRandomBiome sums the weights, draws an integer in [0, total) and walks the table,
 * adding weights until the draw falls below the running sum.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.Biome
{
    public class BiomeSelector
    {
        private Dictionary<BiomeType, int> _biomeTable = new();

        public BiomeSelector(BiomeFrequencyConfig config = null)
        {
            if (config == null)
            {
                config = BiomeFrequencyConfig.GetDefaultConfig();
            }

            var frequencyDictionary = config.GetBiomeWithWeight();
            SetBiomeWithFrequency(frequencyDictionary);
        }

        private void SetBiomeWithFrequency(Dictionary<BiomeType, int> weight)
        {
            _biomeTable = new Dictionary<BiomeType, int>(weight);
        }

        public BiomeType GetRandomBiome()
        {
            // An empty table cannot produce a result, so it is logged and thrown instead of
            // returning a default biome.
            if (_biomeTable == null || _biomeTable.Count == 0)
            {
                Debug.LogError("Biome counts dictionary is empty or null.");
                throw new InvalidOperationException("Cannot select a biome from an empty dictionary.");
            }

            // 合計値を計算
            var totalCount = 0;
            foreach (var count in _biomeTable.Values)
            {
                totalCount += count;
            }

            // A zero total would make Random.Range(0, 0) meaningless for selection, so it is
            // rejected here.
            if (totalCount == 0)
            {
                Debug.LogError("All biome counts are zero.");
                throw new InvalidOperationException("Cannot select a biome when all counts are zero.");
            }

            // 乱数を生成
            var randomValue = UnityEngine.Random.Range(0, totalCount);
            var cumulativeCount = 0;

            // 確率に基づいて選択
            foreach (var biomeCount in _biomeTable)
            {
                cumulativeCount += biomeCount.Value;
                // With weights A=2 and B=3, the total is 5: draws 0 and 1 fall below the running
                // sum 2 and pick A, while draws 2 to 4 fall below 5 and pick B.
                if (randomValue < cumulativeCount)
                {
                    return biomeCount.Key;
                }
            }

            throw new InvalidOperationException("Unexpected error in biome selection.");
        }
    }
}
