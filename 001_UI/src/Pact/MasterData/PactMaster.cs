using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Pact.MasterData
{
    /// <summary>
    /// Static entry point to the pact tables (PactProperty, PactPoolContents, PactPoolSetting);
    /// every lookup throws until InitializeAsync has finished.
    /// </summary>
    public static class PactMaster
    {
        private static PactMasterRepository _repository;
        private static bool _isInitialized;

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Loading happens only once; later calls return without reloading.
            if (_isInitialized)
            {
                return;
            }

            var repository = await PactMasterCsvLoader.LoadAsync();
            ct.ThrowIfCancellationRequested();
            // The loader reports each failure itself and returns null; the master stays
            // uninitialized so the boot step fails and a later call can retry.
            _repository = repository ?? throw new InvalidOperationException("PactMaster CSV load failed.");
            _isInitialized = true;
        }

        public static bool IsInitialized => _isInitialized;

        private static PactMasterRepository Repository
        {
            get
            {
                if (_isInitialized && _repository != null)
                {
                    return _repository;
                }

                throw new InvalidOperationException("PactMaster is not initialized. Load Pact CSV before use.");
            }
        }

        public static PactMasterRepository GetRepository() => Repository;

        public static bool TryGetProperty(string pactID, out PactPropertyDefinition property)
        {
            property = null;
            return !string.IsNullOrEmpty(pactID) && Repository.TryGetProperty(pactID, out property);
        }

        public static bool TryGetPoolSetting(string poolID, out PactPoolSettingDefinition setting)
        {
            setting = null;
            return !string.IsNullOrEmpty(poolID) && Repository.TryGetPoolSetting(poolID, out setting);
        }

        /// <summary>
        /// Pact IDs of the pool in sheet order; an unknown pool gives none.
        /// </summary>
        public static IEnumerable<string> GetPactIDs(string poolID)
        {
            return Repository.GetPoolContents(poolID).Select(content => content.PactID).ToArray();
        }
    }
}
