/*
 * Chooses biomes and harvestable counts for grid generation from weighted tables in a
 * GridCreationMasterRepository. Every pick goes through SelectWeighted, which rolls an integer
 * below the total weight and walks the list, subtracting weights until the roll drops below zero.
 * Draws without replacement first merge duplicate biomes by summing their weights, then remove
 * each winner from the pool. The initial point draws one biome from the single initial land rule's
 * candidates, then fills its harvestable table at distance 0. Overloads without a repository
 * argument use GridCreationMaster's static data instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Harvestable;
using Map.Biome;
using Map.Initializer;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    public static class GridDataPlanner
    {
        /// <summary>
        /// Throws unless the repository has exactly one initial land rule and that rule uses
        /// RandomWithoutReplacement. harvestableInfo must already be a non-null dictionary, because
        /// SelectHarvestableData rejects null.
        /// </summary>
        public static InitialPointData CreateInitialPointFromInitialLandRule(GridCreationMasterRepository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            // Single throws when there are zero rules or more than one.
            InitialLandSelectionRuleDefinition rule = repository.InitialLandRules.Single();
            if (rule.SelectionMethod !=
                InitialLandSelectionMethod.RandomWithoutReplacement)
            {
                throw new InvalidOperationException(
                    $"Unsupported initial land selection method: {rule.SelectionMethod}"
                );
            }

            // The candidates are wrapped as WeightedBiomeDefinition so they can go through the
            // shared without-replacement draw.
            WeightedBiomeDefinition[] candidates = repository.GetInitialLandCandidates(rule.RuleID)
                .Select(definition => new WeightedBiomeDefinition(
                    definition.Biome,
                    definition.Weight
                ))
                .ToArray();

            // Drawing one item without replacement is a single weighted pick over the merged
            // candidates, and Single unwraps the one-element array.
            var initialPointData = new InitialPointData
            {
                biomeType = SelectBiomesWithoutReplacement(candidates, 1).Single()
            };

            // Distance 0 selects the stage activation rules that apply at the initial grid itself.
            SelectHarvestableData(
                repository,
                initialPointData.biomeType,
                initialPointData.harvestableInfo,
                0
            );

            return initialPointData;
        }

        public static BiomeType SelectBiomeRandom()
        {
            // Makes one weighted pick with the shared random source. The same biome can come back
            // on repeated calls.
            return SelectWeighted(
                GridCreationMaster.BiomeSelections,
                definition => definition.Weight
            ).Biome;
        }

        /// <summary>
        /// Only the array's length is used. Every slot is overwritten with a distinct biome, and
        /// the same array is returned. An empty array comes back unchanged. An array longer than
        /// the number of distinct biomes throws ArgumentOutOfRangeException.
        /// </summary>
        public static BiomeType[] SelectBiomeRandom(BiomeType[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            BiomeType[] selected = SelectBiomesWithoutReplacement(
                GridCreationMaster.BiomeSelections,
                array.Length
            );
            for (var index = 0; index < array.Length; index++)
            {
                array[index] = selected[index];
            }
            return array;
        }

        public static BiomeType SelectBiomeAdjacentGrid(IReadOnlyList<BiomeType> biomeNeighbours)
        {
            return SelectBiomeAdjacentGrid(
                biomeNeighbours,
                GridCreationMaster.Repository
            );
        }

        /// <summary>
        /// Takes one or two playable neighbour biomes. It first draws an expansion rule by weight.
        /// An AdjacentBiome rule copies one of the neighbours. Any other rule draws from
        /// BiomeSelections with every neighbour biome excluded. Both draws use the same random
        /// source, so an injected IBiomeRandom controls the whole result.
        /// </summary>
        public static BiomeType SelectBiomeAdjacentGrid(
            IReadOnlyList<BiomeType> biomeNeighbours,
            GridCreationMasterRepository repository,
            IBiomeRandom random = null
        )
        {
            if (biomeNeighbours == null)
            {
                throw new ArgumentNullException(nameof(biomeNeighbours));
            }
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }
            // Two is the upper limit because GridGenerationNeighbourResolver.GetInwardAddresses
            // returns at most one inward neighbour per axis.
            if (biomeNeighbours.Count is < 1 or > 2)
            {
                throw new ArgumentException(
                    "Adjacent biome selection requires one or two neighbours.",
                    nameof(biomeNeighbours)
                );
            }
            foreach (BiomeType neighbour in biomeNeighbours)
            {
                if (!BiomeTypes.IsPlayable(neighbour))
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(biomeNeighbours),
                        neighbour,
                        "Neighbour biome must be playable."
                    );
                }
            }

            random ??= UnityBiomeRandom.Shared;
            BiomeExpansionRuleDefinition selectedRule = SelectWeighted(
                repository.BiomeExpansionRules,
                definition => definition.Weight,
                random
            );
            if (selectedRule.SelectionSource == BiomeExpansionSelectionSource.AdjacentBiome)
            {
                // With a single neighbour there is no roll. With two, Range(0, 2) picks index 0 or
                // 1.
                return biomeNeighbours.Count == 1
                    ? biomeNeighbours[0]
                    : biomeNeighbours[random.Range(0, biomeNeighbours.Count)];
            }

            // Excluding every neighbour biome means a non-adjacent pick never matches either
            // neighbour. If BiomeSelections contains only those biomes, the method throws.
            var neighbourSet = new HashSet<BiomeType>(biomeNeighbours);
            WeightedBiomeDefinition[] candidates = repository.BiomeSelections
                .Where(definition => !neighbourSet.Contains(definition.Biome))
                .ToArray();
            if (candidates.Length == 0)
            {
                throw new InvalidOperationException(
                    "Non-adjacent biome selection has no candidates."
                );
            }
            return SelectWeighted(candidates, definition => definition.Weight, random).Biome;
        }

        public static void SelectHarvestableData(
            BiomeType biome,
            Dictionary<HarvestableType, int> harvestableData,
            int destination = 0
        )
        {
            // Uses the static GridCreationMaster.Repository.
            SelectHarvestableData(GridCreationMaster.Repository, biome, harvestableData, destination);
        }

        /// <summary>
        /// The dictionary is cleared first, so it holds only this call's result. Spawn rows are
        /// grouped by stage using ordinal string comparison. For each stage whose activation roll
        /// succeeds at the given distance, every slot contributes one weighted row, and counts for
        /// the same HarvestableType are summed. For example, slot 0 picking Wood×3 and slot 1
        /// picking Wood×2 gives Wood=5.
        /// </summary>
        public static void SelectHarvestableData(
            GridCreationMasterRepository repository,
            BiomeType biome,
            Dictionary<HarvestableType, int> harvestableData,
            int destination = 0
        )
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }
            if (harvestableData == null)
            {
                throw new ArgumentNullException(nameof(harvestableData));
            }

            harvestableData.Clear();
            IReadOnlyList<BiomeHarvestableSpawnDefinition> spawnDefinitions =
                repository.GetSpawns(biome);
            if (spawnDefinitions.Count == 0)
            {
                throw new InvalidOperationException(
                    $"GridCreationMaster has no Harvestable spawn rows for biome: {biome}"
                );
            }

            foreach (IGrouping<string, BiomeHarvestableSpawnDefinition> stageGroup in
                     spawnDefinitions.GroupBy(
                         definition => definition.Stage,
                         StringComparer.Ordinal))
            {
                // IsStageActive throws when no rule, or more than one rule, covers the distance.
                // Stages handled before that point stay in the dictionary.
                if (!IsStageActive(repository, stageGroup.Key, destination))
                {
                    continue;
                }

                // Slots are visited in ascending number, so each slot consumes the same position
                // in the random sequence on every call.
                foreach (IGrouping<int, BiomeHarvestableSpawnDefinition> slotGroup in
                         stageGroup.GroupBy(definition => definition.Slot)
                             .OrderBy(group => group.Key))
                {
                    BiomeHarvestableSpawnDefinition definition = SelectWeighted(
                        slotGroup.ToArray(),
                        candidate => candidate.Weight
                    );
                    AddHarvestableData(
                        harvestableData,
                        definition.HarvestableType,
                        definition.Count
                    );
                }
            }
        }

        /// <summary>
        /// Duplicate biomes are merged first. For example, A:3, B:1, A:2 becomes A:5, B:1. The
        /// method then draws count times, removing each winner. A count of 0 returns an empty
        /// array; a negative count, or one above the number of distinct biomes, throws.
        /// </summary>
        public static BiomeType[] SelectBiomesWithoutReplacement(
            IReadOnlyCollection<WeightedBiomeDefinition> definitions,
            int count,
            IBiomeRandom random = null
        )
        {
            if (definitions == null)
            {
                throw new ArgumentNullException(nameof(definitions));
            }
            if (count < 0 || count > definitions.Select(value => value.Biome).Distinct().Count())
            {
                throw new ArgumentOutOfRangeException(
                    nameof(count),
                    count,
                    "Requested biome count exceeds unique candidates."
                );
            }

            var pool = definitions.GroupBy(value => value.Biome)
                .Select(group => new WeightedBiomeDefinition(
                    group.Key,
                    group.Sum(value => value.Weight)
                ))
                .ToList();
            var selected = new BiomeType[count];
            for (var index = 0; index < count; index++)
            {
                WeightedBiomeDefinition candidate = SelectWeighted(
                    pool,
                    definition => definition.Weight,
                    random
                );
                selected[index] = candidate.Biome;
                // Removing the winner stops later draws from repeating a biome. If the remaining
                // weights sum to zero, the next draw throws.
                pool.Remove(candidate);
            }

            return selected;
        }

        public static BiomeType SelectWeightedBiome(
            IReadOnlyList<WeightedBiomeDefinition> definitions,
            IBiomeRandom random = null
        )
        {
            // Makes one weighted pick and returns only its biome.
            return SelectWeighted(
                definitions,
                definition => definition.Weight,
                random
            ).Biome;
        }

        /// <summary>
        /// The activation rule is the single entry for this stage whose Includes accepts the
        /// distance. The stage is active with probability ActivateWeight / (ActivateWeight +
        /// InactivateWeight). For example, weights 1 and 3 roll 0 to 3, and only a roll of 0
        /// activates. The roll uses UnityEngine.Random directly, so an injected IBiomeRandom does
        /// not affect it.
        /// </summary>
        private static bool IsStageActive(
            GridCreationMasterRepository repository,
            string stage,
            int distance
        )
        {
            HarvestableStageActivationDefinition activation = repository.GetStageActivations(stage)
                .SingleOrDefault(definition => definition.Includes(distance));
            if (activation == null)
            {
                throw new InvalidOperationException(
                    $"GridCreationMaster has no Stage activation rule: Stage={stage}, Distance={distance}"
                );
            }

            var totalWeight = activation.ActivateWeight + activation.InactivateWeight;
            return UnityEngine.Random.Range(0, totalWeight) < activation.ActivateWeight;
        }

        /// <summary>
        /// Rejects a null or empty list and a non-positive total weight. Candidates with weight 0
        /// can never be chosen.
        /// </summary>
        private static T SelectWeighted<T>(
            IReadOnlyList<T> values,
            Func<T, int> getWeight,
            IBiomeRandom random = null
        )
        {
            if (values == null || values.Count == 0)
            {
                throw new InvalidOperationException("Weighted selection has no candidates.");
            }

            int total = values.Sum(getWeight);
            if (total <= 0)
            {
                throw new InvalidOperationException(
                    "Weighted selection requires a positive total weight."
                );
            }

            random ??= UnityBiomeRandom.Shared;
            // Worked example: weights 2, 5, 3 give a total of 10. A roll of 6 becomes 4 after the
            // first value and -1 after the second, so the second value is returned.
            int roll = random.Range(0, total);
            foreach (T value in values)
            {
                roll -= getWeight(value);
                if (roll < 0)
                {
                    return value;
                }
            }

            // Reached only when the running subtraction never goes below zero, for example when
            // the random source returns a value of at least total.
            throw new InvalidOperationException("Weighted selection failed to resolve a candidate.");
        }

        /// <summary>
        /// Adds count to an existing entry, or inserts the type with count.
        /// </summary>
        private static void AddHarvestableData(
            IDictionary<HarvestableType, int> harvestableData,
            HarvestableType type,
            int count)
        {
            if (harvestableData.TryGetValue(type, out int currentCount))
            {
                harvestableData[type] = currentCount + count;
                return;
            }

            harvestableData[type] = count;
        }
    }
}
