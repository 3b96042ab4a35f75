/*
 * Holds at most one CancellationTokenSource: Init cancels and replaces any current one, Cancel and
 * Dispose cancel and drop it, and Token gives CancellationToken.None while none is held.
 */
using System;
using System.Threading;

namespace BaseSystem
{
    public class CancellationUtility : IDisposable
    {
        private CancellationTokenSource _cts = null;
        public CancellationToken Token => _cts?.Token ?? CancellationToken.None;
        public void Init()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
        }
        public void Cancel()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
        public void Dispose()
        {
            Cancel();
        }
    }
}
