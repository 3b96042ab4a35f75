/*
 * A debug button in the office scene that asks the OfficeInitializer to use all initial points and
 * reports the count it returns.
 */
using Scene.Initializer;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUIAllInitialPointUnit : DebugUISyncExecutionUnit
    {
        private readonly OfficeInitializer _officeInitializer;

        public DebugUIAllInitialPointUnit(OfficeInitializer officeInitializer)
        {
            _officeInitializer = officeInitializer;
        }

        public override string ButtonText => "AllInitialBiomeButtons";

        protected override DebugUIExecutionResult Execute()
        {
            // The initializer comes from the constructor and may be null or destroyed. In that
            // case the button reports that and does nothing.
            if (!_officeInitializer)
            {
                return new DebugUIExecutionResult("OfficeInitializer is missing.");
            }

            // The returned number goes straight into the message.
            var unclockedCount = _officeInitializer.DebugUseAllInitialPoints();
            return new DebugUIExecutionResult($"InitialBiomeButtons:{unclockedCount}");
        }
    }
}
