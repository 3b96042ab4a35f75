/*
 * Indexes spawn-chance definitions by spawned count and answers lookups with the count clamped
 * into the table's range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class UniqueObjectSpawnTableRepository
    {
        private readonly Dictionary<int, UniqueObjectSpawnChanceDefinition> _definitionsBySpawnedCount;
        private readonly int _maxSpawnedCount;

        public UniqueObjectSpawnTableRepository(IEnumerable<UniqueObjectSpawnChanceDefinition> definitions)
        {
            // ToDictionary throws if two definitions share a SpawnedCount.
            _definitionsBySpawnedCount = definitions.ToDictionary(
                definition => definition.SpawnedCount);
            _maxSpawnedCount = _definitionsBySpawnedCount.Keys.Max();
        }

        public IReadOnlyCollection<UniqueObjectSpawnChanceDefinition> Definitions =>
            _definitionsBySpawnedCount.Values;

        public float GetSpawnChancePercent(int spawnedCount)
        {
            // With rows 0 to 3, a count of -2 reads row 0 and a count of 10 reads row 3. A gap in
            // the keys would make the indexer throw KeyNotFoundException.
            var clampedSpawnedCount = Math.Min(Math.Max(spawnedCount, 0), _maxSpawnedCount);
            return _definitionsBySpawnedCount[clampedSpawnedCount].SpawnChancePercent;
        }
    }
}
