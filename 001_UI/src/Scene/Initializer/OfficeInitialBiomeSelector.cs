/*
 * Chooses the set of biomes used as starting points in the office. Fixed requests from perks are
 * applied first, the cheapest tiers before the others, and the remaining slots are filled by
 * weighted drawing without replacement. A saved selection can be checked with
 * IsValidSavedSelection before a new one is drawn. The returned array is sorted by enum value, so
 * the same set always comes back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Map.Biome;
using Map.GridManagerHelpers;
using Unlocks.Perks;
using UnityEngine;

namespace Scene.Initializer
{
    public static class OfficeInitialBiomeSelector
    {
        /// <summary>
        /// A saved selection is reused only if it still has pointCount distinct biomes and every
        /// one of them is among the current candidates; otherwise a new one is drawn.
        /// </summary>
        public static bool IsValidSavedSelection(
            BiomeType[] saved,
            int pointCount,
            BiomeType[] candidates)
        {
            if (saved == null || candidates == null || saved.Length != pointCount)
                return false;

            var candidateSet = new HashSet<BiomeType>(candidates);
            // Comparing the distinct count with the length rejects repeated entries, so [A, A]
            // fails even when pointCount is 2 and A is a candidate.
            return saved.Distinct().Count() == saved.Length
                && saved.All(candidateSet.Contains);
        }

        public static BiomeType[] Select(
            int pointCount,
            IReadOnlyCollection<WeightedBiomeDefinition> candidateDefinitions,
            IReadOnlyCollection<FixedInitialBiomeRequest> fixedRequests,
            Func<int, int> fixedRequestIndexSelector = null)
        {
            if (candidateDefinitions == null)
                throw new ArgumentNullException(nameof(candidateDefinitions));
            if (fixedRequests == null)
                throw new ArgumentNullException(nameof(fixedRequests));

            // Definitions that share a biome count once, so three definitions for A and B allow a
            // pointCount of at most 2.
            var candidateBiomeCount = candidateDefinitions
                .Select(definition => definition.Biome)
                .Distinct()
                .Count();
            if (pointCount < 0 || pointCount > candidateBiomeCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(pointCount),
                    pointCount,
                    "Requested initial point count exceeds unique biome candidates.");
            }

            // Unity's integer Random.Range excludes the upper bound, so the default always yields
            // a valid index from 0 to count minus 1.
            fixedRequestIndexSelector ??= count => UnityEngine.Random.Range(0, count);
            var candidateBiomes = new HashSet<BiomeType>(
                candidateDefinitions.Select(definition => definition.Biome));
            // Requests for biomes outside the candidates are dropped. For each biome, only its
            // cheapest request is kept, with ties broken by ordinal PerkID. The survivors are then
            // grouped into tiers by cost, cheapest tier first.
            var fixedRequestLevels = fixedRequests
                .Where(request => candidateBiomes.Contains(request.Biome))
                .GroupBy(request => request.Biome)
                .Select(group => group
                    .OrderBy(request => request.RequiredCurrencyAmount)
                    .ThenBy(request => request.PerkID, StringComparer.Ordinal)
                    .First())
                .GroupBy(request => request.RequiredCurrencyAmount)
                .OrderBy(group => group.Key);
            var fixedBiomes = new List<BiomeType>(pointCount);
            foreach (var level in fixedRequestLevels)
            {
                var remainingPointCount = pointCount - fixedBiomes.Count;
                if (remainingPointCount <= 0)
                    break;

                var candidates = level
                    .OrderBy(request => request.PerkID, StringComparer.Ordinal)
                    .ToList();
                // A tier that fits is taken whole. For example, with pointCount 3 and tiers {A} at
                // cost 0 and {B, C, D} at cost 10, A is added and leaves 2 slots.
                if (candidates.Count <= remainingPointCount)
                {
                    fixedBiomes.AddRange(candidates.Select(request => request.Biome));
                    continue;
                }

                // When a tier is larger than the remaining slots, it is drawn without replacement
                // until every slot is filled, so later tiers are skipped. Continuing the example,
                // two of B, C and D are picked, and the injectable selector makes the draw
                // deterministic in tests.
                while (fixedBiomes.Count < pointCount)
                {
                    var index = fixedRequestIndexSelector(candidates.Count);
                    if (index < 0 || index >= candidates.Count)
                    {
                        throw new InvalidOperationException(
                            $"Fixed biome request selector returned an invalid index: {index} / {candidates.Count}");
                    }

                    fixedBiomes.Add(candidates[index].Biome);
                    candidates.RemoveAt(index);
                }
            }

            // Fills only the slots left after the fixed biomes, drawing from definitions whose
            // biome isn't already fixed so that no biome appears twice.
            var selectedRest = GridDataPlanner.SelectBiomesWithoutReplacement(
                candidateDefinitions
                    .Where(definition => !fixedBiomes.Contains(definition.Biome))
                    .ToArray(),
                pointCount - fixedBiomes.Count);
            return fixedBiomes
                .Concat(selectedRest)
                .OrderBy(biome => biome)
                .ToArray();
        }
    }
}
