/*
 * Publishes this release's ingest and batch protocol versions and the payload schema versions it
 * must support.
 */
namespace Telemetry
{
    public static class RunTelemetryReleaseCapability
    {
        public const int IngestCapabilityVersion = 2;
        public const int BatchProtocolVersion = 1;

        /// <summary>
        /// Builds a new array on each call, so a caller that changes it can't affect other callers.
        /// </summary>
        public static int[] GetRequiredPayloadSchemaVersions()
        {
            return new[]
            {
                2,
                3,
                4,
                5
            };
        }
    }
}
