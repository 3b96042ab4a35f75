using System;
using System.Collections.Generic;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// 1種別分のユニークオブジェクト抽選在庫。レアリティごとに候補を持ち、取り出し・返却・撤去を行う。
    /// </summary>
    public sealed class UniqueObjectSpawnCandidateProvider
    {
        private readonly UniqueObjectSpawnType _type;
        private readonly Dictionary<BaseSystem.Rarity, List<UniqueObjectSpawnCandidate>> _available = new();
        /// <summary>
        /// IDs withdrawn for good (placed, or excluded by a consumed recipe). A candidate taken
        /// before its ID was withdrawn is not put back by Restore.
        /// </summary>
        private readonly HashSet<string> _removedIDs = new(StringComparer.Ordinal);

        public UniqueObjectSpawnCandidateProvider(UniqueObjectSpawnType type)
        {
            _type = type;
        }

        /// <summary>
        /// Candidates of another spawn type are refused.
        /// </summary>
        public void Add(UniqueObjectSpawnCandidate candidate)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            if (candidate.Type != _type)
            {
                throw new ArgumentException(
                    $"Candidate type {candidate.Type} does not match provider type {_type}.", nameof(candidate));
            }

            _removedIDs.Remove(candidate.ObjectID);
            AddAvailable(candidate);
        }

        public int GetAvailableCount(BaseSystem.Rarity rarity)
        {
            return _available.TryGetValue(rarity, out var candidates) ? candidates.Count : 0;
        }

        /// <summary>
        /// Takes one candidate of the rarity out of stock, each with equal chance.
        /// </summary>
        public bool TryTakeRandom(BaseSystem.Rarity rarity, Random random, out UniqueObjectSpawnCandidate candidate)
        {
            candidate = null;
            if (!_available.TryGetValue(rarity, out var candidates) || candidates.Count == 0)
            {
                return false;
            }

            var index = random.Next(candidates.Count);
            candidate = candidates[index];
            candidates.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Puts back a taken candidate whose placement failed, unless its ID was withdrawn
        /// meanwhile or it is already in stock.
        /// </summary>
        public void Restore(UniqueObjectSpawnCandidate candidate)
        {
            if (candidate == null || candidate.Type != _type || _removedIDs.Contains(candidate.ObjectID))
            {
                return;
            }

            if (_available.TryGetValue(candidate.Rarity, out var candidates) && candidates.Contains(candidate))
            {
                return;
            }

            AddAvailable(candidate);
        }

        /// <summary>
        /// Withdraws every candidate with the ID from stock for good.
        /// </summary>
        public void Remove(string objectID)
        {
            if (objectID == null) return;
            _removedIDs.Add(objectID);
            foreach (var candidates in _available.Values)
            {
                candidates.RemoveAll(candidate => candidate.ObjectID == objectID);
            }
        }

        private void AddAvailable(UniqueObjectSpawnCandidate candidate)
        {
            if (!_available.TryGetValue(candidate.Rarity, out var candidates))
            {
                candidates = new List<UniqueObjectSpawnCandidate>();
                _available.Add(candidate.Rarity, candidates);
            }

            candidates.Add(candidate);
        }
    }
}
