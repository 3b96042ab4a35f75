/*
 * Holds immutable configuration records for unique-object spawning: the spawn chance for a given
 * number of already-spawned objects, the limit and selection weight for each spawn type, and the
 * rarity weights for each Manhattan-distance band. The CSV loaders build the first two, and
 * UniqueObjectSpawnSelector consumes the type and rarity records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// スポーン済みユニークオブジェクトの数に対する個数のスポーン率。
    /// </summary>
    public sealed class UniqueObjectSpawnChanceDefinition
    {
        public UniqueObjectSpawnChanceDefinition(
            int spawnedCount,
            float spawnChancePercent)
        {
            SpawnedCount = spawnedCount;
            SpawnChancePercent = spawnChancePercent;
        }

        public int SpawnedCount { get; }
        public float SpawnChancePercent { get; }
    }
    
    /// <summary>
    /// ユニークオブジェクト種別ごとのスポーン上限と抽選重み。
    /// </summary>
    public sealed class UniqueObjectSpawnTypeDefinition
    {
        public UniqueObjectSpawnTypeDefinition(
            UniqueObjectSpawnType type,
            int spawnLimit,
            float weight)
        {
            Type = type;
            SpawnLimit = spawnLimit;
            Weight = weight;
        }

        public UniqueObjectSpawnType Type { get; }
        public int SpawnLimit { get; }
        public float Weight { get; }
        /// <summary>
        /// Any negative limit counts as unlimited. The type-table loader only lets -1 through as a
        /// negative value.
        /// </summary>
        public bool IsUnlimited => SpawnLimit < 0;
    }

    /// <summary>
    /// マンハッタン距離帯ごとのレアリティ確率。
    /// </summary>
    public sealed class UniqueObjectRarityDefinition
    {
        /// <summary>
        /// Holds one weight per rarity, indexed by the integer value of BaseSystem.Rarity.
        /// </summary>
        private readonly float[] _weights;

        public UniqueObjectRarityDefinition(
            int manhattanDistance,
            float commonWeight,
            float uncommonWeight,
            float rareWeight,
            float epicWeight,
            float legendaryWeight)
        {
            ManhattanDistance = manhattanDistance;
            // Order is Common, Uncommon, Rare, Epic, Legendary, matching the selector's casts from
            // indices 0 to 4.
            _weights = new[]
            {
                commonWeight,
                uncommonWeight,
                rareWeight,
                epicWeight,
                legendaryWeight
            };
        }

        public int ManhattanDistance { get; }
        public IReadOnlyList<float> Weights => _weights;

        public float GetWeight(BaseSystem.Rarity rarity)
        {
            var index = (int)rarity;
            // A rarity outside the five stored slots gets weight 0 instead of throwing, so it adds
            // nothing to any weighted draw.
            if (index < 0 || index >= _weights.Length)
            {
                return 0f;
            }

            return _weights[index];
        }
    }
}
