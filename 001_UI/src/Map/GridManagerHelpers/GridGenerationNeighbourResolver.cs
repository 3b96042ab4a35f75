/*
 * Finds the neighbours of a grid address that lie one step closer to the initial grid at the
 * origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    public static class GridGenerationNeighbourResolver
    {
        /// <summary>
        /// Initial 格以外の座標から、中心 0,0 へ 1 マスずつ近づく最大 2 隣接を返す。
        /// </summary>
        public static IReadOnlyList<Vector2Int> GetInwardAddresses(Vector2Int address)
        {
            // The origin has no inward neighbour, so asking for one throws.
            if (address == Vector2Int.zero)
            {
                throw new ArgumentException(
                    "The initial grid has no inward neighbour.",
                    nameof(address)
                );
            }

            var addresses = new List<Vector2Int>(2);
            // Each non-zero axis adds one neighbour stepped toward zero, x first. For example,
            // (3,-2) gives (2,-2) and (3,-1), while (0,4) gives only (0,3).
            if (address.x != 0)
            {
                int xStep = address.x > 0 ? -1 : 1;
                addresses.Add(new Vector2Int(address.x + xStep, address.y));
            }
            if (address.y != 0)
            {
                int yStep = address.y > 0 ? -1 : 1;
                addresses.Add(new Vector2Int(address.x, address.y + yStep));
            }
            return addresses;
        }
    }
}
