/*
 * Lists the two destinations that an office entry mode unlock can lead to.
 */
namespace UI.OfficeUI
{
    internal enum OfficeEntryModeUnlockDestination
    {
        SpecialMissionLucifer,
        FactoryDevelopment
    }
}
