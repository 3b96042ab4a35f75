using System;
using BaseSystem;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// Builds the current process's client context from the installation identity, the sticky
    /// mod detection, the build definition and the resolved Steam branch.
    /// </summary>
    internal static class TelemetryClientContextProvider
    {
        /// <summary>
        /// Returns false, with a null context, when telemetry is off for this build or no
        /// installation identity can be read or created. The identity is created on first use.
        /// </summary>
        internal static bool TryInitialize(out TelemetryClientContext context)
        {
            context = null;
            if (!BuildDefinition.IsTelemetryEnabled())
                return false;
            try
            {
                if (!InstallationIdentityProvider.TryInitializeInstallationId(out string installationId) ||
                    string.IsNullOrWhiteSpace(installationId))
                    return false;
                ModDetectionSnapshot mods = ModDetectionService.GetSnapshot();
                // A build id that is not known yet is sent as 0, which the transports treat as
                // unknown.
                SteamBranchTelemetryEnvironmentProvider.TryGetSteamBuildId(out int steamBuildId);
                context = new TelemetryClientContext(
                    installationId,
                    mods.ModDetected,
                    mods.DetectionVersion,
                    BuildDefinition.CurrentBuild.ToString(),
                    BuildDefinition.GetCurrentVersion(),
                    BuildDefinition.GetCurrentSteamAppId(),
                    Debug.isDebugBuild,
                    Math.Max(0, steamBuildId));
                return true;
            }
            catch
            {
                context = null;
                return false;
            }
        }
    }
}
