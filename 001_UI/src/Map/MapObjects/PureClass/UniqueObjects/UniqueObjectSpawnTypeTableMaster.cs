/*
 * Static holder that loads the spawn-type repository once and serves lookups from it.
 * GetRepository and TryGet throw InvalidOperationException until InitializeAsync has completed
 * successfully.
 */
using System;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクト種別抽選対象マスタCSVを初期化し、一度だけ参照できるようにする。
    /// </summary>
    public static class UniqueObjectSpawnTypeTableMaster
    {
        private static UniqueObjectSpawnTypeTableRepository _repository;
        private static bool _isInitialized;

        /// <summary>
        /// マスタCSVの読み込みを初期化する。
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            // Cancellation is checked only before loading starts; an in-progress load is not
            // cancelled by this token.
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            _repository = await UniqueObjectSpawnTypeTableCsvLoader.LoadAsync();
            // The flag is set only after the load returns, so a failed load can be retried by
            // calling InitializeAsync again.
            _isInitialized = true;
        }

        public static bool IsInitialized => _isInitialized;

        private static UniqueObjectSpawnTypeTableRepository Repository =>
            _isInitialized && _repository != null
                ? _repository
                : throw new InvalidOperationException(
                    $"{nameof(UniqueObjectSpawnTypeTableMaster)} is not initialized.");

        public static UniqueObjectSpawnTypeTableRepository GetRepository()
        {
            return Repository;
        }

        /// <summary>
        /// Returns false for types with no row in the CSV, such as None, which validation rejects.
        /// </summary>
        public static bool TryGet(UniqueObjectSpawnType type, out UniqueObjectSpawnTypeDefinition definition)
        {
            return Repository.TryGet(type, out definition);
        }
    }
}
