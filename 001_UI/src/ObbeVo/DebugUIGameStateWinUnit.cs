/*
 * A debug button that forces a win through GameStateManager and reports whether the win happened.
 */
using GameState;

namespace ObbeVo
{
    // デバッグ用の勝利状態遷移ボタン。実行時はGameStateManager経由で処理します。
    public sealed class DebugUIGameStateWinUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Win";

        protected override DebugUIExecutionResult Execute()
        {
            var gameStateManager = GameStateManager.Instance;
            // Unity's bool check also treats a destroyed manager as missing.
            if (!gameStateManager)
            {
                return new DebugUIExecutionResult("GameStateManager is missing.");
            }

            // GameStateManager decides whether a win can be triggered now. A false result is
            // reported, not treated as an error.
            var triggered = gameStateManager.DebugWin();
            return triggered
                ? new DebugUIExecutionResult("Win triggered.")
                : new DebugUIExecutionResult("Win was not triggered.");
        }
    }
}
