/*
 * A debug button that forces a loss through GameStateManager and reports whether the loss
 * happened.
 */
using GameState;

namespace ObbeVo
{
    // デバッグ用の敗北状態遷移ボタン。実行時はGameStateManager経由で処理します。
    public sealed class DebugUIGameStateLoseUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Lose";

        protected override DebugUIExecutionResult Execute()
        {
            var gameStateManager = GameStateManager.Instance;
            // Unity's bool check also treats a destroyed manager as missing.
            if (!gameStateManager)
            {
                return new DebugUIExecutionResult("GameStateManager is missing.");
            }

            // GameStateManager decides whether a loss can be triggered now. A false result is
            // reported, not treated as an error.
            var triggered = gameStateManager.DebugLose();
            return triggered
                ? new DebugUIExecutionResult("Lose triggered.")
                : new DebugUIExecutionResult("Lose was not triggered.");
        }
    }
}
