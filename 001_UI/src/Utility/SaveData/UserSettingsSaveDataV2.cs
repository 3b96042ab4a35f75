/*
 * Defines the schema 2 user settings: the schema 1 fields plus a company-name preference. Schema 3
 * keeps this object nested.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Input;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>
    /// Versioned user preferences.
    /// </summary>
    [Serializable]
    [Preserve]
    public sealed class UserSettingsSaveDataV2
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
        /// <summary>
        /// This field is new in schema 2. Saves migrated from schema 1 get FollowLocaleDefault.
        /// </summary>
        public UserCreatedCompanyNamePreference userCreatedCompanyNamePreference;
        /// <summary>
        /// The key config maps start as empty dictionaries and localeCode as an empty string, so a
        /// freshly built object has no nulls in these fields.
        /// </summary>
        public Dictionary<GameActions, KeyConfigSaveDataV1> keyboardKeyConfigs = new();
        public Dictionary<GameActions, KeyConfigSaveDataV1> gamepadKeyConfigs = new();
        public string localeCode = string.Empty;
    }
}
