/*
 * A debug button that toggles the debug unlock of all ADV episodes through the OfficeInitializer.
 * It reports the state that results.
 */
using Scene.Initializer;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUIToggleAllAdvEpisodeUnlockUnit : DebugUISyncExecutionUnit
    {
        private readonly OfficeInitializer _officeInitializer;

        public DebugUIToggleAllAdvEpisodeUnlockUnit(OfficeInitializer officeInitializer)
        {
            _officeInitializer = officeInitializer;
        }

        public override string ButtonText => "AdvToggleAllEpisodeUnlock";

        protected override DebugUIExecutionResult Execute()
        {
            // The initializer may be null or destroyed. In that case the button reports that and
            // does nothing.
            if (!_officeInitializer)
            {
                return new DebugUIExecutionResult("OfficeInitializer is missing.");
            }

            // The returned flag says whether the all-unlock is now on after this toggle.
            var isActive = _officeInitializer.DebugToggleAllAdvEpisodeUnlock();
            return new DebugUIExecutionResult($"AdvToggleAllEpisodeUnlock:{isActive}");
        }
    }
}
