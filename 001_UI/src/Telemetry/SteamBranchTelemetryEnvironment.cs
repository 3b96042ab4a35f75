/*
 * Works out, once per session, which Steam branch the game runs on and turns that into a telemetry
 * configuration. The resolver maps the beta flag and branch name to a branch kind, a cloud
 * environment and a local directory, and gives an upload endpoint and ticket identity only to
 * production and staging. The provider queries Steamworks, caches that result in static state, and
 * serves it through Try methods that fail while telemetry is off or nothing is resolved yet. The
 * bootstrap resolves first, then starts the policy, error and run telemetry in a fixed order, with
 * staging-only test captures triggered by exact command-line switches.
 */
using System;
using BaseSystem;
using Steamworks;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// Immutable snapshot of the branch-specific telemetry settings; the endpoint and ticket
    /// identity stay null for every branch whose upload is disabled, because CreateDisabled never
    /// passes them.
    /// </summary>
    internal readonly struct SteamBranchTelemetryConfiguration
    {
        internal SteamBranchTelemetryConfiguration(
            SteamBranchKind branchKind,
            TelemetryCloudEnvironment cloudEnvironment,
            string telemetryDirectoryPath,
            string? workerBaseUrl = null,
            string? ticketIdentity = null,
            int steamBuildId = 0)
        {
            BranchKind = branchKind;
            CloudEnvironment = cloudEnvironment;
            TelemetryDirectoryPath = telemetryDirectoryPath;
            WorkerBaseUrl = workerBaseUrl;
            TicketIdentity = ticketIdentity;
            // Negative build ids are clamped, so -5 is stored as 0; zero means no known build id,
            // and TryGetSteamBuildId reports only ids above 0.
            SteamBuildId = Math.Max(0, steamBuildId);
        }

        internal SteamBranchKind BranchKind { get; }
        internal TelemetryCloudEnvironment CloudEnvironment { get; }
        internal string TelemetryDirectoryPath { get; }
        internal string? WorkerBaseUrl { get; }
        internal string? TicketIdentity { get; }
        internal int SteamBuildId { get; }

        /// <summary>
        /// Only the production and staging branches get a non-disabled environment from the
        /// resolver, so this is true for exactly those two.
        /// </summary>
        internal bool CanUpload => CloudEnvironment != TelemetryCloudEnvironment.Disabled;

        /// <summary>
        /// Returns a copy with only the build id replaced; going through the constructor means the
        /// same clamping applies.
        /// </summary>
        internal SteamBranchTelemetryConfiguration WithSteamBuildId(int steamBuildId)
        {
            return new SteamBranchTelemetryConfiguration(
                BranchKind,
                CloudEnvironment,
                TelemetryDirectoryPath,
                WorkerBaseUrl,
                TicketIdentity,
                steamBuildId);
        }
    }

    internal static class SteamBranchTelemetryEnvironmentResolver
    {
        internal const string DefaultBranchName = "default";
        internal const string DevelopmentBranchName = "development";
        internal const string DevelopmentReviewBranchName = "development_review";
        internal const string StagingBranchName = "staging";

        internal const string ProductionWorkerBaseUrl = "https://run-ingest.example";
        internal const string StagingWorkerBaseUrl = "https://run-ingest-staging.example";
        internal const string ProductionTicketIdentity = "zalralia-run-ingest-production-v1";
        internal const string StagingTicketIdentity = "zalralia-run-ingest-staging-v1";

        /// <summary>
        /// Names are compared case-insensitively, so 'Staging' and 'STAGING' both pick staging; a
        /// beta name matching none of the known names, including null or empty, falls through to
        /// the unrecognized, upload-disabled case.
        /// </summary>
        internal static SteamBranchTelemetryConfiguration Resolve(
            bool isBetaBranch,
            string? betaBranchName,
            string productionTelemetryDirectoryPath)
        {
            // Every branch's directory is derived from this path, so an empty or blank value is
            // rejected before any branch is chosen.
            if (string.IsNullOrWhiteSpace(productionTelemetryDirectoryPath))
                throw new ArgumentException("A production Telemetry directory is required.", nameof(productionTelemetryDirectoryPath));

            // The non-beta branch keeps the production directory itself, while every other branch
            // writes into its own subfolder, which keeps their local files apart.
            if (!isBetaBranch)
            {
                return new SteamBranchTelemetryConfiguration(
                    SteamBranchKind.Default,
                    TelemetryCloudEnvironment.Production,
                    productionTelemetryDirectoryPath,
                    ProductionWorkerBaseUrl,
                    ProductionTicketIdentity);
            }

            if (string.Equals(betaBranchName, StagingBranchName, StringComparison.OrdinalIgnoreCase))
            {
                return new SteamBranchTelemetryConfiguration(
                    SteamBranchKind.Staging,
                    TelemetryCloudEnvironment.Staging,
                    AppendDirectory(productionTelemetryDirectoryPath, "Staging"),
                    StagingWorkerBaseUrl,
                    StagingTicketIdentity);
            }

            // Development and development_review keep local telemetry in their own subfolders but
            // get no endpoint or ticket identity, so CanUpload is false for them.
            if (string.Equals(betaBranchName, DevelopmentBranchName, StringComparison.OrdinalIgnoreCase))
                return CreateDisabled(SteamBranchKind.Development, productionTelemetryDirectoryPath, "Development");

            if (string.Equals(betaBranchName, DevelopmentReviewBranchName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateDisabled(
                    SteamBranchKind.DevelopmentReview,
                    productionTelemetryDirectoryPath,
                    "DevelopmentReview");
            }

            return CreateDisabled(SteamBranchKind.Unrecognized, productionTelemetryDirectoryPath, "UnrecognizedSteamBranch");
        }

        private static SteamBranchTelemetryConfiguration CreateDisabled(
            SteamBranchKind branchKind,
            string productionTelemetryDirectoryPath,
            string directoryName)
        {
            return new SteamBranchTelemetryConfiguration(
                branchKind,
                TelemetryCloudEnvironment.Disabled,
                AppendDirectory(productionTelemetryDirectoryPath, directoryName));
        }

        /// <summary>
        /// Trailing slashes and backslashes are stripped before joining with a forward slash, so
        /// 'Data/' and 'Data\' with child 'Staging' both become 'Data/Staging'.
        /// </summary>
        private static string AppendDirectory(string parent, string child)
        {
            return parent.TrimEnd('/', '\\') + "/" + child;
        }
    }

    /// <summary>
    /// Holds the resolved configuration in static fields shared by every caller; nothing is
    /// reported until ResolveCurrentSteamBranch has finished.
    /// </summary>
    internal static class SteamBranchTelemetryEnvironmentProvider
    {
        /// <summary>
        /// Buffer size handed to Steamworks for the beta branch name.
        /// </summary>
        private const int MaximumBranchNameBytes = 128;

        private static bool _isResolved;
        private static SteamBranchTelemetryConfiguration _configuration;

        internal static bool IsResolved => _isResolved;

        /// <summary>
        /// Unity runs this at subsystem registration on startup, clearing the cached branch so each
        /// play session resolves again even when static fields survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            _isResolved = false;
            _configuration = default;
        }

        internal static void ResolveCurrentSteamBranch()
        {
            // Resolution happens at most once. When telemetry is off the method returns before
            // setting the flag, so nothing is cached and a later call can still resolve.
            if (_isResolved)
                return;
            if (!BuildDefinition.IsTelemetryEnabled())
            {
                return;
            }

            try
            {
                bool isBetaBranch = SteamApps.GetCurrentBetaName(out string betaBranchName, MaximumBranchNameBytes);
                _configuration = SteamBranchTelemetryEnvironmentResolver.Resolve(
                    isBetaBranch,
                    betaBranchName,
                    BuildDefinition.GetTelemetryDirectoryPath());
            }
            catch
            {
                // If Steamworks throws while reading the branch, the build is treated as a beta
                // with an empty name, which resolves to the unrecognized kind with upload
                // disabled.
                _configuration = SteamBranchTelemetryEnvironmentResolver.Resolve(
                    true,
                    string.Empty,
                    BuildDefinition.GetTelemetryDirectoryPath());
            }

            // The build id is optional: a zero or negative id leaves the stored value at 0, and
            // any exception is swallowed so the branch result is kept.
            try
            {
                int steamBuildId = SteamApps.GetAppBuildId();
                if (steamBuildId > 0)
                    _configuration = _configuration.WithSteamBuildId(steamBuildId);
            }
            catch
            {
            }

            _isResolved = true;
        }

        /// <summary>
        /// Succeeds only for a resolved production or staging configuration. The cached value is
        /// copied out even when the result is false, so callers must check the return value first.
        /// </summary>
        internal static bool TryGetUploadConfiguration(out SteamBranchTelemetryConfiguration configuration)
        {
            if (!BuildDefinition.IsTelemetryEnabled())
            {
                configuration = default;
                return false;
            }
            configuration = _configuration;
            return _isResolved && configuration.CanUpload;
        }

        /// <summary>
        /// Unlike the upload check, this succeeds for every resolved branch, disabled ones
        /// included, so local files still land in the branch's own folder.
        /// </summary>
        internal static bool TryGetTelemetryDirectoryPath(out string telemetryDirectoryPath)
        {
            if (!BuildDefinition.IsTelemetryEnabled())
            {
                telemetryDirectoryPath = string.Empty;
                return false;
            }
            if (!_isResolved)
            {
                telemetryDirectoryPath = string.Empty;
                return false;
            }

            telemetryDirectoryPath = _configuration.TelemetryDirectoryPath;
            return !string.IsNullOrWhiteSpace(telemetryDirectoryPath);
        }

        internal static bool TryGetSteamBuildId(out int steamBuildId)
        {
            if (!BuildDefinition.IsTelemetryEnabled())
            {
                steamBuildId = 0;
                return false;
            }
            steamBuildId = _configuration.SteamBuildId;
            return _isResolved && steamBuildId > 0;
        }

        /// <summary>
        /// On staging this gives the production directory plus
        /// '/Staging/InstallationIdentity.json'.
        /// </summary>
        internal static bool TryGetInstallationIdentityFilePath(out string identityFilePath)
        {
            if (!TryGetTelemetryDirectoryPath(out string telemetryDirectoryPath))
            {
                identityFilePath = string.Empty;
                return false;
            }

            identityFilePath = telemetryDirectoryPath + "/InstallationIdentity.json";
            return true;
        }

        internal static bool TryGetErrorTelemetryOutboxDirectoryPath(out string outboxDirectoryPath)
        {
            if (!TryGetTelemetryDirectoryPath(out string telemetryDirectoryPath))
            {
                outboxDirectoryPath = string.Empty;
                return false;
            }

            outboxDirectoryPath = telemetryDirectoryPath + "/ErrorOutbox";
            return true;
        }
    }

    /// <summary>
    /// Each capture fires only when the configuration is the staging branch with the staging cloud
    /// environment and the exact switch appears on the command line.
    /// </summary>
    internal static class TelemetryStagingE2E
    {
        internal const string ErrorCaptureArgument = "--zalralia-telemetry-e2e-error";
        internal const string RunCaptureArgument = "--zalralia-telemetry-e2e-run";
        internal const string RunBatchTimeoutCaptureArgument = "--zalralia-telemetry-e2e-run-batch-timeout";
        internal const string RunFixtureAppVersionSuffix = "+qa-fixture";
        internal const int RunBatchTimeoutFixtureCount = 2;

        internal static bool ShouldCaptureError(SteamBranchTelemetryConfiguration configuration, string[]? commandLineArguments)
        {
            return IsStaging(configuration) && HasArgument(commandLineArguments, ErrorCaptureArgument);
        }

        internal static bool ShouldCaptureRun(SteamBranchTelemetryConfiguration configuration, string[]? commandLineArguments)
        {
            return IsStaging(configuration) && HasArgument(commandLineArguments, RunCaptureArgument);
        }

        internal static bool ShouldCaptureRunBatchTimeout(SteamBranchTelemetryConfiguration configuration, string[]? commandLineArguments)
        {
            return IsStaging(configuration)
                   && HasArgument(commandLineArguments, RunBatchTimeoutCaptureArgument);
        }

        /// <summary>
        /// A queued run item counts as a fixture only when its writer app version ends with the
        /// suffix (ordinal comparison) and the current upload configuration is staging; a missing
        /// item, a missing version or an unresolved configuration yields false.
        /// </summary>
        internal static bool IsRunFixture(RunTelemetryOutboxItem? item)
        {
            if (item == null
                || item.ClientContext.WriterAppVersion?.EndsWith(RunFixtureAppVersionSuffix, StringComparison.Ordinal) != true
                || !SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(out var configuration))
            {
                return false;
            }

            return IsStaging(configuration);
        }

        private static bool IsStaging(SteamBranchTelemetryConfiguration configuration)
        {
            return configuration.BranchKind == SteamBranchKind.Staging
                   && configuration.CloudEnvironment == TelemetryCloudEnvironment.Staging;
        }

        /// <summary>
        /// Whole arguments must match exactly and case-sensitively, so a switch in other casing or
        /// with an appended value does not count; a null array counts as no switches.
        /// </summary>
        private static bool HasArgument(string[]? commandLineArguments, string expected)
        {
            if (commandLineArguments == null)
                return false;

            foreach (var argument in commandLineArguments)
            {
                if (string.Equals(argument, expected, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        internal static void TryCaptureError(SteamBranchTelemetryConfiguration configuration, string[]? commandLineArguments)
        {
            if (!ShouldCaptureError(configuration, commandLineArguments))
                return;

            ErrorTelemetryRuntime.CaptureStagingE2EError();
        }

        /// <summary>
        /// The batch-timeout switch takes precedence: when both run switches are present, only the
        /// batch-timeout fixture is queued.
        /// </summary>
        internal static void TryCaptureRun(SteamBranchTelemetryConfiguration configuration, string[]? commandLineArguments)
        {
            if (ShouldCaptureRunBatchTimeout(configuration, commandLineArguments))
            {
                TelemetryStagingRunFixture.TryQueueBatchTimeout(configuration);
                return;
            }

            if (!ShouldCaptureRun(configuration, commandLineArguments))
                return;

            TelemetryStagingRunFixture.TryQueue(configuration);
        }
    }

    internal static class SteamTelemetryRuntimeBootstrap
    {
        internal static void InitializeAfterSteamLaunch()
        {
            if (!BuildDefinition.IsTelemetryEnabled())
            {
                return;
            }
            // Branch resolution must come first, because every later step reads the cached
            // configuration through the provider.
            SteamBranchTelemetryEnvironmentProvider.ResolveCurrentSteamBranch();

            bool hasUploadConfiguration = SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(out var configuration);
            // Remote policy starts only for branches that may upload, while error and run
            // telemetry start regardless.
            if (hasUploadConfiguration)
            {
                TelemetryRemotePolicyProvider.Initialize(
                    global::Utility.SaveData.ApplicationStorageContext.PersistentDataRoot,
                    configuration.TelemetryDirectoryPath,
                    configuration.WorkerBaseUrl);
            }
            ErrorTelemetryRuntime.InitializeAfterSteamLaunch();
            var commandLineArguments = Environment.GetCommandLineArgs();
            // The batch-timeout flag is computed before the run runtime starts and is passed into
            // it; the run capture is attempted only after that runtime is initialized, and the
            // error capture only after the error runtime is.
            bool hasRunBatchTimeoutFixture = hasUploadConfiguration
                                              && TelemetryStagingE2E.ShouldCaptureRunBatchTimeout(
                                                  configuration,
                                                  commandLineArguments);
            if (hasUploadConfiguration)
                TelemetryStagingE2E.TryCaptureError(configuration, commandLineArguments);
            RunTelemetryRuntime.InitializeAfterSteamLaunch(hasRunBatchTimeoutFixture);
            if (hasUploadConfiguration)
                TelemetryStagingE2E.TryCaptureRun(configuration, commandLineArguments);
        }
    }
}
