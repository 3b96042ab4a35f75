namespace Telemetry
{
    /// <summary>
    /// Who and what build is reporting: the installation, mod evidence, build variant, app version
    /// and Steam identity sent with every run and error upload. Immutable; a changed value means a
    /// new context.
    /// </summary>
    internal sealed class TelemetryClientContext
    {
        internal string InstallationId { get; }
        internal bool ModDetected { get; }
        internal int ModDetectionVersion { get; }
        internal string BuildVariant { get; }
        internal string WriterAppVersion { get; }
        internal uint SteamAppId { get; }
        internal bool IsDevelopmentBuild { get; }
        /// <summary>
        /// Zero means unknown; negative values are stored as given and rejected by the validators.
        /// </summary>
        internal int SteamBuildId { get; }

        internal TelemetryClientContext(
            string installationId,
            bool modDetected,
            int modDetectionVersion,
            string buildVariant,
            string writerAppVersion,
            uint steamAppId,
            bool isDevelopmentBuild,
            int steamBuildId)
        {
            InstallationId = installationId;
            ModDetected = modDetected;
            ModDetectionVersion = modDetectionVersion;
            BuildVariant = buildVariant;
            WriterAppVersion = writerAppVersion;
            SteamAppId = steamAppId;
            IsDevelopmentBuild = isDevelopmentBuild;
            SteamBuildId = steamBuildId;
        }
    }
}
