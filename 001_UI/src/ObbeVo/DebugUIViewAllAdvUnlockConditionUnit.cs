/*
 * A debug button that marks the unlock conditions of every ADV episode as viewed, through the
 * OfficeInitializer, and reports the count.
 */
using Scene.Initializer;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUIViewAllAdvUnlockConditionUnit : DebugUISyncExecutionUnit
    {
        private readonly OfficeInitializer _officeInitializer;

        public DebugUIViewAllAdvUnlockConditionUnit(OfficeInitializer officeInitializer)
        {
            _officeInitializer = officeInitializer;
        }

        public override string ButtonText => "AdvViewAllUnlockCondition";

        protected override DebugUIExecutionResult Execute()
        {
            // The initializer may be null or destroyed. In that case the button reports that and
            // does nothing.
            if (!_officeInitializer)
            {
                return new DebugUIExecutionResult("OfficeInitializer is missing.");
            }

            // The initializer's return value is taken as the number of episodes whose conditions
            // were marked viewed.
            var viewedEpisodeCount = _officeInitializer.DebugViewAllAdvUnlockConditions();
            return new DebugUIExecutionResult($"AdvViewAllUnlockCondition:{viewedEpisodeCount} episodes");
        }
    }
}
