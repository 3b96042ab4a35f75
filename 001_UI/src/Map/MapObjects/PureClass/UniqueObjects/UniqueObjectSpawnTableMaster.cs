/*
 * Static holder that loads the spawn-chance repository once and serves lookups from it.
 * GetRepository and GetSpawnChancePercent throw InvalidOperationException until InitializeAsync
 * has completed successfully.
 */
using System;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトのスポーン率マスタCSVを初期化し、一度だけ参照できるようにする。
    /// </summary>
    public static class UniqueObjectSpawnTableMaster
    {
        private static UniqueObjectSpawnTableRepository _repository;
        private static bool _isInitialized;

        /// <summary>
        /// マスタCSVの読み込みを初期化する。
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            // Cancellation is checked only before loading starts, not while the CSV loads.
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            _repository = await UniqueObjectSpawnTableCsvLoader.LoadAsync();
            // The flag is set only after the load returns, so a failed load leaves the master
            // uninitialized and InitializeAsync can be called again.
            _isInitialized = true;
        }

        public static bool IsInitialized => _isInitialized;

        private static UniqueObjectSpawnTableRepository Repository =>
            _isInitialized && _repository != null
                ? _repository
                : throw new InvalidOperationException(
                    $"{nameof(UniqueObjectSpawnTableMaster)} is not initialized.");

        public static UniqueObjectSpawnTableRepository GetRepository()
        {
            return Repository;
        }

        public static float GetSpawnChancePercent(int spawnedCount)
        {
            return Repository.GetSpawnChancePercent(spawnedCount);
        }
    }
}
