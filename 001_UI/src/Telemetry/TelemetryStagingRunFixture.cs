/*
 * Queues synthetic run-analytics payloads into the run telemetry outbox so the staging upload path
 * can be exercised end to end. Both entry points share TryQueueFixtures. It checks for a staging
 * branch, the staging cloud, consent and a client context, then copies that context with a fixture
 * app version. For each fixture it serializes a fixed payload from CreatePayload and enqueues it
 * under a fresh run id. Only the single-fixture path asks the runtime to start processing.
 */
using System;
using System.Globalization;
using BaseSystem;
using Utility.SaveData;
using UnityEngine;

namespace Telemetry;

internal static class TelemetryStagingRunFixture {
    /// <summary>
    /// Queues one fixture and asks RunTelemetryRuntime to process the outbox at once.
    /// </summary>
    internal static bool TryQueue(SteamBranchTelemetryConfiguration configuration) {
        return TryQueueFixtures(configuration, 1, true, "Queued one Staging Run telemetry E2E fixture.");
    }

    /// <summary>
    /// Queues two fixtures and leaves them waiting without a processing request.
    /// </summary>
    internal static bool TryQueueBatchTimeout(SteamBranchTelemetryConfiguration configuration) {
        return TryQueueFixtures(
            configuration,
            2,
            false,
            $"Queued {2} Staging Run telemetry batch-timeout fixtures.");
    }

    private static bool TryQueueFixtures(
        SteamBranchTelemetryConfiguration configuration,
        int fixtureCount,
        bool requestProcessing,
        string successMessage) {
        // Any failed gate returns false before anything is written.
        if (configuration.BranchKind != SteamBranchKind.Staging ||
            configuration.CloudEnvironment != TelemetryCloudEnvironment.Staging ||
            !TelemetryConsentProvider.IsEnabled ||
            fixtureCount < 1 ||
            !TelemetryClientContextProvider.TryInitialize(out TelemetryClientContext runtimeContext)) {
            return false;
        }

        try {
            // Appending +qa-fixture gives the payload and the enqueue context the same distinct
            // app version; the other context fields copy the live runtime context.
            string fixtureAppVersion = $"{BuildDefinition.GetCurrentVersion()}+qa-fixture";
            TelemetryClientContext context = new(
                runtimeContext.InstallationId,
                runtimeContext.ModDetected,
                runtimeContext.ModDetectionVersion,
                runtimeContext.BuildVariant,
                fixtureAppVersion,
                runtimeContext.SteamAppId,
                runtimeContext.IsDevelopmentBuild,
                runtimeContext.SteamBuildId);
            RunTelemetryOutboxStore store = new(
                ApplicationStorageContext.PersistentDataRoot,
                configuration.TelemetryDirectoryPath);
            DateTimeOffset baseNow = DateTimeOffset.UtcNow;
            for (int index = 0; index < fixtureCount; index++) {
                string runId = Guid.NewGuid().ToString("D");
                // Adding the index in ticks gives each fixture its own increasing timestamp, so
                // the second fixture is one tick after the first.
                DateTimeOffset now = baseNow.AddTicks(index);
                RunAnalyticsPayloadV4 fixture = CreatePayload(
                    runId,
                    fixtureAppVersion,
                    runtimeContext.BuildVariant,
                    now);
                byte[] payload = RunAnalyticsPayloadV4Codec.Serialize(fixture);
                // Bundles the serialized bytes, their SHA-256 and the fixture context, which is
                // what the store enqueues.
                RunAnalyticsProjectionResult projection = new(
                    payload,
                    RunAnalyticsPayloadV2Codec.CalculateSha256(payload),
                    context);
                // Stops at the first rejected enqueue; fixtures already queued in this call are
                // not removed here.
                if (!store.TryEnqueue(runId, projection, now)) {
                    return false;
                }
            }
            if (requestProcessing) {
                RunTelemetryRuntime.RequestProcessing();
            }
            Debug.Log(successMessage);
            return true;
        }
        catch (Exception exception) {
            // Only the exception type name is logged.
            Debug.LogWarning($"Failed to queue Staging Run telemetry E2E fixture: {exception.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Builds a fixed schema-4 payload: a 120-second defeat on a special mission, with every
    /// collection empty except three tax slots. startedOnUtc keeps only the UTC calendar date in
    /// invariant yyyy-MM-dd form.
    /// </summary>
    internal static RunAnalyticsPayloadV4 CreatePayload(string runId, string appVersion,
        string buildVariant, DateTimeOffset utcNow) {
        return new RunAnalyticsPayloadV4 {
            fileType = "LazyWitchFactory.RunAnalytics",
            schemaVersion = 4,
            runId = runId,
            appVersion = appVersion,
            buildVariant = buildVariant,
            startedOnUtc = utcNow.ToUniversalTime().ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture),
            durationSeconds = 120L,
            countsForStatistics = true,
            snapshotCompleteness = "Final",
            result = "Defeat",
            endReason = "ReturnedToTitle",
            gameModeId = GameState.GameMode.SpecialMission.ToString(),
            difficultyId = GameState.Difficulty.Inferno1.ToString(),
            specialMissionId = GameRule.SpecialMission.MissionType.SpreadingWasteland.ToString(),
            attemptNumberAtStart = 1L,
            patronIds = Array.Empty<string>(),
            repayments = Array.Empty<RunAnalyticsRepaymentV2>(),
            repaymentTargetChanges = Array.Empty<RunAnalyticsRepaymentTargetChangeV2>(),
            taxSlots = new[] {
                new RunAnalyticsTaxSlotV2 {
                    // Only this slot sets activatedAtMinute; the other two set just an effect id.
                    effectId = "CutBuffCash",
                    activatedAtMinute = 0L
                },
                new RunAnalyticsTaxSlotV2 {
                    effectId = "ReduceItemCraftResult"
                },
                new RunAnalyticsTaxSlotV2 {
                    effectId = "SlowConveyor"
                }
            },
            pacts = Array.Empty<RunAnalyticsPactV2>(),
            trades = Array.Empty<RunAnalyticsTradeV2>(),
            stats = new RunAnalyticsStatsV2 {
                items = Array.Empty<RunAnalyticsStatsItemV2>(),
                resources = Array.Empty<RunAnalyticsStatsResourceV2>(),
                cashFlows = Array.Empty<RunAnalyticsStatsCashFlowV2>(),
                craftConfiguration = Array.Empty<RunAnalyticsStatsCraftConfigurationV2>()
            },
            activePerkIdsAtStart = Array.Empty<string>(),
            leases = Array.Empty<RunAnalyticsLeaseV3>(),
            pactAcquisitionContexts = Array.Empty<RunAnalyticsPactAcquisitionContextV4>(),
            pactOfferEvents = Array.Empty<RunAnalyticsPactOfferEventV4>()
        };
    }
}
