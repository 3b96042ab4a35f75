/*
 * A debug button that toggles a sleep time-scale override on the SleepController. It reports the
 * time scale in effect afterwards.
 */
using GameState;

namespace ObbeVo
{
    public sealed class DebugUISetSleepAccelerateUnit : DebugUISyncExecutionUnit
    {
        /// <summary>
        /// The scale this button toggles. DebugUIInGame makes one button at 10 and one at 30.
        /// </summary>
        private readonly float _timeScale;

        public DebugUISetSleepAccelerateUnit(float timeScale)
        {
            _timeScale = timeScale;
        }

        /// <summary>
        /// The "0" format shows a whole number, e.g. 10.4 shows as "x10".
        /// </summary>
        public override string ButtonText => $"SetSleepAcceralate x{_timeScale:0}";

        protected override DebugUIExecutionResult Execute()
        {
            var sleepController = SleepController.DebugInstance;
            if (!sleepController)
            {
                return new DebugUIExecutionResult("SleepController is missing.");
            }

            // Returns whether the override is now on, and puts the scale now in use into
            // currentTimeScale for the message.
            var enabled = sleepController.DebugToggleSleepingTimeScale(_timeScale, out var currentTimeScale);
            return enabled
                ? new DebugUIExecutionResult($"Sleep acceleration override enabled: x{currentTimeScale:0}.")
                : new DebugUIExecutionResult($"Sleep acceleration override cleared: x{currentTimeScale:0}.");
        }
    }
}
