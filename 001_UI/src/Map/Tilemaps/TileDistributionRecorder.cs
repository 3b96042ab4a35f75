/*
 * Builds the set of global addresses that a parent grid's tiles cover: each child address plus its
 * eight neighbours. The HashSet merges the overlap, so the result is the children's area grown by
 * one cell on every side. The direction offsets are built once, in the static constructor.
 */
using System.Collections.Generic;
using Map.Directions;
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// タイルマップの配置データを記録するクラス
    /// </summary>
    public class TileDistributionRecorder
    {
        public HashSet<Vector2Int> Address { get; private set; } = new();
        /// <summary>
        /// Eight offsets, one per Direction8 value cast from 0..7; the DIRECTION8_VECTOR2_INT
        /// lookup must contain each of those keys.
        /// </summary>
        private static readonly Vector2Int[] ADDRESS_OFFSETS;

        public const uint ParentBorderExceedCount = 1;

        static TileDistributionRecorder()
        {
            ADDRESS_OFFSETS = new Vector2Int[8];
            for (int i = 0; i < ADDRESS_OFFSETS.Length; i++)
            {
                // With ParentBorderExceedCount at 1 this runs once with j = 0, so each offset is
                // the plain unit direction.
                for (int j = 0; j < ParentBorderExceedCount; j++)
                {
                    ADDRESS_OFFSETS[i] = DirectionCalc.DIRECTION8_VECTOR2_INT[(Direction8)i] * (j + 1);
                }
            }
        }

        public TileDistributionRecorder(ParentGrid parentGrid)
        {
            var childGrids = parentGrid.ChildGrids;
            var maxX = childGrids.GetUpperBound(0);
            var maxY = childGrids.GetUpperBound(1);
            for (var x = childGrids.GetLowerBound(0); x <= maxX; x++)
            {
                for (var y = childGrids.GetLowerBound(1); y <= maxY; y++)
                {
                    var childGrid = childGrids[x, y];
                    // Visits every child of the parent, whatever the array's lower bounds are.
                    RecordBiome(childGrid.GlobalAddress);
                }
            }
        }

        /// <summary>
        /// 対象アドレスにバイオームを記録
        /// </summary>
        public void RecordBiome(Vector2Int address)
        {
            // Duplicates are dropped; a 3×3 block of children yields a 5×5 set of 25 addresses.
            Address.Add(address);
            foreach (var offset in ADDRESS_OFFSETS)
            {
                Address.Add(address + offset);
            }
        }
    }
}
