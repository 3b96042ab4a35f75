/*
 * Supplies a random source for biome selection that draws from Unity's global random generator. It
 * also provides a helper that moves a child-grid address that has run off one side of its parent
 * into the neighbouring parent.
 */
using Cysharp.Threading.Tasks;
using Map.Biome;
using Map.Directions;
using Map.Initializer;
using System;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    public sealed class UnityBiomeRandom : IBiomeRandom
    {
        public static UnityBiomeRandom Shared { get; } = new UnityBiomeRandom();
        private UnityBiomeRandom() { }
        /// <summary>
        /// Delegates to UnityEngine.Random.Range, so the result lies in [minInclusive,
        /// maxExclusive).
        /// </summary>
        public int Range(int minInclusive, int maxExclusive) => UnityEngine.Random.Range(minInclusive, maxExclusive);
    }

    public class GridAddressCalculator
    {
        /// <summary>
        /// Shifts by at most one parent per axis. With 4 children per side, child x = -1 becomes
        /// parent x - 1 with child x = 3, and child x = 4 becomes parent x + 1 with child x = 0.
        /// </summary>
        public void NormalizeChildGridAddress
        (
            ref Vector2Int parentGridAddress,
            ref Vector2Int childGridAddress,
            int childGridCountPerSide)
        {
            if (childGridAddress.x < 0)
            {
                parentGridAddress.x -= 1;
                childGridAddress.x += childGridCountPerSide;
            }
            else if (childGridAddress.x >= childGridCountPerSide)
            {
                parentGridAddress.x += 1;
                childGridAddress.x -= childGridCountPerSide;
            }

            if (childGridAddress.y < 0)
            {
                parentGridAddress.y -= 1;
                childGridAddress.y += childGridCountPerSide;
            }
            else if (childGridAddress.y >= childGridCountPerSide)
            {
                parentGridAddress.y += 1;
                childGridAddress.y -= childGridCountPerSide;
            }
        }
    }
}
