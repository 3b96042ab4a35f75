/*
 * A debug button that sets the game's remaining time to 10 seconds through GameStateManager.
 */
using GameState;

namespace ObbeVo
{
    // デバッグ用。制限時間を10秒残しの動作確認状態へ進めます。
    public sealed class DebugUISetTimer10SecUnit : DebugUISyncExecutionUnit
    {
        private const float RemainingTime = 10f;

        public override string ButtonText => "SetTimer10Sec";

        protected override DebugUIExecutionResult Execute()
        {
            var gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                return new DebugUIExecutionResult("GameStateManager is missing.");
            }

            // GameStateManager may refuse the change. A false result gives the "not changed"
            // message.
            var changed = gameStateManager.DebugSetRemainingTime(RemainingTime);
            return changed
                ? new DebugUIExecutionResult("Timer remaining time set to 10 sec.")
                : new DebugUIExecutionResult("Timer was not changed.");
        }
    }
}
