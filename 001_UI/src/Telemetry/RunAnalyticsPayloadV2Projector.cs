/*
 * Turns a run-history record read from disk into serialized analytics payload bytes plus their
 * SHA-256, for payload schemas 2 through 5. Each Project method first checks the read result with
 * ValidateSource, then checks the client context against the record, then fills the shared fields
 * through CreatePayload<T> and adds its schema's extra collections before serializing. Payload
 * schema N is built only from source schema N-1. The later projectors reuse the V2 validation,
 * CreatePayload and ToMinute, and each reuses the list mappers of the projectors before it. Every
 * mapper builds new arrays in source order, so an empty source list gives an empty array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RunHistory;

namespace Telemetry
{
    /// <summary>
    /// Builds payload schema 2 and holds the validation, field mapping and time conversions that
    /// the V3, V4 and V5 projectors call.
    /// </summary>
    internal static class RunAnalyticsPayloadV2Projector
    {
        /// <summary>
        /// Accepts only a source with schema version 1. Any failed check throws
        /// RunAnalyticsProjectionException carrying a short code string.
        /// </summary>
        internal static RunAnalyticsProjectionResult Project(
            RunHistoryFileReadResult<RunRecordV1> source,
            TelemetryClientContext clientContext)
        {
            // This must run before ValidateClientContext, which reads source.Value.buildVariant
            // and source.Value.writerAppVersion. ValidateSource has already rejected a null Value.
            ValidateSource(source, 1);
            ValidateClientContext(clientContext, source.Value);
            RunAnalyticsPayloadV2 payload = CreatePayload<RunAnalyticsPayloadV2>(source.Value, 2);
            // The hash is computed over the exact bytes being returned, so the two always agree.
            byte[] payloadBytes = RunAnalyticsPayloadV2Codec.Serialize(payload);
            return new RunAnalyticsProjectionResult(
                payloadBytes,
                RunAnalyticsPayloadV2Codec.CalculateSha256(payloadBytes),
                clientContext);
        }

        /// <summary>
        /// The new() constraint lets the later projectors get a V3, V4 or V5 payload subclass with
        /// every shared field filled. They then set their own extra fields on the returned object.
        /// The schemaVersion argument is written into the payload as given.
        /// </summary>
        internal static T CreatePayload<T>(RunRecordV1 source, int schemaVersion) where T : RunAnalyticsPayloadV2, new()
        {
            // Rounding goes half away from zero, so 125.5 seconds gives 126 and 125.4 gives 125.
            long durationSeconds = RoundSeconds(source.elapsedGameplaySeconds);
            RunAnalyticsStatsV2 statsPayload = ProjectStats(source.statsSnapshot);

            return new T
            {
                fileType = "LazyWitchFactory.RunAnalytics",
                schemaVersion = schemaVersion,
                runId = source.runId,
                appVersion = source.writerAppVersion,
                buildVariant = source.buildVariant,
                startedOnUtc = ParseStartedDate(source.startedAtUtc),
                durationSeconds = durationSeconds,
                countsForStatistics = source.countsForStatistics,
                snapshotCompleteness = source.snapshotCompleteness,
                statsCapturedAtMinute = source.snapshotCompleteness == "LastCheckpointOnly" &&
                    source.statsSnapshot != null
                    ? ToMinute(source.statsSnapshot.capturedAtElapsedGameplaySeconds)
                    : (long?)null,
                result = source.result,
                endReason = source.endReason,
                gameModeId = source.gameModeId,
                difficultyId = source.difficultyId,
                specialMissionId = source.specialMissionId,
                attemptNumberAtStart = source.attemptNumberAtStart,
                patronIds = (string[])source.patronIds.Clone(),
                repayments = ProjectRepayments(source.repaymentMilestones),
                repaymentTargetChanges = ProjectRepaymentTargetChanges(source.repaymentMilestones),
                taxSlots = ProjectTaxSlots(source.taxSlots),
                pacts = ProjectPacts(source.pactHistory),
                trades = ProjectTrades(source.completedTrades),
                stats = statsPayload
            };
        }

        /// <summary>
        /// Maps milestones one to one and in order. The completion time is floored to whole minutes
        /// through ToMinute.
        /// </summary>
        private static RunAnalyticsRepaymentV2[] ProjectRepayments(IReadOnlyList<RunRepaymentMilestoneV1> source)
        {
            RunAnalyticsRepaymentV2[] values = new RunAnalyticsRepaymentV2[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunRepaymentMilestoneV1 value = source[index];
                values[index] = new RunAnalyticsRepaymentV2
                {
                    requirementType = value.requirementType,
                    requirementId = value.requirementId,
                    requiredCount = value.requiredCount,
                    completedAtMinute = ToMinute(value.completedAtElapsedGameplaySeconds)
                };
            }
            return values;
        }

        /// <summary>
        /// Emits an entry for the first milestone and then one entry each time the target count
        /// differs from the previous milestone. afterRepaymentCount is the 1-based milestone
        /// position. For example, targets [3,3,5,5,5,4] give (1,3), (3,5) and (6,4).
        /// </summary>
        private static RunAnalyticsRepaymentTargetChangeV2[] ProjectRepaymentTargetChanges(IReadOnlyList<RunRepaymentMilestoneV1> source)
        {
            List<RunAnalyticsRepaymentTargetChangeV2> values = new List<RunAnalyticsRepaymentTargetChangeV2>();
            // The -1 start value is never compared on the first pass, because the index == 0 test
            // already forces the first entry.
            int previousTargetCount = -1;
            for (int index = 0; index < source.Count; index++)
            {
                int targetCount = source[index].targetRepaymentCountAfterCompletion;
                // Only consecutive values are compared, so a target that returns to an earlier
                // value is recorded again. For example, [3,5,3] gives three entries.
                if (index == 0 || targetCount != previousTargetCount)
                {
                    values.Add(new RunAnalyticsRepaymentTargetChangeV2
                    {
                        afterRepaymentCount = index + 1,
                        targetRepaymentCount = targetCount
                    });
                    previousTargetCount = targetCount;
                }
            }
            return values.ToArray();
        }

        /// <summary>
        /// Keeps one entry per slot in source order. A slot without an activation time stays null
        /// instead of being turned into a minute.
        /// </summary>
        private static RunAnalyticsTaxSlotV2[] ProjectTaxSlots(IReadOnlyList<RunTaxSlotV1> source)
        {
            RunAnalyticsTaxSlotV2[] values = new RunAnalyticsTaxSlotV2[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunTaxSlotV1 value = source[index];
                values[index] = new RunAnalyticsTaxSlotV2
                {
                    effectId = value.effectId,
                    activatedAtMinute = value.activatedAtElapsedGameplaySeconds.HasValue
                        ? ToMinute(value.activatedAtElapsedGameplaySeconds.Value)
                        : (long?)null
                };
            }
            return values;
        }

        /// <summary>
        /// Copies each pact id together with the repayment count at which the pact was acquired, in
        /// source order.
        /// </summary>
        private static RunAnalyticsPactV2[] ProjectPacts(IReadOnlyList<RunPactHistoryEntryV1> source)
        {
            RunAnalyticsPactV2[] values = new RunAnalyticsPactV2[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                values[index] = new RunAnalyticsPactV2
                {
                    pactId = source[index].pactId,
                    acquiredAfterRepaymentCount = source[index].acquiredAfterRepaymentCount
                };
            }
            return values;
        }

        /// <summary>
        /// Copies each trade id together with the repayment count at which the trade completed, in
        /// source order.
        /// </summary>
        private static RunAnalyticsTradeV2[] ProjectTrades(IReadOnlyList<RunCompletedTradeV1> source)
        {
            RunAnalyticsTradeV2[] values = new RunAnalyticsTradeV2[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                values[index] = new RunAnalyticsTradeV2
                {
                    tradeId = source[index].tradeId,
                    completedAfterRepaymentCount = source[index].completedAfterRepaymentCount
                };
            }
            return values;
        }

        /// <summary>
        /// A missing snapshot maps to null stats. Otherwise the code copies the four arrays element
        /// by element into new payload arrays, and each of those arrays must be non-null on the
        /// snapshot.
        /// </summary>
        private static RunAnalyticsStatsV2 ProjectStats(RunStatsSnapshotV1 source)
        {
            if (source == null)
            {
                return null;
            }

            RunAnalyticsStatsItemV2[] items = new RunAnalyticsStatsItemV2[source.items.Length];
            for (int index = 0; index < source.items.Length; index++)
            {
                RunStatsItemV1 value = source.items[index];
                items[index] = new RunAnalyticsStatsItemV2
                {
                    itemId = value.itemId,
                    producedTotal = value.producedTotal,
                    deliveredTotal = value.deliveredTotal,
                    consumedTotal = value.consumedTotal
                };
            }

            // The resource entries carry the stock at the end of the run next to the added and
            // consumed totals.
            RunAnalyticsStatsResourceV2[] resources = new RunAnalyticsStatsResourceV2[source.resources.Length];
            for (int index = 0; index < source.resources.Length; index++)
            {
                RunStatsResourceV1 value = source.resources[index];
                resources[index] = new RunAnalyticsStatsResourceV2
                {
                    tagId = value.tagId,
                    stockAtEnd = value.stockAtEnd,
                    addedTotal = value.addedTotal,
                    consumedTotal = value.consumedTotal
                };
            }

            // Cash flows are copied as stored. The amount and counts are passed through without
            // any conversion.
            RunAnalyticsStatsCashFlowV2[] cashFlows = new RunAnalyticsStatsCashFlowV2[source.cashFlows.Length];
            for (int index = 0; index < source.cashFlows.Length; index++)
            {
                RunStatsCashFlowV1 value = source.cashFlows[index];
                cashFlows[index] = new RunAnalyticsStatsCashFlowV2
                {
                    kind = value.kind,
                    sourceId = value.sourceId,
                    totalAmount = value.totalAmount,
                    recordCount = value.recordCount,
                    sourceCumulativeCount = value.sourceCumulativeCount
                };
            }

            // The craft configuration entries keep the active and unassigned crafter counts for
            // each crafter kind and recipe pair.
            RunAnalyticsStatsCraftConfigurationV2[] craftConfiguration =
                new RunAnalyticsStatsCraftConfigurationV2[source.craftConfiguration.Length];
            for (int index = 0; index < source.craftConfiguration.Length; index++)
            {
                RunStatsCraftConfigurationV1 value = source.craftConfiguration[index];
                craftConfiguration[index] = new RunAnalyticsStatsCraftConfigurationV2
                {
                    crafterKind = value.crafterKind,
                    recipeId = value.recipeId,
                    activeCrafterCount = value.activeCrafterCount,
                    unassignedCrafterCount = value.unassignedCrafterCount
                };
            }

            return new RunAnalyticsStatsV2
            {
                items = items,
                resources = resources,
                cashFlows = cashFlows,
                craftConfiguration = craftConfiguration
            };
        }

        /// <summary>
        /// Runs the checks from cheapest to most expensive and stops at the first failure. The
        /// order is: null, read status, required parts present, schema version, file hash, record
        /// validation, object-to-bytes match, finalized status and statistics eligibility. The
        /// later projectors call this with their own expected source version.
        /// </summary>
        internal static void ValidateSource(RunHistoryFileReadResult<RunRecordV1> source, int expectedSourceSchemaVersion)
        {
            if (source == null)
            {
                throw new RunAnalyticsProjectionException("NullSource");
            }
            if (source.Status != RunHistoryFileReadStatus.ValidSupported)
            {
                // The read status is appended to the code, so the exception message names the
                // status that was rejected.
                throw new RunAnalyticsProjectionException("SourceStatus:" + source.Status);
            }
            if (source.Value == null || source.RawBytes == null || string.IsNullOrWhiteSpace(source.FileSha256))
            {
                throw new RunAnalyticsProjectionException("IncompleteSourceReadResult");
            }
            // The version comes from the read result, not from the record's runtime type. The
            // later projectors check the runtime type separately.
            if (source.FoundSchemaVersion != expectedSourceSchemaVersion)
            {
                throw new RunAnalyticsProjectionException("UnexpectedSourceSchemaVersion");
            }
            // The comparison is ordinal, so the stored hash must match the codec's hex output
            // exactly, including letter case.
            if (!string.Equals(
                    RunAnalyticsPayloadV2Codec.CalculateSha256(source.RawBytes),
                    source.FileSha256,
                    StringComparison.Ordinal))
            {
                throw new RunAnalyticsProjectionException("SourceSha256Mismatch");
            }

            string validationError = RunHistoryValidation.ValidateRun(source.Value);
            if (validationError != null)
            {
                throw new RunAnalyticsProjectionException("InvalidSource:" + validationError);
            }
            // This re-encodes the record and compares it with the file's JSON. If the object
            // differs from what the file holds, the run is rejected rather than sent.
            if (!SourceObjectMatchesBytes(source.Value, source.RawBytes))
            {
                throw new RunAnalyticsProjectionException("SourceObjectDoesNotMatchBytes");
            }
            // The status must be exactly "Finalized", with matching case.
            if (source.Value.status != "Finalized")
            {
                throw new RunAnalyticsProjectionException("SourceRunIsNotFinalized");
            }
            if (!source.Value.countsForStatistics)
            {
                throw new RunAnalyticsProjectionException("SourceRunIsNotEligible");
            }
        }

        /// <summary>
        /// Requires a canonical lowercase version-4 installation id and a mod detection version of
        /// at least 1. The build variant must be non-blank, no longer than 64 characters, and
        /// ordinally equal to the record's. The app version must pass the payload app-version check
        /// and equal the record's writer version. The Steam app id must be nonzero. Failures of the
        /// build variant's own format throw the same mismatch code as a real mismatch.
        /// </summary>
        internal static void ValidateClientContext(TelemetryClientContext clientContext, RunRecordV1 source)
        {
            if (!IsCanonicalVersion4Uuid(clientContext.InstallationId))
            {
                throw new RunAnalyticsProjectionException("InvalidInstallationId");
            }
            if (clientContext.ModDetectionVersion < 1)
            {
                throw new RunAnalyticsProjectionException("InvalidModDetectionVersion");
            }
            if (string.IsNullOrWhiteSpace(clientContext.BuildVariant) ||
                clientContext.BuildVariant.Length > 64 ||
                !string.Equals(clientContext.BuildVariant, source.buildVariant, StringComparison.Ordinal))
            {
                throw new RunAnalyticsProjectionException("ClientContextBuildVariantMismatch");
            }
            if (!RunAnalyticsPayloadV2Validation.IsValidAppVersion(clientContext.WriterAppVersion) ||
                !string.Equals(clientContext.WriterAppVersion, source.writerAppVersion, StringComparison.Ordinal))
            {
                throw new RunAnalyticsProjectionException("ClientContextAppVersionMismatch");
            }
            if (clientContext.SteamAppId == 0)
            {
                throw new RunAnalyticsProjectionException("MissingClientContextSteamAppId");
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the first test rejects null, any length other
        /// than 36, a version character other than '4' at index 14, and a variant character outside
        /// 8, 9, a and b at index 19. After that, the value must parse in "D" format, must not be
        /// all zeros, and must equal its own lowercase "D" rendering. That last check rejects any
        /// uppercase hex digit.
        /// </summary>
        private static bool IsCanonicalVersion4Uuid(string value)
        {
            if (value == null || value.Length != 36 || value[14] != '4' || value[19] != '8' &&
                value[19] != '9' && value[19] != 'a' && value[19] != 'b')
            {
                return false;
            }
            Guid parsed;
            return Guid.TryParseExact(value, "D", out parsed) &&
                parsed != Guid.Empty &&
                string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Parses the stored bytes and the re-serialized record into JSON trees and compares them
        /// structurally, so whitespace differences don't matter. Only JsonException is turned into
        /// false. Any other exception propagates to the caller.
        /// </summary>
        private static bool SourceObjectMatchesBytes(RunRecordV1 value, byte[] rawBytes)
        {
            try
            {
                JToken rawJson = ParseToken(rawBytes);
                JToken encodedObject = ParseToken(RunHistoryJsonCodec.Serialize(value));
                return JToken.DeepEquals(rawJson, encodedObject);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and reads a single JSON token. DateParseHandling.None keeps
        /// ISO timestamp strings as plain strings on both sides, so they are compared as written
        /// and not as converted DateTime values.
        /// </summary>
        private static JToken ParseToken(byte[] bytes)
        {
            using (StringReader reader = new StringReader(System.Text.Encoding.UTF8.GetString(bytes)))
            using (JsonTextReader jsonReader = new JsonTextReader(reader)
            {
                DateParseHandling = DateParseHandling.None
            })
            {
                return JToken.ReadFrom(jsonReader);
            }
        }

        /// <summary>
        /// Parses the round-trip "O" format exactly and treats a value without an offset as UTC. It
        /// then keeps only the UTC calendar day. A timestamp with a +02:00 offset taken one hour
        /// after local midnight therefore yields the previous UTC day. Malformed input throws
        /// FormatException, which is not caught here.
        /// </summary>
        private static string ParseStartedDate(string startedAtUtc)
        {
            DateTimeOffset parsed = DateTimeOffset.ParseExact(
                startedAtUtc,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return parsed.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts elapsed seconds to a whole number. Results above long.MaxValue throw the
        /// projection's own overflow code. Values the comparison lets through, such as NaN or very
        /// large negative numbers, fail in the checked cast with OverflowException instead.
        /// </summary>
        private static long RoundSeconds(double seconds)
        {
            double rounded = Math.Round(seconds, MidpointRounding.AwayFromZero);
            if (rounded > long.MaxValue)
            {
                throw new RunAnalyticsProjectionException("DurationSecondsOverflow");
            }
            return checked((long)rounded);
        }

        /// <summary>
        /// Floors seconds divided by 60, so 59.9 gives 0, 60 gives 1 and 125 gives 2. Negative
        /// input rounds down as well, so -1 gives -1. The V3 and V5 projectors share this for lease
        /// and object times.
        /// </summary>
        internal static long ToMinute(double seconds)
        {
            double minute = Math.Floor(seconds / 60d);
            if (minute > long.MaxValue)
            {
                throw new RunAnalyticsProjectionException("MinuteOverflow");
            }
            return checked((long)minute);
        }
    }

    /// <summary>
    /// Builds payload schema 3 from a source with schema version 2. It adds the start perk ids and
    /// the lease history on top of the shared V2 fields. The payload is serialized with the V3
    /// codec, and the hash still comes from the V2 codec's SHA-256 helper.
    /// </summary>
    internal static class RunAnalyticsPayloadV3Projector
    {
        internal static RunAnalyticsProjectionResult Project(
            RunHistoryFileReadResult<RunRecordV1> source,
            TelemetryClientContext clientContext)
        {
            RunAnalyticsPayloadV2Projector.ValidateSource(source, 2);
            // Value is typed as RunRecordV1, so the V2-only fields are reached through this
            // runtime type check. A schema-2 read that produced a different type is rejected.
            RunRecordV2 sourceV2 = source.Value as RunRecordV2;
            if (sourceV2 == null)
            {
                throw new RunAnalyticsProjectionException("SourceRunV2ContractTypeMismatch");
            }
            RunAnalyticsPayloadV2Projector.ValidateClientContext(clientContext, source.Value);
            RunAnalyticsPayloadV3 payload = RunAnalyticsPayloadV2Projector.CreatePayload<RunAnalyticsPayloadV3>(
                source.Value,
                3);
            payload.activePerkIdsAtStart = (string[])sourceV2.activePerkIdsAtStart.Clone();
            payload.leases = ProjectLeases(sourceV2.leaseHistory);
            byte[] payloadBytes = RunAnalyticsPayloadV3Codec.Serialize(payload);
            return new RunAnalyticsProjectionResult(
                payloadBytes,
                RunAnalyticsPayloadV2Codec.CalculateSha256(payloadBytes),
                clientContext);
        }

        /// <summary>
        /// Maps leases one to one in source order, flooring each execution time to minutes. This is
        /// internal because the V4 and V5 projectors reuse it.
        /// </summary>
        internal static RunAnalyticsLeaseV3[] ProjectLeases(IReadOnlyList<RunLeaseHistoryEntryV2> source)
        {
            RunAnalyticsLeaseV3[] values = new RunAnalyticsLeaseV3[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunLeaseHistoryEntryV2 value = source[index];
                values[index] = new RunAnalyticsLeaseV3
                {
                    leaseId = value.leaseId,
                    executionOrder = value.executionOrder,
                    executedAfterRepaymentCount = value.executedAfterRepaymentCount,
                    executedAtMinute = RunAnalyticsPayloadV2Projector.ToMinute(value.executedAtElapsedGameplaySeconds),
                    targetProgressIncrease = value.targetProgressIncrease
                };
            }
            return values;
        }
    }

    /// <summary>
    /// Builds payload schema 4 from a source with schema version 3. It carries over the V3
    /// additions and adds pact acquisition contexts and pact offer events.
    /// </summary>
    internal static class RunAnalyticsPayloadV4Projector
    {
        internal static RunAnalyticsProjectionResult Project(
            RunHistoryFileReadResult<RunRecordV1> source,
            TelemetryClientContext clientContext)
        {
            RunAnalyticsPayloadV2Projector.ValidateSource(source, 3);
            RunRecordV3 sourceV3 = source.Value as RunRecordV3;
            if (sourceV3 == null)
            {
                throw new RunAnalyticsProjectionException("SourceRunV3ContractTypeMismatch");
            }
            RunAnalyticsPayloadV2Projector.ValidateClientContext(clientContext, source.Value);
            RunAnalyticsPayloadV4 payload = RunAnalyticsPayloadV2Projector.CreatePayload<RunAnalyticsPayloadV4>(
                source.Value,
                4);
            payload.activePerkIdsAtStart = (string[])sourceV3.activePerkIdsAtStart.Clone();
            payload.leases = RunAnalyticsPayloadV3Projector.ProjectLeases(sourceV3.leaseHistory);
            payload.pactAcquisitionContexts = ProjectAcquisitionContexts(sourceV3.pactAcquisitionContexts);
            payload.pactOfferEvents = ProjectOfferEvents(sourceV3.pactOfferEvents);
            byte[] payloadBytes = RunAnalyticsPayloadV4Codec.Serialize(payload);
            return new RunAnalyticsProjectionResult(
                payloadBytes,
                RunAnalyticsPayloadV2Codec.CalculateSha256(payloadBytes),
                clientContext);
        }

        /// <summary>
        /// Copies the source type, source id and offer order of each acquisition context, in order.
        /// The V5 projector reuses it.
        /// </summary>
        internal static RunAnalyticsPactAcquisitionContextV4[] ProjectAcquisitionContexts(
            IReadOnlyList<RunPactAcquisitionContextV3> source)
        {
            RunAnalyticsPactAcquisitionContextV4[] values =
                new RunAnalyticsPactAcquisitionContextV4[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunPactAcquisitionContextV3 value = source[index];
                values[index] = new RunAnalyticsPactAcquisitionContextV4
                {
                    sourceType = value.sourceType,
                    sourceId = value.sourceId,
                    offerOrder = value.offerOrder
                };
            }
            return values;
        }

        /// <summary>
        /// Each offer event is copied with its nested option list and bonus-grant list. Both are
        /// rebuilt by the helpers below, so no source list is shared with the payload.
        /// </summary>
        internal static RunAnalyticsPactOfferEventV4[] ProjectOfferEvents(
            IReadOnlyList<RunPactOfferEventV3> source)
        {
            RunAnalyticsPactOfferEventV4[] values = new RunAnalyticsPactOfferEventV4[source.Count];
            for (int eventIndex = 0; eventIndex < source.Count; eventIndex++)
            {
                RunPactOfferEventV3 value = source[eventIndex];
                values[eventIndex] = new RunAnalyticsPactOfferEventV4
                {
                    offeredAfterRepaymentCount = value.offeredAfterRepaymentCount,
                    options = ProjectOptions(value.options),
                    resolution = value.resolution,
                    selectedOptionIndex = value.selectedOptionIndex,
                    acquisitionOrder = value.acquisitionOrder,
                    bonusGrantResults = ProjectGrantResults(value.bonusGrantResults)
                };
            }
            return values;
        }

        /// <summary>
        /// Works on two levels: for each option it first builds that option's offered-bonus array,
        /// then the option itself.
        /// </summary>
        private static RunAnalyticsPactOfferOptionV4[] ProjectOptions(
            IReadOnlyList<RunPactOfferOptionV3> source)
        {
            RunAnalyticsPactOfferOptionV4[] values = new RunAnalyticsPactOfferOptionV4[source.Count];
            for (int optionIndex = 0; optionIndex < source.Count; optionIndex++)
            {
                RunPactOfferOptionV3 value = source[optionIndex];
                RunAnalyticsPactOfferedBonusV4[] offeredBonuses =
                    new RunAnalyticsPactOfferedBonusV4[value.offeredBonuses.Length];
                for (int bonusIndex = 0; bonusIndex < value.offeredBonuses.Length; bonusIndex++)
                {
                    RunPactOfferedBonusV3 bonus = value.offeredBonuses[bonusIndex];
                    offeredBonuses[bonusIndex] = new RunAnalyticsPactOfferedBonusV4
                    {
                        bonusType = bonus.bonusType,
                        rewardKind = bonus.rewardKind,
                        rewardId = bonus.rewardId,
                        offeredCount = bonus.offeredCount
                    };
                }
                values[optionIndex] = new RunAnalyticsPactOfferOptionV4
                {
                    pactId = value.pactId,
                    optionType = value.optionType,
                    offeredBonuses = offeredBonuses
                };
            }
            return values;
        }

        /// <summary>
        /// Copies each grant result with both its offered and granted counts, so the two can be
        /// compared in the payload.
        /// </summary>
        private static RunAnalyticsPactBonusGrantResultV4[] ProjectGrantResults(
            IReadOnlyList<RunPactBonusGrantResultV3> source)
        {
            RunAnalyticsPactBonusGrantResultV4[] values =
                new RunAnalyticsPactBonusGrantResultV4[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunPactBonusGrantResultV3 value = source[index];
                values[index] = new RunAnalyticsPactBonusGrantResultV4
                {
                    bonusType = value.bonusType,
                    rewardKind = value.rewardKind,
                    rewardId = value.rewardId,
                    offeredCount = value.offeredCount,
                    grantedCount = value.grantedCount
                };
            }
            return values;
        }
    }

    /// <summary>
    /// Builds payload schema 5 from a source with schema version 4. It reuses the V3 and V4 mappers
    /// and adds unique object instances and events.
    /// </summary>
    internal static class RunAnalyticsPayloadV5Projector
    {
        internal static RunAnalyticsProjectionResult Project(
            RunHistoryFileReadResult<RunRecordV1> source,
            TelemetryClientContext clientContext)
        {
            RunAnalyticsPayloadV2Projector.ValidateSource(source, 4);
            RunRecordV4 sourceV4 = source.Value as RunRecordV4;
            if (sourceV4 == null)
            {
                throw new RunAnalyticsProjectionException("SourceRunV4ContractTypeMismatch");
            }
            RunAnalyticsPayloadV2Projector.ValidateClientContext(clientContext, source.Value);
            RunAnalyticsPayloadV5 payload = RunAnalyticsPayloadV2Projector.CreatePayload<RunAnalyticsPayloadV5>(
                source.Value,
                5);
            payload.activePerkIdsAtStart = (string[])sourceV4.activePerkIdsAtStart.Clone();
            payload.leases = RunAnalyticsPayloadV3Projector.ProjectLeases(sourceV4.leaseHistory);
            payload.pactAcquisitionContexts = RunAnalyticsPayloadV4Projector.ProjectAcquisitionContexts(
                sourceV4.pactAcquisitionContexts);
            payload.pactOfferEvents = RunAnalyticsPayloadV4Projector.ProjectOfferEvents(sourceV4.pactOfferEvents);
            payload.uniqueObjectInstances = ProjectInstances(sourceV4.uniqueObjectInstances);
            payload.uniqueObjectEvents = ProjectEvents(sourceV4.uniqueObjectEvents);
            byte[] payloadBytes = RunAnalyticsPayloadV5Codec.Serialize(payload);
            return new RunAnalyticsProjectionResult(
                payloadBytes,
                RunAnalyticsPayloadV2Codec.CalculateSha256(payloadBytes),
                clientContext);
        }

        /// <summary>
        /// Each instance keeps its spawn repayment count and spawn minute, along with its own
        /// demand and reward lists.
        /// </summary>
        private static RunAnalyticsUniqueObjectInstanceV5[] ProjectInstances(
            IReadOnlyList<RunUniqueObjectInstanceV4> source)
        {
            RunAnalyticsUniqueObjectInstanceV5[] values =
                new RunAnalyticsUniqueObjectInstanceV5[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunUniqueObjectInstanceV4 value = source[index];
                values[index] = new RunAnalyticsUniqueObjectInstanceV5
                {
                    objectType = value.objectType,
                    objectId = value.objectId,
                    rarityId = value.rarityId,
                    patronId = value.patronId,
                    spawnedAfterRepaymentCount = value.spawnedAfterRepaymentCount,
                    spawnedAtMinute = RunAnalyticsPayloadV2Projector.ToMinute(value.spawnedAtElapsedGameplaySeconds),
                    demands = ProjectDemands(value.demands),
                    rewards = ProjectRewards(value.rewards)
                };
            }
            return values;
        }

        /// <summary>
        /// Events are mapped in source order, keeping the cycle order and the repayment count and
        /// minute at which each occurred.
        /// </summary>
        private static RunAnalyticsUniqueObjectEventV5[] ProjectEvents(
            IReadOnlyList<RunUniqueObjectEventV4> source)
        {
            RunAnalyticsUniqueObjectEventV5[] values = new RunAnalyticsUniqueObjectEventV5[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunUniqueObjectEventV4 value = source[index];
                values[index] = new RunAnalyticsUniqueObjectEventV5
                {
                    objectType = value.objectType,
                    objectId = value.objectId,
                    eventType = value.eventType,
                    cycleOrder = value.cycleOrder,
                    occurredAfterRepaymentCount = value.occurredAfterRepaymentCount,
                    occurredAtMinute = RunAnalyticsPayloadV2Projector.ToMinute(value.occurredAtElapsedGameplaySeconds),
                    demands = ProjectDemands(value.demands),
                    rewards = ProjectRewards(value.rewards)
                };
            }
            return values;
        }

        /// <summary>
        /// Copies the current and goal counts of each demand unchanged. This is shared by the
        /// instance and event mappers.
        /// </summary>
        private static RunAnalyticsUniqueObjectDemandV5[] ProjectDemands(
            IReadOnlyList<RunUniqueObjectDemandV4> source)
        {
            RunAnalyticsUniqueObjectDemandV5[] values = new RunAnalyticsUniqueObjectDemandV5[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunUniqueObjectDemandV4 value = source[index];
                values[index] = new RunAnalyticsUniqueObjectDemandV5
                {
                    demandType = value.demandType,
                    demandedId = value.demandedId,
                    currentCount = value.currentCount,
                    goalCount = value.goalCount
                };
            }
            return values;
        }

        /// <summary>
        /// Keeps both the configured and the granted reward fields. This is shared by the instance
        /// and event mappers.
        /// </summary>
        private static RunAnalyticsUniqueObjectRewardV5[] ProjectRewards(
            IReadOnlyList<RunUniqueObjectRewardV4> source)
        {
            RunAnalyticsUniqueObjectRewardV5[] values = new RunAnalyticsUniqueObjectRewardV5[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RunUniqueObjectRewardV4 value = source[index];
                values[index] = new RunAnalyticsUniqueObjectRewardV5
                {
                    rewardType = value.rewardType,
                    rewardId = value.rewardId,
                    configuredCount = value.configuredCount,
                    grantedId = value.grantedId,
                    grantedCount = value.grantedCount
                };
            }
            return values;
        }
    }
}
