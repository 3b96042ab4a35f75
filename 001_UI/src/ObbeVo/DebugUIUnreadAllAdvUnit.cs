/*
 * A debug button that marks every ADV episode unread through the OfficeInitializer and reports how
 * many were marked.
 */
using Scene.Initializer;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUIUnreadAllAdvUnit : DebugUISyncExecutionUnit
    {
        private readonly OfficeInitializer _officeInitializer;

        public DebugUIUnreadAllAdvUnit(OfficeInitializer officeInitializer)
        {
            _officeInitializer = officeInitializer;
        }

        public override string ButtonText => "UnreadAllADV";

        protected override DebugUIExecutionResult Execute()
        {
            // The initializer may be null or destroyed. In that case the button reports that and
            // does nothing.
            if (!_officeInitializer)
            {
                return new DebugUIExecutionResult("OfficeInitializer is missing.");
            }

            // The initializer's return value is taken as the number of episodes marked.
            var markedEpisodeCount = _officeInitializer.DebugMarkAllAdvUnread();
            return new DebugUIExecutionResult($"UnreadAllADV:{markedEpisodeCount} episodes");
        }
    }
}
