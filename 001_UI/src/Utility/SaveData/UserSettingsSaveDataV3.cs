/*
 * Defines schema 3 user settings and converts between them and schema 2. FromV2 and ToV2 both go
 * through CloneV2. CloneV2 copies each field and gives each key config map a new dictionary, so a
 * V3 object shares no dictionary with the V2 object it was built from or returns.
 */
#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>
    /// Schema 3 stores the unchanged schema 2 settings payload in a nested
    /// object.
    /// </summary>
    [Serializable]
    [Preserve]
    public sealed class UserSettingsSaveDataV3
    {
        /// <summary>
        /// This can be null despite the initializer. ToV2 then returns null rather than a default
        /// object.
        /// </summary>
        public UserSettingsSaveDataV2? userSettingsV2 = new();
        /// <summary>
        /// Not present in schema 2. FromV2 sets it to Normal unless the caller passes another
        /// value.
        /// </summary>
        public PactHistoryDisplayMode pactHistoryDisplayMode;

        internal static UserSettingsSaveDataV3 FromV2(
            UserSettingsSaveDataV2 source,
            PactHistoryDisplayMode pactHistoryDisplayMode = PactHistoryDisplayMode.Normal)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new UserSettingsSaveDataV3
            {
                userSettingsV2 = CloneV2(source),
                pactHistoryDisplayMode = pactHistoryDisplayMode
            };
        }

        internal UserSettingsSaveDataV2 ToV2()
        {
            return CloneV2(userSettingsV2);
        }

        private static UserSettingsSaveDataV2? CloneV2(UserSettingsSaveDataV2? source)
        {
            if (source == null) return null;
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
                keyboardKeyConfigs =
                    CloneDictionary(source.keyboardKeyConfigs),
                gamepadKeyConfigs =
                    CloneDictionary(source.gamepadKeyConfigs),
                localeCode = source.localeCode,
                userCreatedCompanyNamePreference = source.userCreatedCompanyNamePreference
            };
        }

        private static Dictionary<Input.GameActions, KeyConfigSaveDataV1> CloneDictionary(
            Dictionary<Input.GameActions, KeyConfigSaveDataV1>? source)
        {
            // A null map becomes an empty dictionary, so cloned settings never hold null key
            // configs. Otherwise the entries are copied as they are into a new dictionary.
            return source == null
                ? new Dictionary<Input.GameActions, KeyConfigSaveDataV1>()
                : new Dictionary<Input.GameActions, KeyConfigSaveDataV1>(source);
        }
    }
}
