/*
 * Debug unit that reads the tutorial-end flag, writes its inverse back through
 * ZalraliaSaveDataAccessor, and reports both values, so two presses restore the original.
 */
using Utility.SaveData;

namespace ObbeVo
{
    // チュートリアル終了済み状態を切り替えるDebugボタン。
    public sealed class DebugUIToggleTutorialCompletionUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Toggle Tutorial End";

        protected override DebugUIExecutionResult Execute()
        {
            var beforeValue = ZalraliaSaveDataAccessor.GetIsTutorialEnd();
            var afterValue = !beforeValue;
            ZalraliaSaveDataAccessor.SetIsTutorialEnd(afterValue);

            return new DebugUIExecutionResult("IsTutorialEnd:" + beforeValue + " to " + afterValue);
        }
    }
}
