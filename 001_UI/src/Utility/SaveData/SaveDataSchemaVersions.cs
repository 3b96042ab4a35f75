/*
 * Maps save data domains to and from the fixed strings stored in saves, and lists the schema
 * versions of each domain along with the version each domain is currently written at. Every switch
 * here throws or returns false for a domain it does not name, so adding a domain needs an entry in
 * each.
 */
using System;

namespace Utility.SaveData
{
    internal static class SaveDataDomainNames
    {
        internal const string Progress = "Progress";
        internal const string UserSettings = "UserSettings";
        internal const string DeviceSettings = "DeviceSettings";

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any value outside the three named domains.
        /// </summary>
        internal static string ToPersistentString(SaveDataDomain domain)
        {
            return domain switch
            {
                SaveDataDomain.Progress => Progress,
                SaveDataDomain.UserSettings => UserSettings,
                SaveDataDomain.DeviceSettings => DeviceSettings,
                _ => throw new ArgumentOutOfRangeException(nameof(domain), domain, null)
            };
        }

        internal static bool TryParse(string value, out SaveDataDomain domain)
        {
            // Matching is exact and case-sensitive; null or any other string returns false with
            // domain set to default.
            switch (value)
            {
                case Progress:
                    domain = SaveDataDomain.Progress;
                    return true;
                case UserSettings:
                    domain = SaveDataDomain.UserSettings;
                    return true;
                case DeviceSettings:
                    domain = SaveDataDomain.DeviceSettings;
                    return true;
                default:
                    domain = default;
                    return false;
            }
        }
    }

    /// <summary>
    /// Each domain numbers its schemas from 1, so equal numbers in different domains are unrelated.
    /// </summary>
    internal static class SaveDataSchemaVersions
    {
        internal const int ProgressV1 = 1;
        internal const int ProgressV2 = 2;
        internal const int ProgressV3 = 3;
        internal const int ProgressV4 = 4;
        internal const int ProgressV5 = 5;
        internal const int ProgressV6 = 6;
        internal const int ProgressV7 = 7;
        internal const int UserSettingsV1 = 1;
        internal const int UserSettingsV2 = 2;
        internal const int UserSettingsV3 = 3;
        internal const int DeviceSettingsV1 = 1;
        internal const int DeviceSettingsV2 = 2;

        internal static int GetCurrentVersion(SaveDataDomain domain)
        {
            // Returns the newest constant listed for each domain, so adding a schema version means
            // updating this switch as well.
            return domain switch
            {
                SaveDataDomain.Progress => ProgressV7,
                SaveDataDomain.UserSettings => UserSettingsV3,
                SaveDataDomain.DeviceSettings => DeviceSettingsV2,
                _ => throw new ArgumentOutOfRangeException(nameof(domain), domain, null)
            };
        }
    }
}
