/*
 * Publishes whether tip UI blocks background input. IsBlocked reads the controller's
 * BlocksBackgroundInput, and BlockingStarted passes on only the true values.
 */
using R3;

namespace UI.Tips
{
    public static class TipsInputPolicy
    {
        private static readonly Subject<bool> BLOCK_STATE_CHANGED = new();

        public static Observable<bool> BlockStateChanged
#pragma warning disable CA1721
            => BLOCK_STATE_CHANGED;
#pragma warning restore CA1721
        public static Observable<Unit> BlockingStarted
            => BLOCK_STATE_CHANGED.Where(blocked => blocked).AsUnitObservable();

        public static bool IsBlocked => TipsUIController.Instance && TipsUIController.Instance.BlocksBackgroundInput;

        /// <summary>
        /// Each call pushes the current value, even when it has not changed.
        /// </summary>
        internal static void NotifyBlockStateChanged() { BLOCK_STATE_CHANGED.OnNext(IsBlocked); }
    }
}
