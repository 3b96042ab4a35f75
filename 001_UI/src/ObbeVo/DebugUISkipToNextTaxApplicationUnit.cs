/*
 * A debug button that lowers the game's remaining time to just above the next tax slot's start, so
 * a tax application follows shortly. The next slot is found from the current remaining time
 * through TaxSlotConstants.
 */
using GameState;
using Tax;
using UnityEngine;

namespace ObbeVo
{
    // デバッグ用。次のTax適用スロットの開始秒0.1秒前へ進めます。
    public sealed class DebugUISkipToNextTaxApplicationUnit : DebugUISyncExecutionUnit
    {
        /// <summary>
        /// Extra seconds kept above the computed slot time.
        /// </summary>
        private const float LeadSeconds = 0.1f;

        public override string ButtonText => "Skip To Next Tax Application";

        protected override DebugUIExecutionResult Execute()
        {
            var gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                return new DebugUIExecutionResult("GameStateManager is missing.");
            }

            var currentRemainingTime = gameStateManager.GetRemainingTime();
            // An invalid index means no tax slot is left in this game.
            var nextSlotIndex = TaxSlotConstants.GetNextSlotIndex(currentRemainingTime);
            if (!TaxSlotConstants.IsValidSlotIndex(nextSlotIndex))
            {
                return new DebugUIExecutionResult("There is no upcoming Tax application.");
            }

            // Floors the slot start and adds one second, e.g. 120.4 becomes 121. Adding the lead
            // gives 121.1.
            var nextSlotStartSeconds = Mathf.Floor(TaxSlotConstants.StartSeconds[nextSlotIndex]) + 1f;
            // Min means remaining time never goes up. If 121.1 is above the current time, the
            // current time is kept.
            var targetRemainingTime = Mathf.Min(currentRemainingTime, nextSlotStartSeconds + LeadSeconds);
            var changed = gameStateManager.DebugSetRemainingTime(targetRemainingTime);
            return changed
                ? new DebugUIExecutionResult(
                    $"Skipped to 0.1 sec before Tax slot {nextSlotIndex}: {currentRemainingTime:0.0} to {targetRemainingTime:0.0} sec.")
                : new DebugUIExecutionResult("Timer was not changed.");
        }
    }
}
