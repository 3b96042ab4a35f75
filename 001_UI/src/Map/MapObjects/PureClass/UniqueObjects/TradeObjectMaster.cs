/*
 * Holds the shared trade master repository. InitializeAsync loads it once from five CSV tables and
 * then sets the initialized flag. Every lookup goes through Repository, which throws until that
 * load has finished, and later InitializeAsync calls return immediately.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using global::BaseSystem;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class TradeObjectMaster
    {
        private static TradeObjectMasterRepository _repository;
        private static bool _isInitialized;

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (_isInitialized)
            {
                return;
            }

            // The flag is set only after the load returns, so a load that throws leaves the master
            // uninitialized and a later call loads again.
            _repository = await TradeObjectMasterCsvLoader.LoadAsync("DemandCounts", "TradePact", "TradeRecipe", "TradeFam", "TradeTag");
            _isInitialized = true;
        }

        public static bool IsInitialized => _isInitialized;

        private static TradeObjectMasterRepository Repository
        {
            get
            {
                // Both the flag and a non-null repository are required; failing either throws
                // below.
                if (_isInitialized && _repository != null)
                {
                    return _repository;
                }

                // Thrown for any lookup before InitializeAsync completes, including from
                // TradeObject construction and the creator's preview helpers.
                throw new InvalidOperationException("TradeObjectMaster is not initialized.");
            }
        }

        public static TradeObjectMasterRepository GetRepository()
        {
            return Repository;
        }

        public static bool TryGetProperty(string tradeID, out TradeObjectPropertyDefinition property)
        {
            return Repository.TryGetProperty(tradeID, out property);
        }

        public static IEnumerable<TradeObjectPropertyDefinition> GetSpawnCandidates(TradeObjectType tradeType)
        {
            return Repository.GetSpawnCandidates(tradeType);
        }

        /// <summary>
        /// Overload that also passes a rarity to the repository's candidate query.
        /// </summary>
        public static IEnumerable<TradeObjectPropertyDefinition> GetSpawnCandidates(TradeObjectType tradeType, Rarity rarity)
        {
            return Repository.GetSpawnCandidates(tradeType, rarity);
        }
    }
}
