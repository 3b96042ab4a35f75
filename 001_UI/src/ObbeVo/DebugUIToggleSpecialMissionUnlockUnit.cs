/*
 * Debug unit, created per MissionType, that inverts that mission's unlocked flag in the save data.
 * Its button text uses the enum name. It reports the old and new flag, for example False to True,
 * so a second press restores the original state.
 */
using GameRule.SpecialMission;
using Utility.SaveData;

namespace ObbeVo
{
    // 特別指令の出現条件を、本番進行を経由せずに切り替えるDebugボタン。
    public sealed class DebugUIToggleSpecialMissionUnlockUnit : DebugUISyncExecutionUnit
    {
        private readonly MissionType _missionType;

        public DebugUIToggleSpecialMissionUnlockUnit(MissionType missionType)
        {
            _missionType = missionType;
        }

        public override string ButtonText => $"Toggle {_missionType}";

        protected override DebugUIExecutionResult Execute()
        {
            var beforeValue = ZalraliaSaveDataAccessor.IsSpecialMissionUnlocked(_missionType);
            var afterValue = !beforeValue;
            ZalraliaSaveDataAccessor.SetSpecialMissionUnlocked(_missionType, afterValue);

            return new DebugUIExecutionResult(
                "SpecialMission " + _missionType + ":" + beforeValue + " to " + afterValue);
        }
    }
}
