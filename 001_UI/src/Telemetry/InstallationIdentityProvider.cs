using BaseSystem;
using UnityEngine;
using Utility.SaveData;

namespace Telemetry
{
    /// <summary>
    /// Encapsulates path discovery, build-boundary validation
    /// and persistence policy for the Installation Identity.
    /// </summary>
    public static class InstallationIdentityProvider
    {
        /// <summary>
        /// Reads the validated Steam-branch Installation Identity without generating one.
        /// The returned string is the raw 36-character identity value, never the raw file contents.
        /// </summary>
        public static bool TryGetInstallationId(out string installationId)
        {
            // Cleared first so callers always see an empty string, never null, whenever this
            // returns false.
            installationId = string.Empty;
            return TryCreateStore(out InstallationIdentityStore store)
                && store.TryGetInstallationId(out installationId);
        }

        /// <summary>
        /// Returns an existing strictly validated identity or creates and durably saves a new one.
        /// </summary>
        public static bool TryInitializeInstallationId(out string installationId)
        {
            installationId = string.Empty;
            return TryCreateStore(out InstallationIdentityStore store)
                && store.TryInitializeInstallationId(out installationId);
        }

        private static bool TryCreateStore(out InstallationIdentityStore store)
        {
            store = null;

            // Telemetry-disabled builds never resolve a path or touch the disk.
            if (!BuildDefinition.IsTelemetryEnabled())
                return false;

            // Any failure to resolve the path or build the store, including the path escaping the
            // persistent data root, becomes a plain false instead of an exception.
            try
            {
                if (!SteamBranchTelemetryEnvironmentProvider.TryGetInstallationIdentityFilePath(out string identityPath))
                    return false;

                // The current build's name becomes the expected build variant, so a file written
                // by a different build reads as Invalid rather than Valid.
                store = new InstallationIdentityStore(
                    ApplicationStorageContext.PersistentDataRoot,
                    identityPath,
                    BuildDefinition.CurrentBuild.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
