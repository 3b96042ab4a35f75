/*
 * Base type for every debug button: the label it shows and the async operation it runs.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace ObbeVo
{
    // Debug UIからボタン押下時に実行する、単発処理の土台。
    public abstract class DebugUIExecutionUnit
    {
        public abstract string ButtonText { get; }

        public abstract UniTask<DebugUIExecutionResult> ExecuteAsync(CancellationToken cancellationToken);
    }
}
