/*
 * Plans the biomes of the four grids next to the initial grid. It first checks its arguments and
 * copies in any fixed biomes, which must sit on those four addresses. It then works out which of
 * three required kinds of content the fixed biomes have not already supplied. The missing kinds go
 * to the free addresses in shuffled order, and any address still free gets a biome from the
 * general adjacent-grid selector, with only the initial biome as its neighbour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Map.Biome;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// Decides the initial four-address surroundings where fixed biomes are already known.
    /// Any remaining required categories are placed first so repository selection cannot hide them.
    /// </summary>
    public static class InitialSurroundingBiomePlanner
    {
        /// <summary>
        /// The order of the list built from these values matters, because DifferentFromBoth needs
        /// the biome that was chosen or fixed for DifferentFromInitial.
        /// </summary>
        private enum RequiredContent
        {
            SameAsInitial,
            DifferentFromInitial,
            DifferentFromBoth,
        }

        /// <summary>
        /// Order is up, right, down, left; placement does not follow this order because the free
        /// addresses are shuffled before use.
        /// </summary>
        private static readonly IReadOnlyList<UnityEngine.Vector2Int> INITIAL_ADJACENT_ADDRESSES = Array.AsReadOnly(new[]
        {
            UnityEngine.Vector2Int.up,
            UnityEngine.Vector2Int.right,
            UnityEngine.Vector2Int.down,
            UnityEngine.Vector2Int.left,
        });
        /// <summary>
        /// Set copy for fast membership checks when validating fixed addresses.
        /// </summary>
        private static readonly HashSet<UnityEngine.Vector2Int> INITIAL_ADJACENT_ADDRESS_SET = new(INITIAL_ADJACENT_ADDRESSES);

        public static IReadOnlyList<UnityEngine.Vector2Int> InitialAdjacentAddresses => INITIAL_ADJACENT_ADDRESSES;

        public static IReadOnlyDictionary<UnityEngine.Vector2Int, BiomeType> Plan(
            BiomeType initialBiome,
            IReadOnlyDictionary<UnityEngine.Vector2Int, BiomeType> fixedBiomes,
            GridCreationMasterRepository repository,
            IBiomeRandom random = null)
        {
            if (!BiomeTypes.IsPlayable(initialBiome))
                throw new ArgumentOutOfRangeException(nameof(initialBiome), initialBiome, "Initial biome must be playable.");

            if (fixedBiomes == null)
                throw new ArgumentNullException(nameof(fixedBiomes));

            if (repository == null)
                throw new ArgumentNullException(nameof(repository));

            random ??= UnityBiomeRandom.Shared;

            // Fixed entries and planned entries share one dictionary, and free addresses never
            // include fixed ones, so Add never sees a duplicate key.
            Dictionary<UnityEngine.Vector2Int, BiomeType> plannedBiomes = new(INITIAL_ADJACENT_ADDRESSES.Count);
            foreach ((UnityEngine.Vector2Int address, BiomeType biome) in fixedBiomes)
            {
                if (!INITIAL_ADJACENT_ADDRESS_SET.Contains(address))
                    throw new ArgumentException($"Fixed biome address must be adjacent to the initial grid: {address}", nameof(fixedBiomes));

                if (!BiomeTypes.IsPlayable(biome))
                    throw new ArgumentOutOfRangeException(nameof(fixedBiomes), biome, $"Fixed biome must be playable: {address}");

                plannedBiomes.Add(address, biome);
            }

            List<RequiredContent> requirements = new List<RequiredContent>
            {
                RequiredContent.SameAsInitial,
                RequiredContent.DifferentFromInitial,
                RequiredContent.DifferentFromBoth,
            };

            // For example, with initial A and fixed up=A, right=B, only DifferentFromBoth stays
            // required, and C must differ from A and B.
            BiomeType[] distinctFixedBiomes = fixedBiomes.Values.Distinct().ToArray();
            if (distinctFixedBiomes.Contains(initialBiome))
                requirements.Remove(RequiredContent.SameAsInitial);

            // Sorting makes the choice of differentFromInitialBiome repeatable: with two or more
            // other fixed biomes, the lowest enum value is taken.
            BiomeType[] otherPlannedBiomes = distinctFixedBiomes
                .Where(biome => biome != initialBiome)
                .OrderBy(biome => biome)
                .ToArray();
            BiomeType? differentFromInitialBiome = null;
            if (otherPlannedBiomes.Length >= 1)
            {
                differentFromInitialBiome = otherPlannedBiomes[0];
                requirements.Remove(RequiredContent.DifferentFromInitial);
            }
            if (otherPlannedBiomes.Length >= 2)
                requirements.Remove(RequiredContent.DifferentFromBoth);

            List<UnityEngine.Vector2Int> remainingAddresses = INITIAL_ADJACENT_ADDRESSES
                .Where(address => !fixedBiomes.ContainsKey(address))
                .ToList();
            Shuffle(remainingAddresses, random);

            int requirementIndex = 0;
            foreach (RequiredContent requirement in requirements)
            {
                // If there are fewer free addresses than requirements, the later requirements are
                // dropped. For example, with three fixed addresses all equal to the initial biome,
                // only DifferentFromInitial is placed.
                if (requirementIndex >= remainingAddresses.Count)
                    break;

                BiomeType selectedBiome = requirement switch
                {
                    RequiredContent.SameAsInitial => initialBiome,
                    RequiredContent.DifferentFromInitial => SelectExcluding(repository, random, initialBiome),
                    RequiredContent.DifferentFromBoth => differentFromInitialBiome.HasValue
                        ? SelectExcluding(
                            repository,
                            random,
                            initialBiome,
                            differentFromInitialBiome.Value)
                        : throw new InvalidOperationException(
                            "The second biome must be selected before the third biome."),
                    _ => throw new ArgumentOutOfRangeException(),
                };
                // Records the new biome so that a later DifferentFromBoth excludes it as well as
                // the initial biome.
                if (requirement == RequiredContent.DifferentFromInitial)
                    differentFromInitialBiome = selectedBiome;

                plannedBiomes.Add(
                    remainingAddresses[requirementIndex],
                    selectedBiome);
                requirementIndex++;
            }

            // Free addresses that no requirement used are filled by the shared adjacent selector,
            // with the initial grid as the only neighbour.
            BiomeType[] initialBiomes = { initialBiome };
            for (; requirementIndex < remainingAddresses.Count; requirementIndex++)
            {
                plannedBiomes.Add(
                    remainingAddresses[requirementIndex],
                    GridDataPlanner.SelectBiomeAdjacentGrid(initialBiomes, repository, random));
            }

            return plannedBiomes;
        }

        private static BiomeType SelectExcluding(
            GridCreationMasterRepository repository,
            IBiomeRandom random,
            params BiomeType[] excludedBiomes)
        {
            // Weighted pick over the repository's selections, after removing every excluded biome.
            return GridDataPlanner.SelectWeightedBiome(repository.BiomeSelections
                .Where(definition => !excludedBiomes.Contains(definition.Biome))
                .ToArray(),
                random);
        }

        /// <summary>
        /// Shuffles in place by walking backward and swapping each slot with one drawn from
        /// random.Range(0, currentIndex + 1), so the supplied random source controls the result.
        /// </summary>
        private static void Shuffle<T>(IList<T> values, IBiomeRandom random)
        {
            for (int currentIndex = values.Count - 1; currentIndex > 0; currentIndex--)
            {
                int swapIndex = random.Range(0, currentIndex + 1);
                (values[currentIndex], values[swapIndex]) = (values[swapIndex], values[currentIndex]);
            }
        }
    }
}
