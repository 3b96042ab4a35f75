using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Harvestable;
using Map.Biome;
using Map.GridManagerHelpers;
using UnityEngine;


namespace Map.PlacerHelpers
{
    /// <summary>
    /// Names a single load so capacity warnings report the responsible system.
    /// </summary>
    public sealed class PlacementDemand
    {
        /// <param name="source">Stable diagnostic source.</param>
        /// <param name="count">Finite object count from that source.</param>
        public PlacementDemand(string source, int count)
        {
            Source = source;
            Count = count;
        }

        public string Source { get; }

        public int Count { get; }
    }

    /// <summary>
    /// Starts neither random placement nor asset loading; only static declarations.
    /// </summary>
    public static class GridCreationPlacementCapacityAnalyzer
    {
        /// <summary>
        /// The edge margin, center mask and harvestable mutual radius alone
        /// determine the complete valid-site capacity.
        /// </summary>
        /// <param name="repository">Validated placement-rule source.</param>
        /// <returns>Maximum non-overlapping site count for one map.</returns>
        public static int CalculateTheoreticalMaximum(GridCreationMasterRepository repository)
        {
            if (repository == null)
            {
                throw new System.ArgumentNullException(nameof(repository));
            }

            PlacementRuleDefinition rule = repository.PlacementRule;
            // The map side length is 20 here as well as in the solver below.
            IReadOnlyList<Vector2Int> candidates = PlacementLayoutSolver.CreateRuleCandidates(
                20,
                rule.EdgeExclusionWidth,
                rule.CenterExclusionRadius);
            PlacementLayoutSolver solver = new PlacementLayoutSolver(
                20,
                rule.HarvestableExclusionRadius,
                candidates);
            // Reused as the hard upper bound for every random composition.
            return solver.MaximumCount;
        }

        /// <summary>
        /// Reports every placement load that exceeds the theoretical maximum.
        /// </summary>
        /// <param name="repository">Validated common repository.</param>
        /// <param name="additionalDemands">Other random placement loads.</param>
        /// <returns>One warning for every oversubscribed identity.</returns>
        public static IReadOnlyList<string> FindCapacityWarnings(
            GridCreationMasterRepository repository,
            IEnumerable<PlacementDemand> additionalDemands = null)
        {
            if (repository == null)
            {
                throw new System.ArgumentNullException(nameof(repository));
            }

            int maximum = CalculateTheoreticalMaximum(repository);
            List<string> warnings = new List<string>();
            // Each biome is checked once, even when several selections name it.
            foreach (BiomeType biome in repository.BiomeSelections
                         .Select(definition => definition.Biome)
                         .Distinct())
            {
                int required = CalculateMaximumBiomeDemand(repository, biome);
                if (required > maximum)
                {
                    warnings.Add(
                        $"BiomeHarvestableSpawnTable biome={biome}: possible random placement count {required} exceeds theoretical maximum {maximum}.");
                }
            }

            // Random tutorial entries sharing an address are summed, because together they compete
            // for the same sites.
            foreach (var group in repository.TutorialFixedObjects
                         .Where(definition => definition.PlacementMode == TutorialPlacementMode.Random)
                         .GroupBy(definition => definition.Address))
            {
                int required = group.Sum(definition => definition.Count);
                if (required > maximum)
                {
                    warnings.Add(
                        $"TutorialFixedObjectTable address={group.Key}: random placement count {required} exceeds theoretical maximum {maximum}.");
                }
            }

            // A null sequence is treated as no extra demands.
            foreach (PlacementDemand demand in additionalDemands ?? System.Array.Empty<PlacementDemand>())
            {
                if (demand.Count > maximum)
                {
                    warnings.Add(
                        $"{demand.Source}: random placement count {demand.Count} exceeds theoretical maximum {maximum}.");
                }
            }

            return warnings;
        }

        /// <summary>
        /// Stages activate together, so only the largest same-slot count from
        /// each nonzero-weight stage at a distance is compatible in that band.
        /// </summary>
        /// <param name="repository">Validated common repository.</param>
        /// <param name="biome">Biome to measure.</param>
        /// <returns>Largest independently selectable stage-slot subset.</returns>
        public static int CalculateMaximumBiomeDemand(GridCreationMasterRepository repository, BiomeType biome)
        {
            if (repository == null)
            {
                throw new System.ArgumentNullException(nameof(repository));
            }

            IReadOnlyList<BiomeHarvestableSpawnDefinition> spawns = repository.GetSpawns(biome);
            int maximum = 0;
            // Distances 0 to 10 inclusive are checked, and the worst band is reported.
            for (int distance = 0; distance <= 10; distance++)
            {
                int possible = 0;
                // Stage keys are grouped by ordinal comparison, so differing case makes separate
                // stages.
                foreach (var stage in spawns.GroupBy(definition => definition.Stage, System.StringComparer.Ordinal))
                {
                    HarvestableStageActivationDefinition activation = repository
                        .GetStageActivations(stage.Key)
                        .Single(definition => definition.Includes(distance));
                    if (activation.ActivateWeight <= 0)
                    {
                        continue;
                    }

                    // Within a stage, only one entry per slot is counted, the largest: slot counts
                    // 3 and 5 add 5, not 8.
                    possible += stage
                        .GroupBy(definition => definition.Slot)
                        .Sum(slot => slot.Max(definition => definition.Count));
                }

                maximum = System.Math.Max(maximum, possible);
            }

            return maximum;
        }
    }

    public class MapObjectLoader
    {
        public async UniTask InitializeAsync(CancellationToken ct)
        {
            // 테이블 초기화 직후의 오래된 취소 시점을 로드 전에 폐기한다.
            ct.ThrowIfCancellationRequested();

            // 테이블을 순회해 전체 오브젝트 로드 시도
            List<UniTask> tasks = new List<UniTask>();

            foreach ((HarvestableType type, HarvestableConfig config) in HarvestableDB.Instance.Configs)
            {
                string address = config.PrefabAddress;
                // The address is recorded before loading, so GetAddressByType succeeds even when
                // the load has failed or been cancelled.
                _loadedAddresses[type] = address;
                tasks.Add(LoadObjects(
                    type,
                    address,
                    ct
                ));
            }

            // 전체 로드 완료 대기
            await UniTask.WhenAll(tasks);
        }

        public GameObject GetObjectByType(HarvestableType type)
        {
            // The dictionary indexer throws for a type whose load never finished.
            return _loadedObjects[type];
        }

        public string GetAddressByType(HarvestableType type)
        {
            return _loadedAddresses[type];
        }

        private readonly Dictionary<HarvestableType, GameObject> _loadedObjects = new();
        private readonly Dictionary<HarvestableType, string> _loadedAddresses = new();

        private async UniTask LoadObjects(HarvestableType type, string address, CancellationToken cancellationToken)
        {
            // 같은 테이블의 병렬 로드도 배치 시작 전에 모두 중단한다.
            cancellationToken.ThrowIfCancellationRequested();
            // The token is not passed to the load, so cancellation is only seen before the load
            // starts.
            var obj = await AddressablesLoader.LoadAssetAsync<GameObject>(address);
            _loadedObjects[type] = obj;
        }
    }
}
