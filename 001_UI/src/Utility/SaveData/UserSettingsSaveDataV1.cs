/*
 * Defines the schema 1 user settings and their one-step migration to schema 2 in the UserSettings
 * domain. The migration copies every schema 1 field and sets the new company-name preference to
 * follow the locale default.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Input;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>
    /// [Preserve] stops Unity's managed code stripping from removing this type and its members.
    /// </summary>
    [Serializable]
    [Preserve]
    public sealed class UserSettingsSaveDataV1
    {
        public float masterVolume;
        public float seVolume;
        public float uiVolume;
        public float mapObjectsVolume;
        public float playerVolume;
        public float bgmVolume;
        public float voiceVolume;
        public bool exitPauseBySummonActions;
        public bool exitPauseByMovement;
        public bool allowOverwriteOnDefault;
        public Dictionary<GameActions, KeyConfigSaveDataV1> keyboardKeyConfigs = new();
        public Dictionary<GameActions, KeyConfigSaveDataV1> gamepadKeyConfigs = new();
        public string localeCode = string.Empty;
    }

    internal sealed class UserSettingsSaveDataV1ToV2Migration :
        SaveDataMigration<UserSettingsSaveDataV1, UserSettingsSaveDataV2>
    {
        /// <summary>
        /// Registered as the 1 to 2 step for UserSettings. The registry accepts only steps that
        /// advance exactly one version.
        /// </summary>
        internal UserSettingsSaveDataV1ToV2Migration()
            : base(SaveDataDomain.UserSettings, 1, 2)
        {
        }

        /// <summary>
        /// Both key config dictionaries are assigned by reference, not copied, so the schema 2
        /// result shares them with the schema 1 source.
        /// </summary>
        protected override UserSettingsSaveDataV2 Migrate(UserSettingsSaveDataV1 source)
        {
            // FollowLocaleDefault is set for every migrated save, because schema 1 has no field
            // for this preference.
            return new UserSettingsSaveDataV2
            {
                masterVolume = source.masterVolume,
                seVolume = source.seVolume,
                uiVolume = source.uiVolume,
                mapObjectsVolume = source.mapObjectsVolume,
                playerVolume = source.playerVolume,
                bgmVolume = source.bgmVolume,
                voiceVolume = source.voiceVolume,
                exitPauseBySummonActions = source.exitPauseBySummonActions,
                exitPauseByMovement = source.exitPauseByMovement,
                allowOverwriteOnDefault = source.allowOverwriteOnDefault,
                keyboardKeyConfigs = source.keyboardKeyConfigs,
                gamepadKeyConfigs = source.gamepadKeyConfigs,
                localeCode = source.localeCode,
                userCreatedCompanyNamePreference = UserCreatedCompanyNamePreference.FollowLocaleDefault
            };
        }
    }
}
