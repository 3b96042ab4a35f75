/*
 * Debug unit that switches the maximum unlocked difficulty index between 0 and the position of
 * Difficulty.Inferno3. It writes the same index for every special mission returned by
 * SpecialMissionMaster.
 */
using System;
using System.Linq;
using GameRule.SpecialMission;
using GameState;
using Utility.SaveData;

namespace ObbeVo
{
    // 全難易度の解放状態へ切り替えるDebugボタン。
    public sealed class DebugUIUnlockAllDifficultiesUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Unlock All Difficulties";

        protected override DebugUIExecutionResult Execute()
        {
            // Enum values are sorted by their numeric value, so the index used is Inferno3's
            // position in that order, not its numeric value.
            var allowedDifficulties = Enum.GetValues(typeof(Difficulty))
                .Cast<Difficulty>()
                .OrderBy(d => (int)d)
                .ToArray();
            var maxAllowedIndex = Array.IndexOf(allowedDifficulties, Difficulty.Inferno3);

            var beforeValue = ZalraliaSaveDataAccessor.GetMaxUnlockedDifficultyIndex();
            // Example: if Inferno3 sits at position 5, a stored 5 or more becomes 0, and anything
            // lower becomes 5.
            var afterValue = beforeValue >= maxAllowedIndex ? 0 : maxAllowedIndex;

            ZalraliaSaveDataAccessor.SetMaxUnlockedDifficultyIndex(afterValue);

            foreach (var definition in SpecialMissionMaster.GetAll())
            {
                ZalraliaSaveDataAccessor.SetMaxUnlockedSpecialMissionDifficultyIndex(
                    definition.MissionType,
                    afterValue);
            }

            var message = "MaxUnlockedDifficultyIndex:" + beforeValue + " to " + afterValue;
            return new DebugUIExecutionResult(message);
        }
    }
}
