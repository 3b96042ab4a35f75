/*
 * Holds the telephone master data, loaded once from CSV, for global lookup. InitializeAsync must
 * complete before GetRepository, TryGetProperty or GetSpawnCandidates, which otherwise throw
 * InvalidOperationException; a call after a successful load returns without reloading.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class TelephoneMaster
    {
        private static TelephoneMasterRepository _repository;
        private static bool _isInitialized;

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            // Cancellation is checked only before loading; the token is not passed on to the
            // loader.
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            _repository = await TelephoneMasterCsvLoader.LoadAsync();
            // Set only after the load returns, so a load that throws leaves the master
            // uninitialized and a later call tries again.
            _isInitialized = true;
        }

        public static bool IsInitialized => _isInitialized;

        public static TelephoneMasterRepository GetRepository()
        {
            if (_isInitialized && _repository != null)
            {
                return _repository;
            }

            throw new InvalidOperationException("TelephoneMaster is not initialized.");
        }

        public static bool TryGetProperty(string objectID, out TelephonePropertyDefinition property)
        {
            return GetRepository().TryGetProperty(objectID, out property);
        }

        public static IEnumerable<TelephonePropertyDefinition> GetSpawnCandidates()
        {
            return GetRepository().Properties;
        }
    }
}
