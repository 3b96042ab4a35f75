/*
 * Keeps a reference count of key-config capture suppressions; input counts as suppressed while any
 * handle is alive. Each rise from zero starts a new suppression generation.
 */
using R3;
using System;

namespace Input
{
    /// <summary>キー設定の入力取得中、通常の入力を抑止する状態を管理する。</summary>
    public static class KeyConfigInputCapturePolicy
    {
        private static int _suppressionCount;
        internal static long SuppressionGeneration { get; private set; }

        public static bool IsInputSuppressed => _suppressionCount > 0;

        internal static IDisposable AcquireSuppression()
        {
            // The generation increases only when the count rises from zero, so nested acquisitions
            // share one generation.
            if (_suppressionCount == 0) SuppressionGeneration++;
            _suppressionCount++;
            var disposed = false;
            return Disposable.Create(() =>
            {
                if (disposed) return;
                disposed = true;
                _suppressionCount = Math.Max(0, _suppressionCount - 1);
                // Releasing a handle asks the EventSystem gate to re-read the suppression state.
                EventSystemInputGate.RefreshInputSuppression();
            });
        }
    }
}
