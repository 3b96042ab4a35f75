/*
 * Decides whether error telemetry may be captured, using only the build type's telemetry flag from
 * the build definition.
 */
using BaseSystem;

namespace Telemetry
{
    internal static class ErrorTelemetryPolicy
    {
        internal static bool PublicCaptureEnabled => BuildDefinition.IsTelemetryEnabled();

        /// <summary>Returns whether this build contract is authorized for diagnostic services.</summary>
        internal static bool CanCapture(bool isEditor, bool isDevelopmentBuild)
        {
            return CanCapture(BuildDefinition.CurrentBuild, isEditor, isDevelopmentBuild);
        }

        /// <summary>
        /// The result comes only from the build type; the editor and development-build flags do not
        /// change it.
        /// </summary>
        internal static bool CanCapture(BuildDefinition.BuildType buildType, bool isEditor, bool isDevelopmentBuild)
        {
            return BuildDefinition.IsTelemetryEnabled(buildType);
        }
    }
}
