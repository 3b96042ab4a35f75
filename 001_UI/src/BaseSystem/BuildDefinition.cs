/*
 * Describes which build is running and what follows from it: the Steam app id, whether Steam
 * launch is required, the store page, the telemetry and debug-command switches, the save-data
 * locations and the version strings. Getters without arguments, such as GetCurrentSteamAppId and
 * IsTelemetryEnabled, pass CurrentBuild on to overloads that take a BuildType, so changing
 * CurrentBuild or IsBeta changes every derived value together. Every save path starts from one
 * directory name, the build name plus "_beta" when IsBeta is true, so each build and its beta keep
 * separate save data.
 */
using Utility.SaveData;

namespace BaseSystem
{
    public static class BuildDefinition
    {
        /// <summary>
        /// Common and Demo each map to a Steam app id. Exhibition and Playtest have none, so they
        /// skip Steam launch, and they are the two builds with debug commands. Exhibition is the
        /// only build with telemetry disabled.
        /// </summary>
        public enum BuildType
        {
            Common,
            Exhibition,
            Playtest,
            Demo,
        }

        /// <summary>
        /// Holds the bare number; GetBetaVersion and GetMachineVersion add the "v"/" beta" or
        /// "Ver." decorations around it.
        /// </summary>
        private const string CurrentVersion = "0.29.3";

        /// <summary>
        /// Every CurrentBuild-based id, URL, switch and save path is derived from this one value.
        /// </summary>
        public static BuildType CurrentBuild => BuildType.Common;

        public const uint ProductSteamAppId = 3971650;
        public const uint DemoSteamAppId = 4638750;
        private const string ProductCommunitySteamStoreUrl = "https://store.steampowered.com/app/3971650/Lazy_Witchs_Factory/";
        private const string DemoCommunitySteamStoreUrl = "https://store.steampowered.com/app/4638750/Lazy_Witchs_Factory/";

        public static uint GetCurrentSteamAppId()
        {
            return GetSteamAppId(CurrentBuild);
        }

        /// <summary>
        /// Zero means "no Steam app", which RequiresSteamLaunch tests for; Exhibition and Playtest
        /// fall through to it.
        /// </summary>
        public static uint GetSteamAppId(BuildType buildType)
        {
            return buildType switch
            {
                BuildType.Common => ProductSteamAppId,
                BuildType.Demo => DemoSteamAppId,
                _ => 0,
            };
        }

        public static bool RequiresSteamLaunch(BuildType buildType)
        {
            return GetSteamAppId(buildType) != 0;
        }

        public static string GetCommunitySteamStoreUrl()
        {
            return GetCommunitySteamStoreUrl(CurrentBuild);
        }

        /// <summary>
        /// Every build except Demo, including Exhibition and Playtest, gets the product store page.
        /// </summary>
        public static string GetCommunitySteamStoreUrl(BuildType buildType)
        {
            return buildType switch
            {
                BuildType.Demo => DemoCommunitySteamStoreUrl,
                _ => ProductCommunitySteamStoreUrl,
            };
        }

        /// <summary>
        /// Needs the build to allow telemetry and, for a beta build, an isolated
        /// ApplicationStorageContext; while IsBeta is false the second clause is always true.
        /// Example: Exhibition gives false whatever the storage context is.
        /// </summary>
        public static bool IsTelemetryEnabled()
        {
            return IsTelemetryEnabled(CurrentBuild) && (!IsBeta || ApplicationStorageContext.IsIsolated);
        }

        public static bool IsBeta => false;

        public static bool IsTelemetryEnabled(BuildType buildType)
        {
            return buildType != BuildType.Exhibition;
        }

        public static bool IsDebugCommandEnabled()
        {
            return CurrentBuild is BuildType.Exhibition or BuildType.Playtest;
        }

        public static string GetProgressSaveDataFilePath()
        {
            // Files under Cloud are progress and user settings; files under Local stay on the
            // device. Example: Common, not beta gives "SaveData/Common/Cloud/ZalraliaProgressData.es3".
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Cloud/ZalraliaProgressData.es3";
        }

        public static string GetUserSettingsSaveDataFilePath()
        {
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Cloud/ZalraliaUserSettings.es3";
        }

        public static string GetDeviceSettingsSaveDataFilePath()
        {
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Local/ZalraliaDeviceSettings.es3";
        }

        public static string GetRunHistoryDirectoryPath()
        {
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Local/RunHistory";
        }

        public static string GetRunHistoryResetIntentFilePath()
        {
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Local/RunHistoryReset.intent.json";
        }


        public static string GetTelemetryDirectoryPath()
        {
            return $"SaveData/{GetSaveDataBuildDirectoryName(CurrentBuild)}/Local/Telemetry";
        }

        /// <summary>
        /// Nested in the telemetry directory; for a non-beta Common build this is
        /// "SaveData/Common/Local/Telemetry/InstallationIdentity.json".
        /// </summary>
        public static string GetInstallationIdentityFilePath()
        {
            return GetTelemetryDirectoryPath() + "/InstallationIdentity.json";
        }

        public static string GetErrorTelemetryOutboxDirectoryPath()
        {
            return GetTelemetryDirectoryPath() + "/ErrorOutbox";
        }

        /// <summary>
        /// Same string that names this build's directory under SaveData, e.g. "Common" or
        /// "Common_beta".
        /// </summary>
        public static string GetSaveDataNamespace()
        {
            return GetSaveDataBuildDirectoryName(CurrentBuild);
        }

        private static string GetSaveDataBuildDirectoryName(BuildType buildType)
        {
            return GetSaveDataNamespace(buildType, IsBeta);
        }

        /// <summary>
        /// Public so callers can compute the namespace of a build other than the current one.
        /// Example: (Playtest, true) gives "Playtest_beta".
        /// </summary>
        public static string GetSaveDataNamespace(BuildType buildType, bool beta)
        {
            return GetBuildDirectoryName(buildType) + (beta ? "_beta" : string.Empty);
        }

        /// <summary>
        /// A value outside the four named members falls back to ToString, which gives the enum name
        /// or, for an undefined value, its number.
        /// </summary>
        private static string GetBuildDirectoryName(BuildType buildType)
        {
            return buildType switch
            {
                BuildType.Common => "Common",
                BuildType.Exhibition => "Exhibition",
                BuildType.Playtest => "Playtest",
                BuildType.Demo => "Demo",
                _ => buildType.ToString(),
            };
        }

        /// <summary>
        /// 表示用バージョンを返す（ベータビルドは " beta" サフィックス）
        /// </summary>
        public static string GetCurrentVersion()
        {
            // Example with the shown number: non-beta gives "Ver.0.29.3", beta gives "v0.29.3
            // beta".
            if (IsBeta)
            {
                return GetBetaVersion();
            }

            return GetMachineVersion();
        }

        public static string GetBetaVersion()
        {
            return "v" + CurrentVersion + " beta";
        }

        public static string GetMachineVersion()
        {
            return "Ver." + CurrentVersion;
        }

        /// <summary>
        /// バージョン番号（数値のみ）を返す
        /// </summary>
        public static string GetCurrentVersionNumber()
        {
            return CurrentVersion;
        }
    }
}
