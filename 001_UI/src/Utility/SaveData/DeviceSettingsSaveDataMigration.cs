/*
 * Defines the V1 and V2 shapes of device settings save data and the step that turns a V1 record
 * into V2. V2 keeps every V1 field and adds vSyncCount and targetFrameRate; the migration copies
 * the seven shared fields and fills the two new ones.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [System.Serializable]
    [Preserve]
    public sealed class DeviceSettingsSaveDataV1
    {
        public FullScreenMode screenMode;
        public int usingDisplayIndex;
        public bool useNativeResolution;
        public int screenResolutionWidth;
        public int screenResolutionHeight;
        public ScreenAspectRatioMode screenAspectRatio;
        public float famTimeScaleLimit;
    }

    [System.Serializable]
    [Preserve]
    public sealed class DeviceSettingsSaveDataV2
    {
        public FullScreenMode screenMode;
        public int usingDisplayIndex;
        public bool useNativeResolution;
        public int screenResolutionWidth;
        public int screenResolutionHeight;
        public ScreenAspectRatioMode screenAspectRatio;
        public float famTimeScaleLimit;
        /// <summary>
        /// These initializers give the same defaults the migration sets, for V2 objects created
        /// without those values.
        /// </summary>
        public int vSyncCount = 1;
        public int targetFrameRate = 60;
    }

    internal sealed class DeviceSettingsSaveDataV1ToV2Migration
        : SaveDataMigration<DeviceSettingsSaveDataV1, DeviceSettingsSaveDataV2>
    {
        internal DeviceSettingsSaveDataV1ToV2Migration()
            : base(SaveDataDomain.DeviceSettings, 1, 2)
        {
        }

        /// <summary>
        /// No V1 value feeds the new fields, so every migrated record gets vSyncCount 1 and
        /// targetFrameRate 60 whatever the V1 data held.
        /// </summary>
        protected override DeviceSettingsSaveDataV2 Migrate(DeviceSettingsSaveDataV1 source)
            => new DeviceSettingsSaveDataV2
            {
                screenMode = source.screenMode,
                usingDisplayIndex = source.usingDisplayIndex,
                useNativeResolution = source.useNativeResolution,
                screenResolutionWidth = source.screenResolutionWidth,
                screenResolutionHeight = source.screenResolutionHeight,
                screenAspectRatio = source.screenAspectRatio,
                famTimeScaleLimit = source.famTimeScaleLimit,
                vSyncCount = 1,
                targetFrameRate = 60
            };
    }
}
