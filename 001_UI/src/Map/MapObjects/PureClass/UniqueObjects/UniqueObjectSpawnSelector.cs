/*
 * Picks a unique-object candidate for a map address using two weighted draws. The first draw picks
 * a spawn type. A type is eligible when it is not excluded, has positive weight, passes the choose
 * callback, and, if it is placeable, still has stock. The second draw picks a rarity, using the
 * weights of the address's Manhattan-distance band and counting only rarities the type's provider
 * still stocks. That provider then removes a random candidate of the chosen rarity. All randomness
 * comes from one System.Random, so an injected seeded instance makes the whole selection
 * repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトの抽選方式の違いを provider へ集約し、配置側の分岐を減らす。
    /// </summary>
    public sealed class UniqueObjectSpawnSelector
    {
        /// <summary>
        /// Matches the five weights held by UniqueObjectRarityDefinition. Rarity indices 0 to 4 are
        /// cast to BaseSystem.Rarity.
        /// </summary>
        private const int RarityCount = 5;

        private readonly IReadOnlyDictionary<UniqueObjectSpawnType, UniqueObjectSpawnCandidateProvider> _providers;
        private readonly UniqueObjectSpawnTypeDefinition[] _typeDefinitions;
        private readonly UniqueObjectRarityTableRepository _rarityRepository;
        private readonly Func<UniqueObjectSpawnTypeDefinition, bool> _canChooseType;
        private readonly Func<UniqueObjectSpawnTypeDefinition, bool> _canPlaceType;
        private readonly System.Random _random;

        public UniqueObjectSpawnSelector(
            IReadOnlyDictionary<UniqueObjectSpawnType, UniqueObjectSpawnCandidateProvider> providers,
            IEnumerable<UniqueObjectSpawnTypeDefinition> typeDefinitions,
            UniqueObjectRarityTableRepository rarityRepository,
            Func<UniqueObjectSpawnTypeDefinition, bool> canChooseType,
            Func<UniqueObjectSpawnTypeDefinition, bool> canPlaceType,
            System.Random random = null)
        {
            _providers = providers ??
                         throw new ArgumentNullException(nameof(providers));
            // Sorting by type fixes the order of the cumulative-weight walk regardless of input
            // order, so a given seed always yields the same type.
            _typeDefinitions = typeDefinitions?
                .OrderBy(definition => definition.Type)
                .ToArray() ??
                               throw new ArgumentNullException(nameof(typeDefinitions));
            _rarityRepository = rarityRepository ??
                                throw new ArgumentNullException(nameof(rarityRepository));
            _canChooseType = canChooseType ??
                             throw new ArgumentNullException(nameof(canChooseType));
            _canPlaceType = canPlaceType ??
                            throw new ArgumentNullException(nameof(canPlaceType));
            _random = random ?? new System.Random();
        }

        /// <summary>
        /// 在庫から候補を一つ確保する。
        /// </summary>
        public bool TryTakeCandidate(
            Vector2Int address,
            out UniqueObjectSpawnCandidate candidate)
        {
            return TryTakeCandidate(
                address,
                excludedType: UniqueObjectSpawnType.None,
                out candidate);
        }

        /// <summary>
        /// None is the no-exclusion value used internally by TryTakeCandidate, so passing it
        /// explicitly throws.
        /// </summary>
        public bool TryTakeCandidateExcludingType(
            Vector2Int address,
            UniqueObjectSpawnType excludedType,
            out UniqueObjectSpawnCandidate candidate)
        {
            if (excludedType == UniqueObjectSpawnType.None)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(excludedType),
                    excludedType,
                    null);
            }

            return TryTakeCandidate(address, excludedType, out candidate);
        }

        private bool TryTakeCandidate(
            Vector2Int address,
            UniqueObjectSpawnType excludedType,
            out UniqueObjectSpawnCandidate candidate)
        {
            candidate = null;
            if (!TryChooseType(excludedType, out var definition))
            {
                return false;
            }

            // A type that cannot be placed can still be chosen, since CanChooseDefinition skips
            // its stock check. Such a draw ends here with false; no other type is tried.
            if (!_canPlaceType(definition))
            {
                return false;
            }

            return TryTakeCandidateForType(definition.Type, address, out candidate);
        }
        
        /// <summary>
        /// Skips the type draw. Returns false when no provider is registered for the type, or when
        /// no in-stock rarity has positive weight in the band.
        /// </summary>
        public bool TryTakeCandidateForType(
            UniqueObjectSpawnType type,
            Vector2Int address,
            out UniqueObjectSpawnCandidate candidate)
        {
            candidate = null;
            if (!_providers.TryGetValue(type, out var provider))
            {
                return false;
            }

            // Manhattan distance from the origin selects the rarity band. For example, address (3,
            // -4) gives 3 + 4 = 7.
            var distance = Math.Abs(address.x) + Math.Abs(address.y);
            var rarityDefinition = _rarityRepository.GetDefinition(distance);
            if (!TryChooseRarity(provider, rarityDefinition, out var rarity))
            {
                return false;
            }

            return provider.TryTakeRandom(rarity, _random, out candidate);
        }

        private bool TryChooseType(
            UniqueObjectSpawnType excludedType,
            out UniqueObjectSpawnTypeDefinition chosenDefinition)
        {
            chosenDefinition = null;

            var totalWeight = 0f;
            foreach (var definition in _typeDefinitions)
            {
                if (CanChooseDefinition(definition, excludedType))
                {
                    totalWeight += definition.Weight;
                }
            }

            if (totalWeight <= 0f)
            {
                return false;
            }

            // Cumulative walk example: weights A=1 and B=3 give a total of 4. A point of 0.5 falls
            // below A's running total of 1, so A is picked. A point of 2.0 passes A and falls
            // below 4, so B is picked. The final false is reached only if float rounding leaves
            // the point at or above the last running total.
            var point = (float)(_random.NextDouble() * totalWeight);
            var weight = 0f;
            foreach (var definition in _typeDefinitions)
            {
                if (!CanChooseDefinition(definition, excludedType))
                {
                    continue;
                }

                weight += definition.Weight;
                if (point >= weight)
                {
                    continue;
                }

                chosenDefinition = definition;
                return true;
            }

            return false;
        }

        private bool CanChooseDefinition(
            UniqueObjectSpawnTypeDefinition definition,
            UniqueObjectSpawnType excludedType)
        {
            if (definition.Type == excludedType)
            {
                return false;
            }

            if (definition.Weight <= 0f || !_canChooseType(definition))
            {
                return false;
            }

            // Types that cannot currently be placed stay choosable without a stock check, so they
            // keep their share of the weight. Only placeable types must have candidates left.
            if (!_canPlaceType(definition))
            {
                return true;
            }

            return HasAnyCandidate(definition.Type);
        }

        private bool TryChooseRarity(
            UniqueObjectSpawnCandidateProvider provider,
            UniqueObjectRarityDefinition definition,
            out BaseSystem.Rarity rarity)
        {
            rarity = BaseSystem.Rarity.Common;

            var totalWeight = 0f;
            for (var index = 0; index < RarityCount; index++)
            {
                var currentRarity = (BaseSystem.Rarity)index;
                // Rarities with no stock are left out of the total, so their weight cannot produce
                // a draw with nothing to take.
                if (provider.GetAvailableCount(currentRarity) <= 0)
                {
                    continue;
                }

                totalWeight += definition.GetWeight(currentRarity);
            }

            if (totalWeight <= 0f)
            {
                return false;
            }

            var point = (float)(_random.NextDouble() * totalWeight);
            var weight = 0f;
            for (var index = 0; index < RarityCount; index++)
            {
                var currentRarity = (BaseSystem.Rarity)index;
                if (provider.GetAvailableCount(currentRarity) <= 0)
                {
                    continue;
                }

                var rarityWeight = definition.GetWeight(currentRarity);
                // Rarities whose weight is zero or negative are skipped, so they can never be the
                // selected rarity.
                if (rarityWeight <= 0f)
                {
                    continue;
                }

                weight += rarityWeight;
                if (point >= weight)
                {
                    continue;
                }

                rarity = currentRarity;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as any of the five rarities has stock. Returns false when the type
        /// has no provider at all.
        /// </summary>
        private bool HasAnyCandidate(UniqueObjectSpawnType type)
        {
            if (!_providers.TryGetValue(type, out var provider))
            {
                return false;
            }

            for (var index = 0; index < RarityCount; index++)
            {
                if (provider.GetAvailableCount((BaseSystem.Rarity)index) > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
