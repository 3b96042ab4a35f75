/*
 * Reference-counts blocks on world input. Each AcquireBlock increments a static counter and
 * returns a lease whose first Dispose decrements it. IsBlocked also takes in TipsInputPolicy.
 * BlockStateChanged merges both sources, re-reads IsBlocked on each signal and emits only when the
 * value changes.
 */
using R3;
using UI.Tips;

namespace Input.PlayerAction
{
    /// <summary>
    /// タイル操作など、UI表示とは別の安定したゲーム状態に基づくワールド操作の遮断状態。UIviewやモーダルから
    /// 参照できる共通の下位ポリシーなので、呼び出し元が非UIな世界寄り層へ直接依存しません。
    /// </summary>
    public static class GameplayWorldInputPolicy
    {
        private sealed class BlockLease : System.IDisposable
        {
            private bool _isDisposed;

            public void Dispose()
            {
                // A second Dispose on the same lease does nothing, so one lease never releases two
                // blocks.
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                ReleaseBlock();
            }
        }

        private static readonly Subject<bool> BlockStateChangedSubject = new();
        private static int _blockCount;

        public static bool IsBlocked => _blockCount > 0 || TipsInputPolicy.IsBlocked;

        /// <summary>
        /// ゲーム世界操作の遮断が始まる、または終わる瞬間に、その時点の有効状態を発火します。
        /// 段階的な表示アニメーション中に保留していた入力をこの状態へ従わせる用途に使います。
        /// </summary>
        public static Observable<bool> BlockStateChanged =>
            BlockStateChangedSubject
                .Merge(TipsInputPolicy.BlockStateChanged)
                .Select(_ => IsBlocked)
                .DistinctUntilChanged();

        /// <summary>
        /// 遮断を獲得し、破棄時に遮断を手放すリースを返す。
        /// </summary>
        public static System.IDisposable AcquireBlock()
        {
            _blockCount++;
            // Only the 0→1 step emits; for example, two acquires in a row emit true once.
            if (_blockCount == 1)
            {
                BlockStateChangedSubject.OnNext(true);
            }

            return new BlockLease();
        }

        private static void ReleaseBlock()
        {
            // Extra releases cannot drive the count below zero.
            if (_blockCount <= 0)
            {
                return;
            }

            _blockCount--;
            // Only the step back to zero emits false, and DistinctUntilChanged still suppresses it
            // while Tips blocks.
            if (_blockCount == 0)
            {
                BlockStateChangedSubject.OnNext(false);
            }
        }
    }
}
