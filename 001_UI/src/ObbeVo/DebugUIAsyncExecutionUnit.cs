/*
 * Base for debug buttons whose work is asynchronous. It checks cancellation and the build's
 * debug-command flag before handing off to the subclass.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using BaseSystem;

namespace ObbeVo
{
    public abstract class DebugUIAsyncExecutionUnit : DebugUIExecutionUnit
    {
        /// <summary>
        /// Sealed, so every async unit gets the same cancellation and build checks before
        /// ExecuteDebugAsync runs.
        /// </summary>
        public sealed override async UniTask<DebugUIExecutionResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            // Throws at once if the token is already cancelled, before any checks or work.
            cancellationToken.ThrowIfCancellationRequested();
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                return new DebugUIExecutionResult("Debug commands are disabled in this build.");
            }

            return await ExecuteDebugAsync(cancellationToken);
        }

        protected abstract UniTask<DebugUIExecutionResult> ExecuteDebugAsync(CancellationToken cancellationToken);
    }
}
