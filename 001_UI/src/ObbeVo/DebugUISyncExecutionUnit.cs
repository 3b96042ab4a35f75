/*
 * Base for debug buttons whose work finishes at once. It checks cancellation and the debug-command
 * flag, then runs Execute synchronously and wraps the result as an already finished UniTask.
 */
using System.Threading;
using BaseSystem;

namespace ObbeVo
{
    // 今ある処理と同時に動かせる処理を作りたいときは、このクラスではなく DebugUIAsyncExecutionUnit を使う。
    public abstract class DebugUISyncExecutionUnit : DebugUIExecutionUnit
    {
        /// <summary>
        /// Sealed, so every sync unit goes through the same cancellation and build checks.
        /// </summary>
        public sealed override Cysharp.Threading.Tasks.UniTask<DebugUIExecutionResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            // A cancelled token throws right away, before the build check.
            cancellationToken.ThrowIfCancellationRequested();
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                return Cysharp.Threading.Tasks.UniTask.FromResult(new DebugUIExecutionResult("Debug commands are disabled in this build."));
            }

            // Execute runs on the caller's thread before the return. Any exception it throws
            // reaches the caller directly.
            return Cysharp.Threading.Tasks.UniTask.FromResult(Execute());
        }

        protected abstract DebugUIExecutionResult Execute();
    }
}
