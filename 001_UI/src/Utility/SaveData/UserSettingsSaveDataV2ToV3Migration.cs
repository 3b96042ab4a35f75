/*
 * Registers the schema 2 to 3 step for UserSettings. It wraps a copy of the schema 2 settings
 * through FromV2, leaving the pact history display mode at its Normal default.
 */
#nullable enable

namespace Utility.SaveData
{
    internal sealed class UserSettingsSaveDataV2ToV3Migration :
        SaveDataMigration<UserSettingsSaveDataV2, UserSettingsSaveDataV3>
    {
        internal UserSettingsSaveDataV2ToV3Migration()
            : base(SaveDataDomain.UserSettings, 2, 3)
        { }

        protected override UserSettingsSaveDataV3 Migrate(UserSettingsSaveDataV2 source)
        {
            return UserSettingsSaveDataV3.FromV2(source);
        }
    }
}
