/*
 * A debug button that rebuilds, as current unique objects, the cells held by the latest fill. It
 * reports how many were placed again out of the total.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using GameState;

namespace ObbeVo
{
    // 直近でDebugFillParentGrid系ボタンが握っていた座標を、現在のUniqueObjectとして作り直すDebugボタン。
    public sealed class DebugUIRecreateUniqueObjectsUnit : DebugUIAsyncExecutionUnit
    {
        public override string ButtonText => "RecreateUniqueObjects";

        protected override async UniTask<DebugUIExecutionResult> ExecuteDebugAsync(CancellationToken cancellationToken)
        {
            // Any missing link in the chain to the OnGame placer yields null, and the button then
            // reports it as missing.
            var placer = GameStateManager.Instance?.GetGridManager()?.UniqueObjectPlacers?.OnGame;
            if (placer == null)
            {
                return new DebugUIExecutionResult("UniqueObjectPlacerOnGame is missing.");
            }

            // The placer returns the number of target objects and the number it placed again.
            // Cancellation is passed through to it.
            var (targetCount, re_placedCount) =
                await placer.DebugRecreateFilledUniqueObjectsAsync(cancellationToken);
            return new DebugUIExecutionResult(
                $"UniqueObjects recreated: {re_placedCount}/{targetCount} objects.");
        }
    }
}
