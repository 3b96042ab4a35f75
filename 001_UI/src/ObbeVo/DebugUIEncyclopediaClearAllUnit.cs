/*
 * Debug unit that replaces the encyclopedia save data with a newly constructed
 * EncyclopediaSaveDataV1. The old registration count is read first, because only the new data is
 * reachable after the replacement.
 */
using Utility.SaveData;

namespace ObbeVo
{
    // 図鑑登録を全解除する。
    public sealed class DebugUIEncyclopediaClearAllUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Encyclopedia ClearAll";

        protected override DebugUIExecutionResult Execute()
        {
            var beforeCount = ZalraliaSaveDataAccessor.GetEncyclopediaData().GetRegistrationCount();
            ZalraliaSaveDataAccessor.DebugReplaceEncyclopediaData(new EncyclopediaSaveDataV1());
            return new DebugUIExecutionResult($"Encyclopedia registrations: {beforeCount} to 0.");
        }
    }
}
