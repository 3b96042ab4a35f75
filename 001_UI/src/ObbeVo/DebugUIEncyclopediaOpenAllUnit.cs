/*
 * Debug unit that asks EncyclopediaCatalogProvider for the active catalog. When it gets one, it
 * stores that catalog as the encyclopedia save data and reports its registration count. If no
 * catalog can be created, the save data is left unchanged.
 */
using Utility.SaveData;

namespace ObbeVo
{
    // 登録済みMasterから図鑑登録を作成し、全項目を開いた状態にする。
    public sealed class DebugUIEncyclopediaOpenAllUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Encyclopedia OpenAll";

        protected override DebugUIExecutionResult Execute()
        {
            if (!EncyclopediaCatalogProvider.TryCreateActiveCatalog(out var catalog))
            {
                return new DebugUIExecutionResult("Encyclopedia catalog is not ready.");
            }

            ZalraliaSaveDataAccessor.DebugReplaceEncyclopediaData(catalog);
            return new DebugUIExecutionResult(
                $"Encyclopedia registrations opened: {catalog.GetRegistrationCount()}.");
        }
    }
}
