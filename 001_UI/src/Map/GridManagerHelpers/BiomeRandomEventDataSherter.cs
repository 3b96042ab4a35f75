/*
 * Map-side lottery helpers. An enum records whether an expansion target came from an adjacent or a
 * non-adjacent biome, and a random source takes an inclusive minimum and an exclusive maximum.
 */
using System;
using JetBrains.Annotations;
using Random = System.Random;

namespace Map.GridManagerHelpers
{
    /// <summary>マップ展開で、展開先が選ばれた理由を表す。</summary>
    public enum BiomeExpansionSelectionSource
    {
        /// <summary>隣接するバイオームから展開が決まった。</summary>
        AdjacentBiome,
        /// <summary>隣接しないバイオームから展開が決まった。</summary>
        NonAdjacentBiome
    }

    /// <summary>
    /// Map内部で抽選に使う乱数の契約。
    /// </summary>
    public interface IBiomeRandom
    {
        int Range(int minInclusive, int maxExclusive);
    }
}
