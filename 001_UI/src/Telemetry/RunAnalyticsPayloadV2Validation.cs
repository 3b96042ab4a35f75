/*
 * Checks a deserialized run-analytics payload and returns null when it is accepted, or a reason
 * code for the first rule it breaks. The single-argument Validate first checks the exact runtime
 * type. It then hands off to the versioned overload, which checks the header fields in a fixed
 * order, then the collections, then whether the snapshot and stats agree, and finally the stats
 * themselves. Repayments are checked before the other histories because their length and the
 * minute limit derived from durationSeconds bound the later checks. Codes ending in ":index" or
 * ":count" name the first offending element, and every method is static with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Telemetry
{
    internal static class RunAnalyticsPayloadV2Validation
    {
        /// <summary>
        /// Length cap for every array or list checked here. For most collections, going over the
        /// cap returns the same "Missing..." code as null; stats collections instead return
        /// StatsCollectionTooLarge.
        /// </summary>
        private const int MaximumCollectionCount = 4096;
        /// <summary>
        /// Equals 2^53 − 1, the largest integer that a JSON number read as an IEEE double holds
        /// exactly.
        /// </summary>
        private const long MaximumJsonSafeInteger = 9007199254740991L;
        /// <summary>
        /// Compared against the underlying integer of GameState.Difficulty, not its member name.
        /// </summary>
        private const int MinimumEligibleDifficultyValue = 10;

        /// <summary>
        /// Schema version 2 entry point. A null value skips the type check here and is reported as
        /// NullPayload by the overload.
        /// </summary>
        internal static string Validate(RunAnalyticsPayloadV2 value)
        {
            // Serializer materialization must not be able to substitute a type that
            // merely looks compatible. Exact type membership is part of the contract.
            return value != null && value.GetType() != typeof(RunAnalyticsPayloadV2)
                ? "PayloadV2ContractTypeMismatch"
                : Validate(value, 2);
        }

        /// <summary>
        /// Also called by the V3 validator with expectedSchemaVersion 3. The first failing rule
        /// wins, so a payload with several faults reports only the earliest one. Later steps rely
        /// on earlier ones: maximumMinute assumes durationSeconds is already known to be
        /// non-negative, and repayments.Length is read only after ValidateRepayments has confirmed
        /// the array is non-null.
        /// </summary>
        internal static string Validate(RunAnalyticsPayloadV2 value, int expectedSchemaVersion)
        {
            if (value == null)
            {
                return "NullPayload";
            }

            // The ordinal comparison rejects variants that differ only in case.
            if (!string.Equals(value.fileType, "LazyWitchFactory.RunAnalytics", StringComparison.Ordinal))
            {
                return "UnexpectedFileType";
            }

            if (value.schemaVersion != expectedSchemaVersion)
            {
                return "UnexpectedSchemaVersion";
            }

            if (!IsCanonicalRunId(value.runId))
            {
                return "InvalidRunId";
            }

            if (!IsValidAppVersion(value.appVersion))
            {
                return "InvalidAppVersion";
            }

            if (!string.Equals(value.buildVariant, "Common", StringComparison.Ordinal))
            {
                return "InvalidBuildVariant";
            }

            if (!IsCanonicalUtcDate(value.startedOnUtc))
            {
                return "InvalidStartedOnUtc";
            }

            if (!IsNonNegativeJsonSafeInteger(value.durationSeconds))
            {
                return "InvalidDurationSeconds";
            }

            // Runs not flagged as counting for statistics are rejected as a whole.
            if (!value.countsForStatistics)
            {
                return "RunIsNotEligible";
            }

            // C# string != compares by value, so a null snapshotCompleteness fails both tests.
            if (value.snapshotCompleteness != "Final"
                && value.snapshotCompleteness != "LastCheckpointOnly")
            {
                return "InvalidSnapshotCompleteness";
            }

            if (value.result != "Victory" && value.result != "Defeat")
            {
                return "InvalidResult";
            }

            // By this point result is already Victory or Defeat, so the helper only checks how it
            // pairs with endReason.
            string endReasonResultReason = ValidateResultAndEndReason(value.result, value.endReason);
            if (endReasonResultReason != null)
            {
                return endReasonResultReason;
            }

            // TutorialGame is a defined member but is still refused.
            if (!TryParseDefinedEnumId(value.gameModeId, out GameState.GameMode gameMode)
                || gameMode == GameState.GameMode.TutorialGame)
            {
                return "InvalidGameModeId";
            }

            // For example, a defined difficulty whose integer value is 9 is rejected here.
            if (!TryParseDefinedEnumId(value.difficultyId, out GameState.Difficulty difficulty)
                || (int)difficulty < MinimumEligibleDifficultyValue)
            {
                return "InvalidDifficultyId";
            }

            // specialMissionId is required only in SpecialMission mode and must be null in every
            // other mode. The Undefined and Num members parse as defined names but are refused.
            if (gameMode == GameState.GameMode.SpecialMission)
            {
                if (!TryParseDefinedEnumId(value.specialMissionId, out GameRule.SpecialMission.MissionType missionType)
                    || missionType == GameRule.SpecialMission.MissionType.Undefined
                    || missionType == GameRule.SpecialMission.MissionType.Num)
                {
                    return "InvalidSpecialMissionId";
                }
            }
            else if (value.specialMissionId != null)
            {
                return "UnexpectedSpecialMissionId";
            }

            // A missing value is invalid, and a present one must lie in 1..2^53 − 1.
            if (!value.attemptNumberAtStart.HasValue
                || value.attemptNumberAtStart.Value < 1L
                || value.attemptNumberAtStart.Value > MaximumJsonSafeInteger)
            {
                return "InvalidAttemptNumberAtStart";
            }

            // Only blank entries are rejected below. Duplicate or unordered patron ids pass.
            if (value.patronIds == null || value.patronIds.Length > MaximumCollectionCount)
            {
                return "MissingPatronIds";
            }

            for (int index = 0; index < value.patronIds.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(value.patronIds[index]))
                {
                    return $"InvalidPatronId:{index}";
                }
            }

            // Integer division floors the result. For example, durationSeconds 125 gives
            // maximumMinute 2, so an event at minute 2 passes and one at minute 3 fails.
            long maximumMinute = value.durationSeconds / 60L;
            string repaymentsReason = ValidateRepayments(value.repayments, maximumMinute);
            if (repaymentsReason != null)
            {
                return repaymentsReason;
            }

            // repayments is known to be non-null here because ValidateRepayments returned null.
            string targetChangesReason = ValidateRepaymentTargetChanges(value.repaymentTargetChanges, value.repayments.Length);
            if (targetChangesReason != null)
            {
                return targetChangesReason;
            }

            // Whether tax slots may appear at all depends on the mode and difficulty that were
            // already parsed.
            string taxSlotsReason = ValidateTaxSlots(value.taxSlots, maximumMinute, gameMode, difficulty);
            if (taxSlotsReason != null)
            {
                return taxSlotsReason;
            }

            string pactsReason = ValidatePacts(value.pacts, value.repayments.Length);
            if (pactsReason != null)
            {
                return pactsReason;
            }

            string tradesReason = ValidateTrades(value.trades, value.repayments.Length);
            if (tradesReason != null)
            {
                return tradesReason;
            }

            // Final requires stats and no capture minute. LastCheckpointOnly may either omit
            // stats, in which case there is no minute, or carry stats with a minute in
            // 0..maximumMinute.
            if (value.snapshotCompleteness == "Final")
            {
                // A final snapshot is itself complete; any checkpoint minute for it is contradictory.
                if (value.statsCapturedAtMinute.HasValue)
                {
                    return "FinalHasStatsCapturedAtMinute";
                }

                if (value.stats == null)
                {
                    return "FinalMissingStats";
                }
            }
            else if (value.stats == null)
            {
                if (value.statsCapturedAtMinute.HasValue)
                {
                    return "MissingStatsHasCaptureMinute";
                }
            }
            else
            {
                if (!value.statsCapturedAtMinute.HasValue
                    || value.statsCapturedAtMinute.Value < 0L
                    || value.statsCapturedAtMinute.Value > maximumMinute)
                {
                    return "InvalidStatsCapturedAtMinute";
                }
            }

            // Stats are checked last and only when present, since the snapshot rules above decide
            // whether their absence is allowed.
            return value.stats == null ? null : ValidateStats(value.stats);
        }

        /// <summary>
        /// Cleared must pair with Victory, and the four listed defeat reasons must pair with
        /// Defeat. Any other endReason, including null, returns InvalidEndReason.
        /// </summary>
        private static string ValidateResultAndEndReason(string result, string endReason)
        {
            if (endReason == "Cleared")
            {
                return result == "Victory" ? null : "ClearedRunIsNotVictory";
            }

            if (endReason == "DefeatTimeUp"
                || endReason == "ReturnedToTitle"
                || endReason == "ApplicationQuit"
                || endReason == "Interrupted")
            {
                return result == "Defeat" ? null : "DefeatReasonHasVictoryResult";
            }

            return "InvalidEndReason";
        }

        /// <summary>
        /// Each repayment needs type Item or Tag, a non-blank id, requiredCount of at least 1, and
        /// a completedAtMinute within 0..maximumMinute that never decreases. For example, minutes
        /// 0, 3, 3, 5 pass, while 0, 4, 2 fails with RepaymentMinuteRegressed:2.
        /// </summary>
        private static string ValidateRepayments(IReadOnlyList<RunAnalyticsRepaymentV2> values, long maximumMinute)
        {
            if (values == null || values.Count > MaximumCollectionCount)
            {
                return "MissingRepayments";
            }

            // The index > 0 guard means the first repayment is only range-checked.
            long previousRepaymentMinute = 0L;
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsRepaymentV2 repayment = values[index];
                if (repayment == null)
                {
                    return $"NullRepayment:{index}";
                }

                if (repayment.requirementType != "Item" && repayment.requirementType != "Tag")
                {
                    return $"InvalidRepaymentRequirementType:{index}";
                }

                if (string.IsNullOrWhiteSpace(repayment.requirementId))
                {
                    return $"InvalidRepaymentRequirementId:{index}";
                }

                if (repayment.requiredCount < 1)
                {
                    return $"InvalidRepaymentRequiredCount:{index}";
                }

                if (repayment.completedAtMinute < 0L || repayment.completedAtMinute > maximumMinute)
                {
                    return $"InvalidRepaymentMinute:{index}";
                }

                // Equal values are intentionally allowed because multiple repayments
                // may succeed within one minute. They must never move backwards.
                if (index > 0 && repayment.completedAtMinute < previousRepaymentMinute)
                {
                    return $"RepaymentMinuteRegressed:{index}";
                }

                previousRepaymentMinute = repayment.completedAtMinute;
            }

            return null;
        }

        /// <summary>
        /// Treats the list as a step function giving the repayment target after a given number of
        /// completed repayments. With no repayments the list must be empty. Otherwise the first
        /// step must sit at afterRepaymentCount 1, positions must rise strictly up to
        /// repaymentCount, and each target must be at least its position and strictly above the
        /// previous target.
        /// </summary>
        private static string ValidateRepaymentTargetChanges(IReadOnlyList<RunAnalyticsRepaymentTargetChangeV2> values, int repaymentCount)
        {
            if (values == null || values.Count > MaximumCollectionCount)
            {
                return "MissingRepaymentTargetChanges";
            }

            if (repaymentCount == 0)
            {
                if (values.Count != 0)
                {
                    return "TargetChangesWithoutRepayments";
                }

                return null;
            }

            // A null first entry is reported here as MissingInitialRepaymentTarget, not as
            // NullRepaymentTargetChange:0.
            if (values.Count == 0
                || values[0] == null
                || values[0].afterRepaymentCount != 1)
            {
                return "MissingInitialRepaymentTarget";
            }

            int previousCountAfterChanges = 0;
            int previousTarget = 0;
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsRepaymentTargetChangeV2 change = values[index];
                if (change == null)
                {
                    return $"NullRepaymentTargetChange:{index}";
                }

                // Positions must advance by at least one, so it is impossible to
                // have more changes than repayment-count positions.
                if (change.afterRepaymentCount <= previousCountAfterChanges
                    || change.afterRepaymentCount > repaymentCount)
                {
                    return $"InvalidRepaymentTargetChangePosition:{index}";
                }

                if (change.targetRepaymentCount < change.afterRepaymentCount)
                {
                    return $"RepaymentTargetBelowCompleted:{index}";
                }

                // Canonical changes are strictly increasing. This rejects artificial
                // histories that would require callers to break ties arbitrarily.
                if (index > 0 && change.targetRepaymentCount <= previousTarget)
                {
                    return $"NonCanonicalRepaymentTargetChange:{index}";
                }

                previousCountAfterChanges = change.afterRepaymentCount;
                previousTarget = change.targetRepaymentCount;
            }

            // The target after each completed repayment must be at least that
            // repayment count. Missing targets and stale lower targets are both invalid.
            int changeIndex = 0;
            // Replays the steps for each completed count from 1 to repaymentCount. For example,
            // with repaymentCount 4 and changes (1→2) and (3→5), the targets are 2, 2, 5 and 5,
            // and all pass. With repaymentCount 4 and the single change (1→2), completed count 3
            // sees target 2 and fails with RepaymentTargetBelowCompletedAt:3.
            int activeTarget = 0;
            for (int completedCount = 1; completedCount <= repaymentCount; completedCount++)
            {
                if (changeIndex < values.Count
                    && values[changeIndex].afterRepaymentCount == completedCount)
                {
                    activeTarget = values[changeIndex].targetRepaymentCount;
                    changeIndex++;
                }

                if (activeTarget < completedCount)
                {
                    return $"RepaymentTargetBelowCompletedAt:{completedCount}";
                }
            }

            // Extra future changes after the final repayment cannot have a reachable
            // position and are also rejected.
            if (changeIndex != values.Count)
            {
                return "UnreachableRepaymentTargetChange";
            }

            return null;
        }

        /// <summary>
        /// Exactly three slots are required only when the difficulty is Inferno and the mode is a
        /// tax game mode, and the list must be empty otherwise. Effect ids must be non-blank and
        /// unique, and an activation minute is range-checked only when present.
        /// </summary>
        private static string ValidateTaxSlots(IReadOnlyList<RunAnalyticsTaxSlotV2> values, long maximumMinute, GameState.GameMode gameMode, GameState.Difficulty difficulty)
        {
            if (values == null || values.Count > MaximumCollectionCount)
            {
                return "MissingTaxSlots";
            }

            // Exactly three tax slots are expected for Inferno tax runs.
            // Empty evidence is therefore valid only for the remaining run conditions.
            if (!GameState.DifficultyRules.IsInferno(difficulty) || !Tax.TaxUnlockPolicy.IsTaxGameMode(gameMode))
            {
                if (values.Count != 0)
                {
                    return "UnexpectedTaxSlotsForRunConditions";
                }

                return null;
            }

            if (values.Count != 3)
            {
                return "InvalidTaxSlotCount";
            }

            // Because the set is ordinal, ids that differ only in case count as distinct.
            HashSet<string> taxEffectIds = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsTaxSlotV2 slot = values[index];
                if (slot == null)
                {
                    return $"NullTaxSlot:{index}";
                }

                if (string.IsNullOrWhiteSpace(slot.effectId))
                {
                    return $"InvalidTaxEffectId:{index}";
                }

                if (!taxEffectIds.Add(slot.effectId))
                {
                    return $"DuplicateTaxEffectId:{index}";
                }

                // The pattern matches only when the nullable has a value, so a null activation
                // minute passes.
                if (slot.activatedAtMinute is long activatedAtMinute
                    && (activatedAtMinute < 0L || activatedAtMinute > maximumMinute))
                {
                    return $"InvalidTaxActivationMinute:{index}";
                }
            }

            return null;
        }

        /// <summary>
        /// acquiredAfterRepaymentCount must lie in 0..repaymentCount and never decrease across the
        /// list. Duplicate pact ids are not checked.
        /// </summary>
        private static string ValidatePacts(IReadOnlyList<RunAnalyticsPactV2> values, int repaymentCount)
        {
            if (values == null || values.Count > MaximumCollectionCount)
            {
                return "MissingPacts";
            }

            int previousPactRepaymentCount = 0;
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsPactV2 pact = values[index];
                if (pact == null)
                {
                    return $"NullPact:{index}";
                }

                if (string.IsNullOrWhiteSpace(pact.pactId))
                {
                    return $"InvalidPactId:{index}";
                }

                if (pact.acquiredAfterRepaymentCount < 0
                    || pact.acquiredAfterRepaymentCount > repaymentCount)
                {
                    return $"InvalidPactRepaymentCount:{index}";
                }

                if (index > 0 && pact.acquiredAfterRepaymentCount < previousPactRepaymentCount)
                {
                    return $"PactRepaymentCountRegressed:{index}";
                }

                previousPactRepaymentCount = pact.acquiredAfterRepaymentCount;
            }

            return null;
        }

        /// <summary>
        /// Uses the same ordering rule as ValidatePacts, applied to completedAfterRepaymentCount.
        /// Duplicate trade ids are not checked.
        /// </summary>
        private static string ValidateTrades(IReadOnlyList<RunAnalyticsTradeV2> values, int repaymentCount)
        {
            if (values == null || values.Count > MaximumCollectionCount)
            {
                return "MissingTrades";
            }

            int previousTradeRepaymentCount = 0;
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsTradeV2 trade = values[index];
                if (trade == null)
                {
                    return $"NullTrade:{index}";
                }

                if (string.IsNullOrWhiteSpace(trade.tradeId))
                {
                    return $"InvalidTradeId:{index}";
                }

                if (trade.completedAfterRepaymentCount < 0
                    || trade.completedAfterRepaymentCount > repaymentCount)
                {
                    return $"InvalidTradeRepaymentCount:{index}";
                }

                if (index > 0 && trade.completedAfterRepaymentCount < previousTradeRepaymentCount)
                {
                    return $"TradeRepaymentCountRegressed:{index}";
                }

                previousTradeRepaymentCount = trade.completedAfterRepaymentCount;
            }

            return null;
        }

        /// <summary>
        /// A null collection returns MissingStatsCollections, while an oversized one returns
        /// StatsCollectionTooLarge. Within each collection, identifiers or composite keys must be
        /// non-blank and unique by ordinal comparison, and each count must pass its range check.
        /// </summary>
        private static string ValidateStats(RunAnalyticsStatsV2 value)
        {
            if (value.items == null || value.resources == null || value.cashFlows == null || value.craftConfiguration == null)
            {
                return "MissingStatsCollections";
            }

            if (value.items.Length > MaximumCollectionCount
                || value.resources.Length > MaximumCollectionCount
                || value.cashFlows.Length > MaximumCollectionCount
                || value.craftConfiguration.Length > MaximumCollectionCount)
            {
                return "StatsCollectionTooLarge";
            }

            var itemIds = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < value.items.Length; index++)
            {
                RunAnalyticsStatsItemV2 item = value.items[index];
                if (item == null)
                {
                    return $"NullStatsItem:{index}";
                }

                if (string.IsNullOrWhiteSpace(item.itemId))
                {
                    return $"InvalidStatsItemId:{index}";
                }

                if (!itemIds.Add(item.itemId))
                {
                    return $"DuplicateStatsItemId:{index}";
                }

                if (!IsNonNegativeJsonSafeInteger(item.producedTotal)
                    || !IsNonNegativeJsonSafeInteger(item.deliveredTotal)
                    || !IsNonNegativeJsonSafeInteger(item.consumedTotal))
                {
                    return $"InvalidStatsItemCounts:{index}";
                }
            }

            var resourceIds = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < value.resources.Length; index++)
            {
                RunAnalyticsStatsResourceV2 resource = value.resources[index];
                if (resource == null)
                {
                    return $"NullStatsResource:{index}";
                }

                if (string.IsNullOrWhiteSpace(resource.tagId))
                {
                    return $"InvalidStatsResourceId:{index}";
                }

                if (!resourceIds.Add(resource.tagId))
                {
                    return $"DuplicateStatsResourceId:{index}";
                }

                // stockAtEnd is the only signed value and may be negative down to −(2^53 − 1). The
                // two totals must be non-negative.
                if (!IsJsonSafeInteger(resource.stockAtEnd)
                    || !IsNonNegativeJsonSafeInteger(resource.addedTotal)
                    || !IsNonNegativeJsonSafeInteger(resource.consumedTotal))
                {
                    return $"InvalidStatsResourceCounts:{index}";
                }
            }

            var flowKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < value.cashFlows.Length; index++)
            {
                RunAnalyticsStatsCashFlowV2 flow = value.cashFlows[index];
                if (flow == null)
                {
                    return $"NullStatsCashFlow:{index}";
                }

                if (string.IsNullOrWhiteSpace(flow.kind))
                {
                    return $"InvalidStatsCashFlowKind:{index}";
                }

                // sourceId is optional: null passes, but a present value must not be blank.
                if (flow.sourceId != null && string.IsNullOrWhiteSpace(flow.sourceId))
                {
                    return $"InvalidStatsCashFlowSourceId:{index}";
                }

                // The NUL separator keeps kind "ab" with source "c" apart from kind "a" with
                // source "bc". A null sourceId adds nothing to the key, and it cannot collide with
                // an empty id because blank ids were rejected above.
                if (!flowKeys.Add(flow.kind + "\0" + flow.sourceId))
                {
                    return $"DuplicateStatsCashFlow:{index}";
                }

                if (!IsNonNegativeJsonSafeInteger(flow.totalAmount)
                    || !IsNonNegativeJsonSafeInteger(flow.recordCount)
                    || (flow.sourceCumulativeCount is long sourceCumulativeCount
                        && !IsNonNegativeJsonSafeInteger(sourceCumulativeCount)))
                {
                    return $"InvalidStatsCashFlowValues:{index}";
                }
            }

            var craftKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < value.craftConfiguration.Length; index++)
            {
                RunAnalyticsStatsCraftConfigurationV2 craft = value.craftConfiguration[index];
                if (craft == null)
                {
                    return $"NullStatsCraftConfiguration:{index}";
                }

                if (string.IsNullOrWhiteSpace(craft.crafterKind))
                {
                    return $"InvalidStatsCrafterKind:{index}";
                }

                if (craft.recipeId != null && string.IsNullOrWhiteSpace(craft.recipeId))
                {
                    return $"InvalidStatsRecipeId:{index}";
                }

                // Uses the same kind-plus-NUL-plus-optional-id key scheme as cash flows.
                if (!craftKeys.Add(craft.crafterKind + "\0" + craft.recipeId))
                {
                    return $"DuplicateStatsCraftConfiguration:{index}";
                }

                // These counts are only required to be non-negative, with no JSON-safe upper
                // bound.
                if (craft.activeCrafterCount < 0 || craft.unassignedCrafterCount < 0)
                {
                    return $"InvalidStatsCraftCounts:{index}";
                }
            }

            return null;
        }

        /// <summary>
        /// Null or malformed input fails the exact parse, and so do impossible calendar days. The
        /// input must also match its reformatted text exactly under ordinal comparison.
        /// </summary>
        private static bool IsCanonicalUtcDate(string value)
        {
            return DateTime.TryParseExact(value,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime parsed)
                && string.Equals(parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    value,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Format "D" requires 32 hex digits grouped 8-4-4-4-12, without braces. ToString("D")
        /// writes lowercase hex, so an id with uppercase hex digits fails the round-trip
        /// comparison.
        /// </summary>
        private static bool IsCanonicalRunId(string value)
        {
            return Guid.TryParseExact(value, "D", out Guid parsed)
                && parsed != Guid.Empty
                && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        private static bool IsNonNegativeJsonSafeInteger(long value)
        {
            return value >= 0L && value <= MaximumJsonSafeInteger;
        }

        /// <summary>
        /// Accepts the symmetric range ±(2^53 − 1).
        /// </summary>
        private static bool IsJsonSafeInteger(long value)
        {
            return value >= -MaximumJsonSafeInteger && value <= MaximumJsonSafeInteger;
        }

        /// <summary>
        /// Accepts 1 to 64 characters. The first character must be an ASCII letter or digit, and
        /// the rest may also be '.', '_', '+' or '-'. For example, "1.2.3+build_7" passes, while
        /// "-1.0" fails on its first character and "1.0 beta" fails at the space.
        /// </summary>
        internal static bool IsValidAppVersion(string value)
        {
            // Keep analytics identity constrained while accepting release suffixes such as
            // 0.0.0-prealpha008. The value must remain a single non-padded string line.
            if (string.IsNullOrEmpty(value)
                || value.Length > 64
                || !IsAsciiLetterOrDigit(value[0]))
            {
                return false;
            }

            for (int index = 1; index < value.Length; index++)
            {
                char current = value[index];
                if (!IsAsciiLetterOrDigit(current)
                    && current != '.'
                    && current != '_'
                    && current != '+'
                    && current != '-')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Limited to ASCII ranges, unlike char.IsLetterOrDigit, which also accepts other Unicode
        /// letters and digits.
        /// </summary>
        private static bool IsAsciiLetterOrDigit(char value)
        {
            return value >= 'A' && value <= 'Z'
                || value >= 'a' && value <= 'z'
                || value >= '0' && value <= '9';
        }

        /// <summary>
        /// Enum.TryParse alone would accept numeric text and comma-separated names. IsDefined
        /// rejects values that are not members, and the ToString comparison requires the exact
        /// member name. If two member names share a value, only the name that ToString returns is
        /// accepted.
        /// </summary>
        private static bool TryParseDefinedEnumId<T>(string value, out T parsed)
            where T : struct, Enum
        {
            if (!Enum.TryParse(value,
                    ignoreCase: false,
                    out parsed)
                || !Enum.IsDefined(typeof(T), parsed))
            {
                return false;
            }

            // This intentionally also rejects hexadecimal, signed, or otherwise
            // numeric aliases. The JSON property must contain the enum member name.
            return string.Equals(parsed.ToString(),
                value,
                StringComparison.Ordinal);
        }
    }
}
