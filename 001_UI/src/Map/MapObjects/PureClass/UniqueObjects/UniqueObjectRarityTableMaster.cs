using System;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトのレアリティ確率マスタCSVを初期化し、一度だけ参照できるようにする。
    /// </summary>
    public static class UniqueObjectRarityTableMaster
    {
        /// <summary>
        /// Static state shared for the whole process; nothing here resets it.
        /// </summary>
        private static UniqueObjectRarityTableRepository _repository;
        private static bool _isInitialized;

        /// <summary>
        /// マスタCSVの読み込みを初期化する。
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Only completion sets the flag, so a failed load leaves the master uninitialised and
            // a later call retries.
            if (_isInitialized)
            {
                return;
            }

            _repository = await UniqueObjectRarityTableCsvLoader.LoadAsync();
            _isInitialized = true;
        }

        /// <summary>
        /// Throws until InitializeAsync has completed.
        /// </summary>
        public static UniqueObjectRarityTableRepository GetRepository()
        {
            return _isInitialized && _repository != null
                ? _repository
                : throw new InvalidOperationException(
                    $"{nameof(UniqueObjectRarityTableMaster)} is not initialized.");
        }
    }
}
