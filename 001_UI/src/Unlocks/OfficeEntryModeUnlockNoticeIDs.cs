/*
 * Holds the notice IDs for the SpecialMission and Inferno1 office entry mode unlocks, both written
 * with the prefix OfficeEntryModeUnlock:.
 */
namespace Unlocks
{
    internal static class OfficeEntryModeUnlockNoticeIDs
    {
        internal const string SpecialMission = "OfficeEntryModeUnlock:SpecialMission";
        internal const string Inferno1 = "OfficeEntryModeUnlock:Inferno1";
    }
}
