/*
 * A debug button that fills the free cells of ParentGrid (0,1) with one kind of unique object,
 * spaced apart. It reports how many targets got an object.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using GameState;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;

namespace ObbeVo
{
    // 対象ParentGrid(0,1)の空き座標だけを、間隔を空けて指定種族で埋めるDebugボタン。
    public sealed class DebugUIFillUniqueObjectsUnit : DebugUIAsyncExecutionUnit
    {
        /// <summary>
        /// Fixed target grid, the same one named in the button text and in the result message.
        /// </summary>
        private static readonly Vector2Int TargetParentGridAddress = new(0, 1);

        private readonly DebugUniqueObjectFillKind _fillKind;

        public DebugUIFillUniqueObjectsUnit(DebugUniqueObjectFillKind fillKind)
        {
            _fillKind = fillKind;
        }

        public override string ButtonText => $"Fill(0,1)With{_fillKind}";

        protected override async UniTask<DebugUIExecutionResult> ExecuteDebugAsync(CancellationToken cancellationToken)
        {
            // Any missing link in the chain from GameStateManager to the OnGame placer yields
            // null, and the button then reports it as missing.
            var placer = GameStateManager.Instance?.GetGridManager()?.UniqueObjectPlacers?.OnGame;
            if (placer == null)
            {
                return new DebugUIExecutionResult("UniqueObjectPlacerOnGame is missing.");
            }

            // The placer returns the number of spaced target cells and the number that received an
            // object. Cancellation is passed through to it.
            var (targetCount, placedCount) =
                await placer.DebugFillParentGridAsync(TargetParentGridAddress, _fillKind, cancellationToken);
            return new DebugUIExecutionResult(
                $"{_fillKind} placed in ParentGrid(0,1): {placedCount}/{targetCount} spaced targets.");
        }
    }
}
