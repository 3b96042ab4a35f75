/*
 * Supports filling a map with unique objects for debugging. DebugUniqueObjectFillKinds lists the
 * supported kinds and maps each one to a spawn type and, for trade kinds, to a trade object type.
 * DebugUniqueObjectFillPlanner repeats a candidate list cyclically up to a requested length. It
 * also picks centers of 3x3 blocks on a width-by-height grid so that no two blocks overlap and
 * none touches an unavailable cell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class DebugUniqueObjectFillKinds
    {
        /// <summary>
        /// The order here is the order callers receive from Supported. It is wrapped read-only so
        /// the list cannot be modified through it.
        /// </summary>
        private static readonly ReadOnlyCollection<DebugUniqueObjectFillKind>
            SUPPORTED =
            Array.AsReadOnly(new[]
            {
                DebugUniqueObjectFillKind.Portal,
                DebugUniqueObjectFillKind.Safe,
                DebugUniqueObjectFillKind.Telephone,
                DebugUniqueObjectFillKind.TradePact,
                DebugUniqueObjectFillKind.TradeRecipe,
                DebugUniqueObjectFillKind.TradeFam,
                DebugUniqueObjectFillKind.TradeTag
            });

        public static IReadOnlyList<DebugUniqueObjectFillKind> Supported =>
            SUPPORTED;

        public static UniqueObjectSpawnType GetSpawnType(
            DebugUniqueObjectFillKind kind)
        {
            // Each supported kind maps one-to-one. Any other value throws
            // ArgumentOutOfRangeException.
            return kind switch
            {
                DebugUniqueObjectFillKind.Portal =>
                    UniqueObjectSpawnType.Portal,
                DebugUniqueObjectFillKind.Safe =>
                    UniqueObjectSpawnType.Safe,
                DebugUniqueObjectFillKind.Telephone =>
                    UniqueObjectSpawnType.Telephone,
                DebugUniqueObjectFillKind.TradePact =>
                    UniqueObjectSpawnType.TradePact,
                DebugUniqueObjectFillKind.TradeRecipe =>
                    UniqueObjectSpawnType.TradeRecipe,
                DebugUniqueObjectFillKind.TradeFam =>
                    UniqueObjectSpawnType.TradeFam,
                DebugUniqueObjectFillKind.TradeTag =>
                    UniqueObjectSpawnType.TradeTag,
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
                    null)
            };
        }

        /// <summary>
        /// Only the four trade kinds succeed. Other kinds return false, and the out value is then
        /// just TradePact as a filler that callers must not use.
        /// </summary>
        public static bool TryGetTradeObjectType(
            DebugUniqueObjectFillKind kind,
            out TradeObjectType tradeObjectType)
        {
            switch (kind)
            {
                case DebugUniqueObjectFillKind.TradePact:
                    tradeObjectType = TradeObjectType.TradePact;
                    return true;
                case DebugUniqueObjectFillKind.TradeRecipe:
                    tradeObjectType = TradeObjectType.TradeRecipe;
                    return true;
                case DebugUniqueObjectFillKind.TradeFam:
                    tradeObjectType = TradeObjectType.TradeFam;
                    return true;
                case DebugUniqueObjectFillKind.TradeTag:
                    tradeObjectType = TradeObjectType.TradeTag;
                    return true;
                default:
                    tradeObjectType = TradeObjectType.TradePact;
                    return false;
            }
        }
    }

    public static class DebugUniqueObjectFillPlanner
    {
        /// <summary>
        /// Returns targetCount items taken in a cycle from candidates, starting at startOffset.
        /// </summary>
        public static IReadOnlyList<T> RepeatCandidates<T>(
            IReadOnlyList<T> candidates,
            int targetCount,
            int startOffset)
        {
            if (candidates == null)
                throw new ArgumentNullException(nameof(candidates));
            // A null list throws, while a non-positive count or an empty list yields an empty
            // result.
            if (targetCount <= 0 || candidates.Count == 0)
                return Array.Empty<T>();

            var selected = new List<T>(targetCount);
            // C# remainder keeps the sign of the dividend, so the second modulo maps negative
            // offsets into range. Example: 3 candidates [A,B,C], startOffset -1 gives ((-1)+3)%3 =
            // 2, and targetCount 5 yields C,A,B,C,A.
            var offset = ((startOffset % candidates.Count) + candidates.Count) %
                         candidates.Count;
            for (var index = 0; index < targetCount; index++)
                selected.Add(
                    candidates[(offset + index) % candidates.Count]);
            return selected;
        }

        /// <summary>
        /// Greedy first-fit scan, x outer and y inner. Centers run from 1 to size-2, so every 3x3
        /// block stays inside the grid, and grids narrower than 3 in either direction give no
        /// targets. Example: width 7, height 4 yields (1,1) and (4,1), because (3,1) would overlap
        /// the first block at x=2.
        /// </summary>
        public static IReadOnlyList<Vector2Int> SelectTargets(
            int width,
            int height,
            IEnumerable<Vector2Int> unavailableAddresses)
        {
            if (width < 3 || height < 3)
                return Array.Empty<Vector2Int>();

            // A null set of unavailable addresses is treated as empty.
            var unavailable = new HashSet<Vector2Int>(
                unavailableAddresses ?? Array.Empty<Vector2Int>());
            var occupied = new HashSet<Vector2Int>();
            var targets = new List<Vector2Int>();

            for (var x = 1; x < width - 1; x++)
            for (var y = 1; y < height - 1; y++)
            {
                var center = new Vector2Int(x, y);
                // A chosen center's whole block is marked occupied, and every cell of a
                // candidate's block is checked against both occupied and unavailable cells,
                // so chosen blocks never share a cell.
                if (occupied.Contains(center) ||
                    !IsAreaAvailable(center, unavailable) ||
                    !IsAreaAvailable(center, occupied))
                    continue;

                targets.Add(center);
                AddSurroundingAddresses(center, occupied);
            }

            return targets;
        }

        /// <summary>
        /// True only when none of the nine cells around and including center is in the set.
        /// </summary>
        private static bool IsAreaAvailable(
            Vector2Int center,
            HashSet<Vector2Int> unavailable)
        {
            for (var x = -1; x <= 1; x++)
            for (var y = -1; y <= 1; y++)
            {
                if (unavailable.Contains(
                        center + new Vector2Int(x, y)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds all nine cells of the 3x3 block around center.
        /// </summary>
        private static void AddSurroundingAddresses(
            Vector2Int center,
            ISet<Vector2Int> addresses)
        {
            for (var x = -1; x <= 1; x++)
            for (var y = -1; y <= 1; y++)
                addresses.Add(center + new Vector2Int(x, y));
        }
    }
}
