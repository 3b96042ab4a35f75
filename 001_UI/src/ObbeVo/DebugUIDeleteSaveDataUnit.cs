/*
 * Debug unit that resets all save data through ZalraliaSaveDataAccessor. It then calls
 * ZalraliaSceneManager.LoadTitle(0) to reload the title and reports this in its message.
 */
using Scene;
using Utility.SaveData;

namespace ObbeVo
{
    // 全SaveDataをリセットし、タイトルを再読み込みするDebugボタン。
    public sealed class DebugUIDeleteSaveDataUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Reset All SaveData";

        protected override DebugUIExecutionResult Execute()
        {
            ZalraliaSaveDataAccessor.ResetAllSaveData();
            ZalraliaSceneManager.LoadTitle(0);
            return new DebugUIExecutionResult("All new SaveData domains reset. Reload title.");
        }
    }
}
