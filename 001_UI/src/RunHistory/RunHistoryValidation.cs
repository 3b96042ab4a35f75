/*
 * Checks deserialized run-history records against their stored contract and returns the first
 * broken rule as a short error code, or null when the record passes. ValidateLifecycle checks a
 * lifecycle journal entry on its own. ValidateRun checks a run record: it matches schemaVersion to
 * the record's runtime type, then hands each section to a helper for repayment milestones, leases,
 * taxes, pacts, pact telemetry, completed trades, unique objects and the stats snapshot. Repayment
 * milestones are checked first because the later sections call IsRepaymentCountConsistentAt to tie
 * each timed entry's repayment count to the milestone completion times. Completed trades are
 * checked before unique-object telemetry, which then compares its trade completion events with
 * them row by row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RunHistory
{
    /// <summary>
    /// Holds only static methods, and their state lives in locals. Each validator stops at its
    /// first failing rule, so a record with several problems reports only the earliest check in
    /// source order. Codes for list entries end with the zero-based position, and sometimes a
    /// nested position, for example "NullTaxSlot:2" or "NullPactOfferOption:0:3", which lets
    /// callers find the bad row.
    /// </summary>
    internal static class RunHistoryValidation
    {
        /// <summary>
        /// Checks the header fields, the generation, the phase, the sequence numbers and the
        /// dispositions, then applies the cross-field rules that tie phase to currentRevision,
        /// progress disposition, retirement disposition and completed-file identity. The revision
        /// floors are 0 exactly for Preparing, at least 1 for Active, at least 2 for Finalized,
        /// Published and Applied, and for Retired a floor or ceiling that depends on
        /// retirementDisposition. Returns null when every rule holds.
        /// </summary>
        internal static string ValidateLifecycle(RunLifecycleV1 value)
        {
            if (value == null)
            {
                return "NullLifecycle";
            }
            // The type tag is compared ordinally, so a value that differs only in letter case is
            // rejected.
            if (!string.Equals(value.fileType,
                "LazyWitchFactory.RunLifecycle", StringComparison.Ordinal))
            {
                return "UnexpectedFileType";
            }
            if (value.schemaVersion != 1)
            {
                return "UnexpectedSchemaVersion";
            }
            // Journal revisions are counted from 1, so 0 or a negative value means the entry was
            // never written properly.
            if (value.journalRevision < 1)
            {
                return "InvalidJournalRevision";
            }

            // Uses the same generation rules as ValidateRun, so a lifecycle entry and its run
            // record are held to one definition of a valid generation.
            string generationError = ValidateGeneration(
                value.runHistoryGeneration);
            if (generationError != null)
            {
                return generationError;
            }
            // The phase must be one of the six names known to IsLifecyclePhase before any
            // phase-specific rule runs, so the later string comparisons only ever see known
            // phases.
            if (!IsLifecyclePhase(value.phase))
            {
                return "InvalidLifecyclePhase";
            }
            // Any format Guid.TryParse accepts is allowed here. The exact spelling only matters
            // for Published and later phases, where IsValidCompletedIdentity rebuilds the file
            // name from the parsed value.
            if (!Guid.TryParse(value.runId, out _))
            {
                return "InvalidRunId";
            }
            if (value.localSequenceNumber < 1)
            {
                return "InvalidLocalSequenceNumber";
            }
            if (value.currentRevision < 0)
            {
                return "InvalidCurrentRevision";
            }
            // retiredThroughSequence is a high-water mark that must lie between 0 and
            // localSequenceNumber. For example, with localSequenceNumber 5, values 0 through 5
            // pass this check. The next two checks then require exactly 5 when the phase is
            // Retired and at most 4 for any other phase.
            if (value.retiredThroughSequence < 0 ||
                value.retiredThroughSequence > value.localSequenceNumber)
            {
                return "InvalidRetiredThroughSequence";
            }
            if (value.phase == "Retired" &&
                value.retiredThroughSequence < value.localSequenceNumber)
            {
                return "RetiredSequenceMissingFromHighWater";
            }
            if (value.phase != "Retired" &&
                value.retiredThroughSequence >= value.localSequenceNumber)
            {
                return "CurrentSequenceAlreadyRetired";
            }
            // Both dispositions are checked against their fixed sets before the phase rules below
            // compare them by name.
            if (!IsProgressDisposition(value.progressDisposition))
            {
                return "InvalidProgressDisposition";
            }
            if (!IsRetirementDisposition(value.retirementDisposition))
            {
                return "InvalidRetirementDisposition";
            }
            // A Preparing entry has not written any run revision yet, so its currentRevision must
            // be exactly 0.
            if (value.phase == "Preparing" &&
                value.currentRevision != 0)
            {
                return "PreparingHasCurrentRevision";
            }
            if (value.phase == "Active" &&
                value.currentRevision < 1)
            {
                return "ActiveMissingCurrentRevision";
            }
            // Finalized, Published and Applied entries need at least two revisions, the same floor
            // ValidateRun sets for a run record whose status is Finalized.
            if ((value.phase == "Finalized" ||
                 value.phase == "Published" ||
                 value.phase == "Applied") &&
                value.currentRevision < 2)
            {
                return "CompletedPhaseMissingFinalRevision";
            }
            // The three Retired dispositions set different revision limits. A normal retirement
            // needs at least 2, a corrupt one at least 1, and a retirement without start at most
            // 1. For example, a WithoutStart entry with currentRevision 2 fails the third check.
            if (value.phase == "Retired" &&
                value.retirementDisposition == "Normal" &&
                value.currentRevision < 2)
            {
                return "CompletedRetirementMissingFinalRevision";
            }
            if (value.phase == "Retired" &&
                value.retirementDisposition == "UnrecoverableCorrupt" &&
                value.currentRevision < 1)
            {
                return "CorruptRetirementMissingActiveRevision";
            }
            if (value.phase == "Retired" &&
                value.retirementDisposition == "WithoutStart" &&
                value.currentRevision > 1)
            {
                return "WithoutStartHasAdvancedRevision";
            }

            // Progress stays Pending through Published. Because the phase was already limited to
            // six names, completedProgressPhase covers exactly Applied and Retired, which must
            // carry Counted or NotEligible instead.
            bool beforeTerminalProgress =
                value.phase == "Preparing" ||
                value.phase == "Active" ||
                value.phase == "Finalized" ||
                value.phase == "Published";
            bool completedProgressPhase = !beforeTerminalProgress;
            if (beforeTerminalProgress &&
                value.progressDisposition != "Pending")
            {
                return "PendingPhaseHasCompletedProgressDisposition";
            }
            if (completedProgressPhase &&
                value.progressDisposition == "Pending")
            {
                return "CompletedPhaseHasPendingProgressDisposition";
            }
            // Normal acts as the default retirement disposition. Any other value is only allowed
            // once the entry is Retired.
            if (value.phase != "Retired" &&
                value.retirementDisposition != "Normal")
            {
                return "NonRetiredPhaseHasRetirementDisposition";
            }
            // Any non-blank file name or hash counts as evidence here, even a malformed one, so a
            // phase that must not have an identity rejects partial values too.
            bool completedIdentityEvidence =
                !string.IsNullOrWhiteSpace(value.completedFileName) ||
                !string.IsNullOrWhiteSpace(value.completedSha256);
            // The completed file identity may appear only from Published onward.
            if ((value.phase == "Preparing" ||
                 value.phase == "Active" ||
                 value.phase == "Finalized") &&
                completedIdentityEvidence)
            {
                return "CompletedIdentityBeforePublished";
            }
            // Published, Applied and normally Retired entries need a well-formed identity: the
            // rebuilt file name and a 64-digit hex hash.
            if ((value.phase == "Published" ||
                 value.phase == "Applied" ||
                 (value.phase == "Retired" &&
                  value.retirementDisposition == "Normal")) &&
                !IsValidCompletedIdentity(value))
            {
                return "InvalidCompletedIdentity";
            }
            // Retirements that never published, WithoutStart and UnrecoverableCorrupt, must carry
            // no completed identity and must be marked NotEligible, so they never count toward
            // progress.
            if (value.phase == "Retired" &&
                (value.retirementDisposition == "WithoutStart" ||
                value.retirementDisposition == "UnrecoverableCorrupt") &&
                completedIdentityEvidence)
            {
                return "UnpublishedRetirementHasCompletedIdentity";
            }
            if (value.phase == "Retired" &&
                (value.retirementDisposition == "WithoutStart" ||
                value.retirementDisposition == "UnrecoverableCorrupt") &&
                value.progressDisposition != "NotEligible")
            {
                return "UncountedRetirementIsEligible";
            }
            return null;
        }

        /// <summary>
        /// This overload leaves allowLegacySpecialMissionTaxSnapshot false, so an empty tax list
        /// for a SpecialMission run on Inferno difficulty is rejected.
        /// </summary>
        internal static string ValidateRun(RunRecordV1 value)
        {
            return ValidateRun(value, false);
        }

        /// <summary>
        /// Checks the header, timestamps and status first, then game mode and difficulty, then each
        /// history section in a fixed order: repayment milestones, V2/V3 perks and leases, taxes,
        /// pact history, V3 pact telemetry, completed trades, V4 unique-object telemetry and the
        /// stats snapshot. The milestones come first because the lease, pact, trade and
        /// unique-object checks measure their repayment counts against them.
        /// </summary>
        internal static string ValidateRun(
            RunRecordV1 value,
            bool allowLegacySpecialMissionTaxSnapshot)
        {
            if (value == null)
            {
                return "NullRun";
            }
            if (!string.Equals(value.fileType,
                "LazyWitchFactory.Run", StringComparison.Ordinal))
            {
                return "UnexpectedFileType";
            }
            // Four schema versions are accepted. Each one is then tied to exactly one record
            // class.
            if (value.schemaVersion != 1 &&
                value.schemaVersion != 2 &&
                value.schemaVersion != 3 &&
                value.schemaVersion != 4)
            {
                return "UnexpectedSchemaVersion";
            }
            // GetType compares the exact runtime type, so a record built as one version class but
            // labelled with another version number fails, and version-specific fields are only
            // read from the class that declares them.
            if (value.schemaVersion == 1 &&
                value.GetType() != typeof(RunRecordV1))
            {
                return "RunV1ContractTypeMismatch";
            }
            if (value.schemaVersion == 2 &&
                value.GetType() != typeof(RunRecordV2))
            {
                return "RunV2ContractTypeMismatch";
            }
            if (value.schemaVersion == 3 &&
                value.GetType() != typeof(RunRecordV3))
            {
                return "RunV3ContractTypeMismatch";
            }
            if (value.schemaVersion == 4 &&
                value.GetType() != typeof(RunRecordV4))
            {
                return "RunV4ContractTypeMismatch";
            }
            if (!Guid.TryParse(value.runId, out _))
            {
                return "InvalidRunId";
            }
            if (value.localSequenceNumber < 1)
            {
                return "InvalidLocalSequenceNumber";
            }
            string generationError = ValidateGeneration(
                value.runHistoryGeneration);
            if (generationError != null)
            {
                return generationError;
            }
            if (value.revision < 1)
            {
                return "InvalidRunRevision";
            }
            if (string.IsNullOrWhiteSpace(value.writerAppVersion))
            {
                return "MissingWriterAppVersion";
            }
            if (string.IsNullOrWhiteSpace(value.buildVariant))
            {
                return "MissingBuildVariant";
            }
            // Both timestamps go through TryParseUtc, so they must use the round-trip "O" pattern.
            // Their parsed values are reused for ordering checks here and in ValidateFinalizedRun.
            if (!TryParseUtc(value.startedAtUtc, out DateTimeOffset startedAt))
            {
                return "InvalidStartedAtUtc";
            }
            if (!TryParseUtc(value.lastCheckpointAtUtc,
                    out DateTimeOffset lastCheckpointAt))
            {
                return "InvalidLastCheckpointAtUtc";
            }
            if (lastCheckpointAt < startedAt)
            {
                return "CheckpointBeforeStart";
            }
            // elapsedGameplaySeconds must be finite and non-negative because it is the upper bound
            // for every timed entry checked later, such as milestone completions, lease executions
            // and object spawns.
            if (value.elapsedGameplaySeconds < 0.0 ||
                double.IsNaN(value.elapsedGameplaySeconds) ||
                double.IsInfinity(value.elapsedGameplaySeconds))
            {
                return "InvalidElapsedGameplaySeconds";
            }
            if (value.snapshotCompleteness != "Final" &&
                value.snapshotCompleteness != "LastCheckpointOnly")
            {
                return "InvalidSnapshotCompleteness";
            }
            if (value.status != "InProgress" &&
                value.status != "Finalized")
            {
                return "InvalidRunStatus";
            }
            // A Finalized run has been rewritten at least once after its first checkpoint, so its
            // revision must be 2 or more.
            if (value.status == "Finalized" &&
                value.revision < 2)
            {
                return "FinalizedRunRevisionNotAdvanced";
            }
            if (value.result != "Defeat" &&
                value.result != "Victory")
            {
                return "InvalidRunResult";
            }
            // An in-progress record can only look like an unfinished defeat. The result must be
            // Defeat, the end reason Unfinalized, the snapshot LastCheckpointOnly, and all three
            // end-of-run timestamps must be null.
            if (value.status == "InProgress")
            {
                if (value.result != "Defeat" ||
                    value.endReason != "Unfinalized" ||
                    value.snapshotCompleteness != "LastCheckpointOnly" ||
                    value.endedAtUtc != null ||
                    value.finalizedAtUtc != null ||
                    value.recoveryDetectedAtUtc != null)
                {
                    return "InvalidInProgressCombination";
                }
            }
            // The timeline and end-reason rules for finished runs live in ValidateFinalizedRun,
            // which is given the already parsed start and checkpoint times.
            if (value.status == "Finalized")
            {
                string finalizationError = ValidateFinalizedRun(
                    value, startedAt, lastCheckpointAt);
                if (finalizationError != null)
                {
                    return finalizationError;
                }
            }
            // TryParseDefinedEnumId only accepts the exact enum name, and TutorialGame runs are
            // not accepted in run history.
            if (!TryParseDefinedEnumId(value.gameModeId,
                    out GameState.GameMode gameMode) ||
                gameMode == GameState.GameMode.TutorialGame)
            {
                return "InvalidGameModeId";
            }
            if (!TryParseDefinedEnumId(value.difficultyId,
                    out GameState.Difficulty difficulty))
            {
                return "InvalidDifficultyId";
            }
            // A special mission id must be present with a real mission, not Undefined or Num,
            // exactly when the mode is SpecialMission. Every other mode must leave the field null.
            if (gameMode == GameState.GameMode.SpecialMission)
            {
                if (!TryParseDefinedEnumId(value.specialMissionId,
                        out GameRule.SpecialMission.MissionType missionType) ||
                    missionType
                        == GameRule.SpecialMission.MissionType.Undefined
                    || missionType == GameRule.SpecialMission.MissionType.Num)
                {
                    return "InvalidSpecialMissionId";
                }
            }
            else if (value.specialMissionId != null)
            {
                return "UnexpectedSpecialMissionId";
            }
            // A run may count for statistics only if buildVariant is exactly "Common", the
            // difficulty's integer value is at least 10, and attemptNumberAtStart is present. For
            // example, a Common build with difficulty value 9 fails here even if the attempt
            // number is set.
            if (value.countsForStatistics &&
                (!string.Equals(value.buildVariant,
                     "Common",
                     StringComparison.Ordinal) ||
                 (int)difficulty < 10 ||
                 value.attemptNumberAtStart == null))
            {
                return "InvalidStatisticsEligibility";
            }
            // When present, the attempt number must be 1 or more, whether or not the run counts
            // for statistics.
            if (value.attemptNumberAtStart.HasValue &&
                value.attemptNumberAtStart.Value < 1)
            {
                return "InvalidAttemptNumberAtStart";
            }
            if (value.patronIds == null)
            {
                return "MissingPatronIds";
            }
            foreach (string patronId in value.patronIds)
            {
                if (string.IsNullOrWhiteSpace(patronId))
                {
                    return "InvalidPatronId";
                }
            }
            // The milestone list must exist even if it is empty, because the later sections index
            // into it to check repayment counts.
            if (value.repaymentMilestones == null)
            {
                return "MissingRepaymentMilestones";
            }
            string repaymentError = ValidateRepaymentMilestones(
                value.repaymentMilestones,
                value.elapsedGameplaySeconds);
            if (repaymentError != null)
            {
                return repaymentError;
            }
            // Version 2 and version 3 records both carry active perks and lease history, checked
            // by the same helpers. Version 1 records skip these checks.
            if (value is RunRecordV2 currentV2EconomyRun)
            {
                string activeRuleError = ValidateActivePerkIds(
                    currentV2EconomyRun.activePerkIdsAtStart);
                if (activeRuleError != null)
                {
                    return activeRuleError;
                }
                string leaseError = ValidateLeaseHistory(
                    currentV2EconomyRun.leaseHistory,
                    value.repaymentMilestones,
                    value.elapsedGameplaySeconds);
                if (leaseError != null)
                {
                    return leaseError;
                }
            }
            else if (value is RunRecordV3 currentV3EconomyRun)
            {
                string activeRuleError = ValidateActivePerkIds(
                    currentV3EconomyRun.activePerkIdsAtStart);
                if (activeRuleError != null)
                {
                    return activeRuleError;
                }
                string leaseError = ValidateLeaseHistory(
                    currentV3EconomyRun.leaseHistory,
                    value.repaymentMilestones,
                    value.elapsedGameplaySeconds);
                if (leaseError != null)
                {
                    return leaseError;
                }
            }
            // Tax slots depend on the parsed game mode and difficulty, which is why they are
            // checked only after those two ids.
            if (value.taxSlots == null)
            {
                return "MissingTaxSlots";
            }
            string taxError = ValidateTaxSlots(
                value.taxSlots, value.elapsedGameplaySeconds, gameMode,
                difficulty, allowLegacySpecialMissionTaxSnapshot);
            if (taxError != null)
            {
                return taxError;
            }
            if (value.pactHistory == null)
            {
                return "MissingPactHistory";
            }
            string pactError = ValidatePactHistory(
                value.pactHistory, value.repaymentMilestones,
                value.elapsedGameplaySeconds);
            if (pactError != null)
            {
                return pactError;
            }
            // Version 3 pact telemetry is checked against the pact history already validated
            // above. The milestone count is passed as the upper bound for offer repayment counts.
            if (value is RunRecordV3 currentV3PactRun)
            {
                string pactTelemetryError = ValidatePactTelemetry(
                    currentV3PactRun.pactAcquisitionContexts,
                    currentV3PactRun.pactOfferEvents,
                    value.pactHistory,
                    value.repaymentMilestones.Length);
                if (pactTelemetryError != null)
                {
                    return pactTelemetryError;
                }
            }
            // Completed trades are checked before unique-object telemetry, which compares its
            // trade completion events with this list.
            if (value.completedTrades == null)
            {
                return "MissingCompletedTrades";
            }
            string tradeError = ValidateCompletedTrades(
                value.completedTrades,
                value.repaymentMilestones,
                value.elapsedGameplaySeconds);
            if (tradeError != null)
            {
                return tradeError;
            }
            if (value is RunRecordV4 currentV4UniqueObjectRun)
            {
                string uniqueObjectError = ValidateUniqueObjectTelemetry(
                    currentV4UniqueObjectRun.uniqueObjectInstances,
                    currentV4UniqueObjectRun.uniqueObjectEvents,
                    value.completedTrades,
                    value.repaymentMilestones,
                    value.elapsedGameplaySeconds);
                if (uniqueObjectError != null)
                {
                    return uniqueObjectError;
                }
            }
            // A Final record needs a stats snapshot. A LastCheckpointOnly record may omit it, but
            // any snapshot that is present is fully checked.
            if (value.statsSnapshot == null &&
                value.snapshotCompleteness == "Final")
            {
                return "MissingFinalStatsSnapshot";
            }
            if (value.statsSnapshot != null)
            {
                string statsError = ValidateStatsSnapshot(
                    value.statsSnapshot);
                if (statsError != null)
                {
                    return statsError;
                }
                // The snapshot may not be taken later than the run's own elapsed time, and its
                // completeness label must match the record's.
                if (value.statsSnapshot.capturedAtElapsedGameplaySeconds
                    > value.elapsedGameplaySeconds)
                {
                    return "StatsCaptureAfterRunCheckpoint";
                }
                if (value.statsSnapshot.completeness !=
                    value.snapshotCompleteness)
                {
                    return "StatsCompletenessMismatch";
                }
            }
            return null;
        }

        /// <summary>
        /// Enforces the finished-run timeline: startedAt ≤ endedAt ≤ finalizedAt, lastCheckpointAt
        /// ≤ finalizedAt, and for interrupted runs lastCheckpointAt ≤ recoveryDetectedAt ≤
        /// finalizedAt. It then maps each end reason to the only result it allows. The start and
        /// checkpoint times come in already parsed from ValidateRun.
        /// </summary>
        private static string ValidateFinalizedRun(
            RunRecordV1 value,
            DateTimeOffset startedAt,
            DateTimeOffset lastCheckpointAt)
        {
            if (!TryParseUtc(value.finalizedAtUtc,
                    out DateTimeOffset finalizedAt))
            {
                return "InvalidFinalizedAtUtc";
            }
            if (finalizedAt < lastCheckpointAt)
            {
                return "FinalizedBeforeCheckpoint";
            }
            if (value.endReason == "Unfinalized")
            {
                return "FinalizedRunIsUnfinalized";
            }
            // endedAt keeps its default value when endedAtUtc is null, because it is only read
            // inside the non-null branch.
            DateTimeOffset endedAt = default;
            // endedAtUtc is optional only for Interrupted runs. Every other end reason must record
            // it, within the start-to-finalize window.
            if (value.endedAtUtc != null)
            {
                if (!TryParseUtc(value.endedAtUtc, out endedAt))
                {
                    return "InvalidEndedAtUtc";
                }
                if (endedAt < startedAt || endedAt > finalizedAt)
                {
                    return "EndedAtOutsideRunLifetime";
                }
            }
            else if (value.endReason != "Interrupted")
            {
                return "KnownEndReasonMissingEndedAtUtc";
            }
            // Interrupted runs must record when recovery noticed the interruption, and that time
            // must fall between the last checkpoint and finalization. A null or malformed value
            // fails TryParseUtc and is reported as missing. Any other end reason must leave
            // recoveryDetectedAtUtc null.
            if (value.endReason == "Interrupted")
            {
                if (!TryParseUtc(value.recoveryDetectedAtUtc,
                        out DateTimeOffset recoveryDetectedAt))
                {
                    return "InterruptedMissingRecoveryDetectedAtUtc";
                }
                if (recoveryDetectedAt < lastCheckpointAt ||
                    recoveryDetectedAt > finalizedAt)
                {
                    return "RecoveryDetectedAtOutsideRunLifetime";
                }
            }
            else if (value.recoveryDetectedAtUtc != null)
            {
                return "UnexpectedRecoveryDetectedAtUtc";
            }

            // Cleared requires Victory. The debug outcomes require their matching result and must
            // never count for statistics. The four defeat reasons require Defeat. Unfinalized was
            // already rejected above, so the default case only catches unknown strings.
            switch (value.endReason)
            {
                case "Cleared":
                    return value.result == "Victory"
                        ? null
                        : "ClearedRunIsNotVictory";
                case "DebugWin":
                    if (value.result != "Victory")
                    {
                        return "DebugWinIsNotVictory";
                    }
                    return value.countsForStatistics
                        ? "DebugWinCountsForStatistics"
                        : null;
                case "DebugLose":
                    if (value.result != "Defeat")
                    {
                        return "DebugLoseIsNotDefeat";
                    }
                    return value.countsForStatistics
                        ? "DebugLoseCountsForStatistics"
                        : null;
                case "DefeatTimeUp":
                case "ReturnedToTitle":
                case "ApplicationQuit":
                case "Interrupted":
                    return value.result == "Defeat"
                        ? null
                        : "DefeatReasonHasVictoryResult";
                default:
                    return "UnknownFinalizedEndReason";
            }
        }

        /// <summary>
        /// Each of the four collections must have no null entries, a non-blank key unique within
        /// the collection, and non-negative counts with the last-minute figure no larger than the
        /// total. For example, an item with producedTotal 5 and producedLastMinute 6 fails with
        /// "InvalidStatsItemCounts". This method is internal, so it can be called on a snapshot
        /// outside ValidateRun.
        /// </summary>
        internal static string ValidateStatsSnapshot(
            RunStatsSnapshotV1 value)
        {
            if (value == null)
            {
                return "NullStatsSnapshot";
            }
            if (value.schemaVersion != 1)
            {
                return "UnexpectedStatsSchemaVersion";
            }
            if (!IsFiniteNonNegative(value.capturedAtElapsedGameplaySeconds))
            {
                return "InvalidStatsCaptureTime";
            }
            if (value.completeness != "Final" &&
                value.completeness != "LastCheckpointOnly")
            {
                return "InvalidStatsCompleteness";
            }
            // All four collections must be present, even if empty, before any entry is read.
            if (value.items == null || value.resources == null ||
                value.cashFlows == null || value.craftConfiguration == null)
            {
                return "MissingStatsCollections";
            }

            // Item ids are compared ordinally, so ids that differ only in letter case count as
            // different items.
            var itemIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < value.items.Length; i++)
            {
                RunStatsItemV1 item = value.items[i];
                if (item == null)
                {
                    return $"NullStatsItem:{i}";
                }
                if (string.IsNullOrWhiteSpace(item.itemId))
                {
                    return $"InvalidStatsItemId:{i}";
                }
                if (!itemIds.Add(item.itemId))
                {
                    return $"DuplicateStatsItemId:{i}";
                }
                if (item.producedTotal < 0 || item.producedLastMinute < 0 ||
                    item.producedLastMinute > item.producedTotal ||
                    item.deliveredTotal < 0 || item.deliveredLastMinute < 0 ||
                    item.deliveredLastMinute > item.deliveredTotal ||
                    item.consumedTotal < 0 || item.consumedLastMinute < 0 ||
                    item.consumedLastMinute > item.consumedTotal)
                {
                    return $"InvalidStatsItemCounts:{i}";
                }
            }

            var resourceIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0;
                 i < value.resources.Length;
                 i++)
            {
                RunStatsResourceV1 resource = value.resources[i];
                if (resource == null)
                {
                    return $"NullStatsResource:{i}";
                }
                if (string.IsNullOrWhiteSpace(resource.tagId))
                {
                    return $"InvalidStatsResourceId:{i}";
                }
                if (!resourceIds.Add(resource.tagId))
                {
                    return $"DuplicateStatsResourceId:{i}";
                }
                if (resource.addedTotal < 0 || resource.addedLastMinute < 0 ||
                    resource.addedLastMinute > resource.addedTotal ||
                    resource.consumedTotal < 0 ||
                    resource.consumedLastMinute < 0 ||
                    resource.consumedLastMinute > resource.consumedTotal)
                {
                    return $"InvalidStatsResourceCounts:{i}";
                }
            }

            var cashFlowIssuers = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < value.cashFlows.Length; i++)
            {
                RunStatsCashFlowV1 cashFlow = value.cashFlows[i];
                if (cashFlow == null)
                {
                    return $"NullStatsCashFlow:{i}";
                }
                if (string.IsNullOrWhiteSpace(cashFlow.kind))
                {
                    return $"InvalidStatsCashFlowKind:{i}";
                }
                // sourceId may be null, but when it is present it must not be blank.
                if (cashFlow.sourceId != null &&
                    string.IsNullOrWhiteSpace(cashFlow.sourceId))
                {
                    return $"InvalidStatsCashFlowSourceId:{i}";
                }
                // The kind and the source id are joined with a NUL character so that the pair, not
                // either part alone, must be unique. For example, kind "A" with source "B" gives
                // "A\0B", and kind "A" with a null source gives "A\0", which are different keys.
                string cashFlowIssuer = cashFlow.kind + "\0" +
                    cashFlow.sourceId;
                if (!cashFlowIssuers.Add(cashFlowIssuer))
                {
                    return $"DuplicateStatsCashFlow:{i}";
                }
                if (cashFlow.totalAmount < 0 || cashFlow.lastMinuteAmount < 0 ||
                    cashFlow.lastMinuteAmount > cashFlow.totalAmount)
                {
                    return $"InvalidStatsCashFlowAmounts:{i}";
                }
                // sourceCumulativeCount is optional. Only a present value is checked to be
                // non-negative.
                if (cashFlow.recordCount < 0 ||
                    (cashFlow.sourceCumulativeCount.HasValue &&
                     cashFlow.sourceCumulativeCount.Value < 0))
                {
                    return $"InvalidStatsCashFlowCounts:{i}";
                }
            }

            var craft = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < value.craftConfiguration.Length; i++)
            {
                RunStatsCraftConfigurationV1 entry =
                    value.craftConfiguration[i];
                if (entry == null)
                {
                    return $"NullStatsCraftConfiguration:{i}";
                }
                if (string.IsNullOrWhiteSpace(entry.crafterKind))
                {
                    return $"InvalidStatsCrafterKind:{i}";
                }
                if (entry.recipeId != null &&
                    string.IsNullOrWhiteSpace(entry.recipeId))
                {
                    return $"InvalidStatsRecipeId:{i}";
                }
                // Uses the same NUL-joined key as cash flows, so each crafter kind may appear once
                // per recipe id, plus once with a null recipe id.
                string key = entry.crafterKind + "\0" + entry.recipeId;
                if (!craft.Add(key))
                {
                    return $"DuplicateStatsCraftConfiguration:{i}";
                }
                if (entry.activeCrafterCount < 0 ||
                    entry.unassignedCrafterCount < 0)
                {
                    return $"InvalidStatsCraftCounts:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Milestones must be numbered 1, 2, 3… in list order, with non-decreasing completion times
        /// no later than the run's elapsed time, and with a target count that is at least their own
        /// order and never falls. Nothing is required of an empty list.
        /// </summary>
        private static string ValidateRepaymentMilestones(
            IReadOnlyList<RunRepaymentMilestoneV1> values,
            double runElapsedGameplaySeconds)
        {
            var usedOrders = new HashSet<int>();
            double previousCompletedAt = 0.0;
            int previousTarget = 0;

            for (int i = 0; i < values.Count; i++)
            {
                RunRepaymentMilestoneV1 milestone = values[i];
                if (milestone == null)
                {
                    return $"NullRepaymentMilestone:{i}";
                }
                if (milestone.order < 1)
                {
                    return $"InvalidRepaymentOrder:{i}";
                }
                // The duplicate check runs before the sequence check, so orders [1, 1] report
                // "DuplicateRepaymentOrder:1" rather than a sequence error at position 1.
                if (!usedOrders.Add(milestone.order))
                {
                    return $"DuplicateRepaymentOrder:{milestone.order}";
                }
                if (milestone.order != i + 1)
                {
                    return $"NonSequentialRepaymentOrder:{i}";
                }
                if (milestone.requirementType != "Item" &&
                    milestone.requirementType != "Tag")
                {
                    return $"InvalidRepaymentRequirementType:{i}";
                }
                if (string.IsNullOrWhiteSpace(
                    milestone.requirementId))
                {
                    return $"InvalidRepaymentRequirementId:{i}";
                }
                if (milestone.requiredCount < 1)
                {
                    return $"InvalidRepaymentRequiredCount:{i}";
                }
                if (!IsFiniteNonNegative(
                    milestone.completedAtElapsedGameplaySeconds))
                {
                    return $"InvalidRepaymentCompletionTime:{i}";
                }
                if (milestone.completedAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"RepaymentCompletionAfterRunCheckpoint:{i}";
                }
                // Equal completion times are allowed, so two milestones finished in the same
                // moment stay valid. Only a strictly earlier time fails.
                if (i > 0 && milestone.completedAtElapsedGameplaySeconds
                    < previousCompletedAt)
                {
                    return $"RepaymentCompletionTimeRegressed:{i}";
                }
                previousCompletedAt =
                    milestone.completedAtElapsedGameplaySeconds;
                // After completing milestone n, at least n repayments must be targeted. For
                // example, order 3 with target 2 fails, and a target of 4 followed by a later
                // target of 3 fails the regression check below.
                if (milestone.targetRepaymentCountAfterCompletion
                    < milestone.order)
                {
                    return $"TargetRepaymentCountBelowCompleted:{i}";
                }
                if (i > 0 && milestone
                    .targetRepaymentCountAfterCompletion
                    < previousTarget)
                {
                    return $"TargetRepaymentCountRegressed:{i}";
                }
                previousTarget =
                    milestone.targetRepaymentCountAfterCompletion;
            }
            return null;
        }

        /// <summary>
        /// Tax slots exist only when the difficulty is Inferno and the game mode is a tax mode.
        /// Otherwise the list must be empty. When slots exist there must be exactly three, stored
        /// in slot-index order, each with a unique effect id and a consistent activation state.
        /// </summary>
        private static string ValidateTaxSlots(
            IReadOnlyList<RunTaxSlotV1> values,
            double runElapsedGameplaySeconds,
            GameState.GameMode gameMode,
            GameState.Difficulty difficulty,
            bool allowLegacySpecialMissionTaxSnapshot)
        {
            bool taxRunConditionsExist =
                GameState.DifficultyRules.IsInferno(difficulty) &&
                Tax.TaxUnlockPolicy.IsTaxGameMode(gameMode);
            if (!taxRunConditionsExist)
            {
                if (values.Count != 0)
                {
                    return "UnexpectedTaxSlotsForRunConditions";
                }
                return null;
            }
            // Only callers that pass allowLegacySpecialMissionTaxSnapshot may accept an empty tax
            // list for a SpecialMission run that otherwise needs three slots.
            if (allowLegacySpecialMissionTaxSnapshot &&
                gameMode == GameState.GameMode.SpecialMission &&
                values.Count == 0)
            {
                return null;
            }

            if (values.Count != 3)
            {
                return "InvalidTaxSlotCount";
            }
            var usedIndexes = new HashSet<int>();
            var effectIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < values.Count; i++)
            {
                RunTaxSlotV1 slot = values[i];
                if (slot == null)
                {
                    return $"NullTaxSlot:{i}";
                }
                if (!Tax.TaxSlotConstants.IsValidSlotIndex(
                    slot.slotIndex))
                {
                    return $"InvalidTaxSlotIndex:{i}";
                }
                // Slot index must equal the list position, so the only accepted layout is slots 0,
                // 1, 2 in that order. A repeated index is reported as a duplicate before the order
                // check runs.
                if (!usedIndexes.Add(slot.slotIndex))
                {
                    return $"DuplicateTaxSlotIndex:{slot.slotIndex}";
                }
                if (slot.slotIndex != i)
                {
                    return $"NonCanonicalTaxSlotOrder:{i}";
                }
                if (string.IsNullOrWhiteSpace(slot.effectId))
                {
                    return $"InvalidTaxEffectId:{i}";
                }
                if (!effectIds.Add(slot.effectId))
                {
                    return $"DuplicateTaxEffectId:{i}";
                }
                // An activation time is optional, but when present it must be finite, non-negative
                // and no later than the run's elapsed time.
                if (slot.activatedAtElapsedGameplaySeconds != null)
                {
                    if (!IsFiniteNonNegative(
                        slot.activatedAtElapsedGameplaySeconds.Value))
                    {
                        return $"InvalidTaxActivationTime:{i}";
                    }
                    if (slot.activatedAtElapsedGameplaySeconds.Value
                        > runElapsedGameplaySeconds)
                    {
                        return $"TaxActivationAfterRunCheckpoint:{i}";
                    }
                }
                // wasApplied must be true exactly when an activation time exists, and an applied
                // slot must also record configuredEnabledAtActivation. For example, wasApplied
                // true with a null activation time fails, and so does wasApplied false with a time
                // of 12.5.
                if (slot.wasApplied !=
                        (slot.activatedAtElapsedGameplaySeconds != null) ||
                    (slot.wasApplied &&
                     slot.configuredEnabledAtActivation == null))
                {
                    return $"InvalidTaxApplicationCombination:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Perk ids must be non-blank, unique and in strictly ascending ordinal order, so each set
        /// of perks has exactly one stored form. For example, ["b", "a"] fails at position 1 with
        /// "NonCanonicalActivePerkOrder", and ["a", "a"] fails as a duplicate before the order
        /// check.
        /// </summary>
        private static string ValidateActivePerkIds(
            IReadOnlyList<string> values)
        {
            if (values == null)
            {
                return "MissingActivePerkIdsAtStart";
            }

            var usedIds = new HashSet<string>(StringComparer.Ordinal);
            string previousId = null;
            for (int i = 0; i < values.Count; i++)
            {
                string id = values[i];
                if (string.IsNullOrWhiteSpace(id))
                {
                    return $"InvalidActivePerkId:{i}";
                }
                if (!usedIds.Add(id))
                {
                    return $"DuplicateActivePerkId:{i}";
                }
                if (i > 0 && string.CompareOrdinal(previousId, id) >= 0)
                {
                    return $"NonCanonicalActivePerkOrder:{i}";
                }
                previousId = id;
            }
            return null;
        }

        /// <summary>
        /// Leases must be numbered 1, 2, 3… in list order, have defined ids, happen no later than
        /// the run's elapsed time, and have non-decreasing times and repayment counts. Each entry's
        /// repayment count must also agree with the milestone timeline at its execution time.
        /// </summary>
        private static string ValidateLeaseHistory(
            IReadOnlyList<RunLeaseHistoryEntryV2> values,
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones,
            double runElapsedGameplaySeconds)
        {
            if (values == null)
            {
                return "MissingLeaseHistory";
            }

            double previousExecutedAt = 0.0;
            int previousRepaymentCount = 0;
            for (int i = 0; i < values.Count; i++)
            {
                RunLeaseHistoryEntryV2 entry = values[i];
                if (entry == null)
                {
                    return $"NullLeaseHistoryEntry:{i}";
                }
                // Lease ids must be known to Lease.LeaseIDs.IsDefined, unlike pact and trade ids,
                // which only need to be non-blank.
                if (!Lease.LeaseIDs.IsDefined(entry.leaseId))
                {
                    return $"InvalidLeaseHistoryId:{i}";
                }
                if (entry.executionOrder != i + 1)
                {
                    return $"NonSequentialLeaseExecutionOrder:{i}";
                }
                if (entry.executedAfterRepaymentCount < 0)
                {
                    return $"InvalidLeaseRepaymentCount:{i}";
                }
                if (!IsFiniteNonNegative(
                    entry.executedAtElapsedGameplaySeconds))
                {
                    return $"InvalidLeaseExecutionTime:{i}";
                }
                if (entry.executedAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"LeaseExecutionAfterRunCheckpoint:{i}";
                }
                // Each lease must raise the target progress by at least 1.
                if (entry.targetProgressIncrease < 1)
                {
                    return $"InvalidLeaseProgressIncrease:{i}";
                }
                if (i > 0 &&
                    entry.executedAtElapsedGameplaySeconds
                        < previousExecutedAt)
                {
                    return $"LeaseExecutionTimeRegressed:{i}";
                }
                previousExecutedAt =
                    entry.executedAtElapsedGameplaySeconds;
                if (i > 0 &&
                    entry.executedAfterRepaymentCount
                        < previousRepaymentCount)
                {
                    return $"LeaseRepaymentCountRegressed:{i}";
                }
                previousRepaymentCount = entry.executedAfterRepaymentCount;
                // The recorded repayment count must fit the milestone timeline at the execution
                // time. See IsRepaymentCountConsistentAt for how ties at a milestone's completion
                // time are handled.
                if (!IsRepaymentCountConsistentAt(repaymentMilestones,
                    entry.executedAfterRepaymentCount,
                    entry.executedAtElapsedGameplaySeconds))
                {
                    return $"LeaseRepaymentCountMismatch:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Pacts must have non-blank ids, be numbered 1, 2, 3… in list order, and have
        /// non-decreasing acquisition times and repayment counts. Each entry's repayment count must
        /// match the milestone timeline at its acquisition time.
        /// </summary>
        private static string ValidatePactHistory(
            IReadOnlyList<RunPactHistoryEntryV1> values,
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones,
            double runElapsedGameplaySeconds)
        {
            var usedOrders = new HashSet<int>();
            double previousAcquiredAt = 0.0;
            int previousRepaymentCount = 0;
            for (int i = 0; i < values.Count; i++)
            {
                RunPactHistoryEntryV1 entry = values[i];
                if (entry == null)
                {
                    return $"NullPactHistoryEntry:{i}";
                }
                if (string.IsNullOrWhiteSpace(entry.pactId))
                {
                    return $"InvalidPactHistoryId:{i}";
                }
                if (entry.acquisitionOrder < 1)
                {
                    return $"InvalidPactAcquisitionOrder:{i}";
                }
                // Duplicate orders are reported with the repeated order value, not the list
                // position, the same way repayment milestones and trades report them.
                if (!usedOrders.Add(entry.acquisitionOrder))
                {
                    return $"DuplicatePactAcquisitionOrder:" +
                        $"{entry.acquisitionOrder}";
                }
                if (entry.acquisitionOrder != i + 1)
                {
                    return $"NonSequentialPactAcquisitionOrder:{i}";
                }
                if (entry.acquiredAfterRepaymentCount < 0)
                {
                    return $"InvalidPactRepaymentCount:{i}";
                }
                if (!IsFiniteNonNegative(
                    entry.acquiredAtElapsedGameplaySeconds))
                {
                    return $"InvalidPactAcquisitionTime:{i}";
                }
                if (entry.acquiredAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"PactAcquisitionAfterRunCheckpoint:{i}";
                }
                if (i > 0 &&
                    entry.acquiredAtElapsedGameplaySeconds
                        < previousAcquiredAt)
                {
                    return $"PactAcquisitionTimeRegressed:{i}";
                }
                previousAcquiredAt =
                    entry.acquiredAtElapsedGameplaySeconds;
                if (i > 0 &&
                    entry.acquiredAfterRepaymentCount
                        < previousRepaymentCount)
                {
                    return $"PactRepaymentCountRegressed:{i}";
                }
                previousRepaymentCount = entry.acquiredAfterRepaymentCount;
                if (!IsRepaymentCountConsistentAt(repaymentMilestones,
                    entry.acquiredAfterRepaymentCount,
                    entry.acquiredAtElapsedGameplaySeconds))
                {
                    return $"PactRepaymentCountMismatch:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// First checks each offer event on its own and records every Picked or Skipped event by
        /// the acquisition order it produced. Then it walks the acquisition contexts, one per
        /// pactHistory entry by position, and checks that each main-pool context points at a
        /// recorded event whose selected option has the same pact id, repayment count and option
        /// kind as the matching history entry.
        /// </summary>
        private static string ValidatePactTelemetry(
            IReadOnlyList<RunPactAcquisitionContextV3> acquisitionContexts,
            IReadOnlyList<RunPactOfferEventV3> offerEvents,
            IReadOnlyList<RunPactHistoryEntryV1> pactHistory,
            int repaymentCount)
        {
            if (acquisitionContexts == null)
            {
                return "MissingPactAcquisitionContexts";
            }
            if (offerEvents == null)
            {
                return "MissingPactOfferEvents";
            }
            // Context i describes pactHistory[i], so the two lists must have the same length.
            if (acquisitionContexts.Count != pactHistory.Count)
            {
                return "PactAcquisitionContextCountMismatch";
            }
            // Events are capped at 256. Each event allows 1 to 16 options and up to 16 grant
            // results, and each option allows up to 16 offered bonuses.
            if (offerEvents.Count > 256)
            {
                return "TooManyPactOfferEvents";
            }

            // Maps an acquisition order to the Picked or Skipped event that produced it. The
            // second loop reads it to find the offer behind each main-pool acquisition.
            var selectedEventsByOrder =
                new Dictionary<int, RunPactOfferEventV3>();
            int previousOfferedRepaymentCount = 0;
            for (int i = 0; i < offerEvents.Count; i++)
            {
                RunPactOfferEventV3 offerEvent = offerEvents[i];
                if (offerEvent == null)
                {
                    return $"NullPactOfferEvent:{i}";
                }
                if (offerEvent.offerOrder != i + 1)
                {
                    return $"NonSequentialPactOfferOrder:{i}";
                }
                // Offers have no timestamp, so the repayment count is only bounded by the
                // milestone count and required never to fall, instead of going through
                // IsRepaymentCountConsistentAt.
                if (offerEvent.offeredAfterRepaymentCount < 0 ||
                    offerEvent.offeredAfterRepaymentCount > repaymentCount)
                {
                    return $"InvalidPactOfferRepaymentCount:{i}";
                }
                if (i > 0 && offerEvent.offeredAfterRepaymentCount <
                    previousOfferedRepaymentCount)
                {
                    return $"PactOfferRepaymentCountRegressed:{i}";
                }
                previousOfferedRepaymentCount =
                    offerEvent.offeredAfterRepaymentCount;
                if (offerEvent.options == null ||
                    offerEvent.options.Length < 1 ||
                    offerEvent.options.Length > 16)
                {
                    return $"InvalidPactOfferOptions:{i}";
                }
                if (offerEvent.bonusGrantResults == null ||
                    offerEvent.bonusGrantResults.Length > 16)
                {
                    return $"InvalidPactBonusGrantResults:{i}";
                }

                // At most one Always option is allowed, and it must be the last option. Any other
                // option must be Rolled.
                int alwaysOptionCount = 0;
                for (int optionIndex = 0;
                     optionIndex < offerEvent.options.Length;
                     optionIndex++)
                {
                    RunPactOfferOptionV3 option =
                        offerEvent.options[optionIndex];
                    if (option == null)
                    {
                        return $"NullPactOfferOption:{i}:{optionIndex}";
                    }
                    if (string.IsNullOrWhiteSpace(option.pactId))
                    {
                        return $"InvalidPactOfferOptionId:{i}:{optionIndex}";
                    }
                    if (option.optionType == "Always")
                    {
                        alwaysOptionCount++;
                        if (optionIndex != offerEvent.options.Length - 1)
                        {
                            return $"NonTerminalAlwaysPactOfferOption:" +
                                $"{i}:{optionIndex}";
                        }
                    }
                    else if (option.optionType != "Rolled")
                    {
                        return $"InvalidPactOfferOptionType:{i}:{optionIndex}";
                    }
                    if (alwaysOptionCount > 1)
                    {
                        return $"MultipleAlwaysPactOfferOptions:{i}";
                    }
                    if (option.offeredBonuses == null ||
                        option.offeredBonuses.Length > 16)
                    {
                        return $"InvalidPactOfferedBonuses:{i}:{optionIndex}";
                    }
                    // An Always option offers no bonuses. Every option's bonuses are then checked
                    // for valid keys and canonical order, which later lets
                    // ValidateBonusGrantResults build its lookup without checking the keys again.
                    if (option.optionType == "Always" &&
                        option.offeredBonuses.Length != 0)
                    {
                        return $"AlwaysPactHasOfferedBonus:{i}:{optionIndex}";
                    }
                    string bonusError = ValidateOfferedBonuses(
                        option.offeredBonuses, $"{i}:{optionIndex}");
                    if (bonusError != null)
                    {
                        return bonusError;
                    }
                }

                // Picked and Skipped events must name a selected option in range and a unique
                // acquisition order between 1 and the pact history count. Rerolled and
                // UnresolvedAtRunEnd events must name neither and have no grant results. Any other
                // resolution string is rejected.
                if (offerEvent.resolution == "Picked" ||
                    offerEvent.resolution == "Skipped")
                {
                    if (offerEvent.selectedOptionIndex == null ||
                        offerEvent.selectedOptionIndex.Value < 0 ||
                        offerEvent.selectedOptionIndex.Value
                            >= offerEvent.options.Length)
                    {
                        return $"InvalidSelectedPactOfferOption:{i}";
                    }
                    // The acquisition order must point into pactHistory, and no two resolved
                    // events may claim the same acquisition order.
                    if (offerEvent.acquisitionOrder == null ||
                        offerEvent.acquisitionOrder.Value < 1 ||
                        offerEvent.acquisitionOrder.Value >
                            pactHistory.Count)
                    {
                        return $"InvalidPactOfferAcquisitionOrder:{i}";
                    }
                    if (!selectedEventsByOrder.TryAdd(
                        offerEvent.acquisitionOrder.Value, offerEvent))
                    {
                        return $"DuplicatePactOfferAcquisitionOrder:{i}";
                    }

                    RunPactOfferOptionV3 selectedOption =
                        offerEvent.options[
                            offerEvent.selectedOptionIndex.Value];
                    // A skip must select the Always option with pact id "SkipChoosePact" and grant
                    // nothing. A pick must not select that pact.
                    if (offerEvent.resolution == "Skipped")
                    {
                        if (selectedOption.optionType != "Always" ||
                            !string.Equals(
                                selectedOption.pactId,
                                "SkipChoosePact",
                                StringComparison.Ordinal))
                        {
                            return $"InvalidSkippedPactOfferSelection:{i}";
                        }
                        if (offerEvent.bonusGrantResults.Length != 0)
                        {
                            return $"SkippedPactOfferHasGrantResults:{i}";
                        }
                    }
                    else if (string.Equals(
                        selectedOption.pactId,
                        "SkipChoosePact",
                        StringComparison.Ordinal))
                    {
                        return $"PickedPactOfferSelectedSkip:{i}";
                    }

                    // Grants are checked against the bonuses offered by the selected option. For a
                    // Skipped event the selected option is an Always option with zero bonuses and
                    // the grant list is already empty, so both counts are 0 and the check passes.
                    string grantError = ValidateBonusGrantResults(
                        offerEvent.bonusGrantResults,
                        selectedOption.offeredBonuses, i);
                    if (grantError != null)
                    {
                        return grantError;
                    }
                }
                else if (offerEvent.resolution == "Rerolled" ||
                         offerEvent.resolution == "UnresolvedAtRunEnd")
                {
                    if (offerEvent.selectedOptionIndex != null ||
                        offerEvent.acquisitionOrder != null)
                    {
                        return $"UnselectedPactOfferHasSelection:{i}";
                    }
                    if (offerEvent.bonusGrantResults.Length != 0)
                    {
                        return $"UnselectedPactOfferHasGrantResults:{i}";
                    }
                }
                else
                {
                    return $"InvalidPactOfferResolution:{i}";
                }
            }

            // Each context's acquisitionOrder must equal its position plus one, which lines it up
            // with pactHistory and with the keys in selectedEventsByOrder.
            for (int i = 0; i < acquisitionContexts.Count; i++)
            {
                RunPactAcquisitionContextV3 context =
                    acquisitionContexts[i];
                if (context == null)
                {
                    return $"NullPactAcquisitionContext:{i}";
                }
                if (context.acquisitionOrder != i + 1)
                {
                    return $"NonSequentialPactAcquisitionContextOrder:{i}";
                }
                // Main-pool acquisitions must come from a recorded offer. They carry an offerOrder
                // and no sourceId, and the offer must be the event stored under this acquisition
                // order.
                if (context.sourceType == "MainPoolChoice" ||
                    context.sourceType == "MainPoolAlways")
                {
                    if (context.sourceId != null ||
                        context.offerOrder == null ||
                        context.offerOrder.Value < 1)
                    {
                        return $"InvalidMainPactAcquisitionSource:{i}";
                    }
                    if (!selectedEventsByOrder.TryGetValue(
                            context.acquisitionOrder, out RunPactOfferEventV3 offerEvent) ||
                        offerEvent.offerOrder != context.offerOrder.Value)
                    {
                        return $"MissingPactAcquisitionOffer:{i}";
                    }
                    // selectedOptionIndex was checked to be in range before the event was stored
                    // in selectedEventsByOrder, so this index is valid here.
                    RunPactOfferOptionV3 selected =
                        offerEvent.options[
                            offerEvent.selectedOptionIndex.Value];
                    if (!string.Equals(selected.pactId,
                            pactHistory[i].pactId, StringComparison.Ordinal))
                    {
                        return $"PactAcquisitionOfferPactMismatch:{i}";
                    }
                    // The offer's repayment count must equal the history entry's, so the pick and
                    // the acquisition are tied to the same point in the repayment timeline.
                    if (offerEvent.offeredAfterRepaymentCount !=
                            pactHistory[i].acquiredAfterRepaymentCount)
                    {
                        return $"PactAcquisitionOfferRepaymentMismatch:{i}";
                    }
                    // MainPoolChoice must come from a Rolled option and MainPoolAlways from the
                    // Always option. For example, a MainPoolChoice context whose offer selected
                    // the Always option fails here.
                    if ((context.sourceType == "MainPoolChoice" &&
                         selected.optionType != "Rolled") ||
                        (context.sourceType == "MainPoolAlways" &&
                         selected.optionType != "Always"))
                    {
                        return $"PactAcquisitionSourceOptionMismatch:{i}";
                    }
                }
                else if (context.sourceType == "OtherPoolChoice" ||
                         context.sourceType == "TradeReward")
                {
                    if (string.IsNullOrWhiteSpace(context.sourceId) ||
                        context.offerOrder != null)
                    {
                        return $"InvalidExternalPactAcquisitionSource:{i}";
                    }
                }
                else
                {
                    return $"InvalidPactAcquisitionSourceType:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Each bonus must form a valid key through TryCreateBonusKey, offer at least one unit, and
        /// appear once, in strictly ascending ordinal key order. The path argument holds the event
        /// and option positions and is added to every error code.
        /// </summary>
        private static string ValidateOfferedBonuses(
            IReadOnlyList<RunPactOfferedBonusV3> values, string path)
        {
            string previousKey = null;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < values.Count; i++)
            {
                RunPactOfferedBonusV3 bonus = values[i];
                if (bonus == null)
                {
                    return $"NullPactOfferedBonus:{path}:{i}";
                }
                string error = TryCreateBonusKey(
                    bonus.bonusType, bonus.rewardKind, bonus.rewardId,
                    out string key);
                if (error != null)
                {
                    return $"{error}:{path}:{i}";
                }
                if (bonus.offeredCount < 1)
                {
                    return $"InvalidPactOfferedBonusCount:{path}:{i}";
                }
                if (!keys.Add(key))
                {
                    return $"DuplicatePactOfferedBonus:{path}:{i}";
                }
                // Because keys start with the two-digit type number, the order sorts by bonus type
                // first, then by reward kind, then by reward id. For example, type 2 ("02…") must
                // come before type 10 ("10…").
                if (i > 0 && string.CompareOrdinal(
                        previousKey, key) >= 0)
                {
                    return $"NonCanonicalPactOfferedBonusOrder:{path}:{i}";
                }
                previousKey = key;
            }
            return null;
        }

        /// <summary>
        /// There must be one grant result per offered bonus, in the same canonical key order. Each
        /// result must match an offered bonus key and its offered count, and grant between 0 and
        /// that count. eventIndex is added to every error code.
        /// </summary>
        private static string ValidateBonusGrantResults(
            IReadOnlyList<RunPactBonusGrantResultV3> values,
            IReadOnlyList<RunPactOfferedBonusV3> offeredBonuses,
            int eventIndex)
        {
            if (values.Count != offeredBonuses.Count)
            {
                return $"PactBonusGrantResultCountMismatch:{eventIndex}";
            }
            // TryCreateBonusKey's error is not checked here because these offered bonuses already
            // passed ValidateOfferedBonuses in ValidatePactTelemetry's option loop, so every key
            // is valid and unique.
            var offeredByKey = new Dictionary<string, RunPactOfferedBonusV3>(
                StringComparer.Ordinal);
            foreach (RunPactOfferedBonusV3 bonus in offeredBonuses)
            {
                TryCreateBonusKey(bonus.bonusType, bonus.rewardKind,
                    bonus.rewardId, out string key);
                offeredByKey.Add(key, bonus);
            }

            string previousKey = null;
            for (int i = 0; i < values.Count; i++)
            {
                RunPactBonusGrantResultV3 result = values[i];
                if (result == null)
                {
                    return $"NullPactBonusGrantResult:{eventIndex}:{i}";
                }
                string keyError = TryCreateBonusKey(
                    result.bonusType, result.rewardKind, result.rewardId,
                    out string key);
                if (keyError != null)
                {
                    return $"{keyError}:{eventIndex}:{i}";
                }
                // The result must repeat the offer's count exactly. For example, an offer of 3
                // with a result offeredCount of 2 fails, while grantedCount 0 to 3 passes the next
                // check.
                if (!offeredByKey.TryGetValue(key, out RunPactOfferedBonusV3 offered) ||
                    result.offeredCount != offered.offeredCount)
                {
                    return $"PactBonusGrantDoesNotMatchOffer:{eventIndex}:{i}";
                }
                if (result.grantedCount < 0 ||
                    result.grantedCount > result.offeredCount)
                {
                    return $"InvalidPactBonusGrantedCount:{eventIndex}:{i}";
                }
                // Equal counts plus unique, strictly ascending keys make the results the same set
                // of keys as the offered bonuses, listed in the same order.
                if (i > 0 && string.CompareOrdinal(previousKey, key) >= 0)
                {
                    return $"NonCanonicalPactBonusGrantOrder:{eventIndex}:{i}";
                }
                previousKey = key;
            }
            return null;
        }

        /// <summary>
        /// Builds the ordering and identity key for a bonus, or returns an error code and leaves
        /// key null. The bonus type must be an exact, defined enum name. The reward kind must be
        /// Item or Tag, and the reward id must be non-blank.
        /// </summary>
        private static string TryCreateBonusKey(
            string bonusType, string rewardKind, string rewardId,
            out string key)
        {
            key = null;
            // The ToString comparison rejects numeric strings and comma-joined combinations that
            // Enum.TryParse would otherwise accept, the same rule TryParseDefinedEnumId applies.
            if (!Enum.TryParse(bonusType, false,
                    out Pact.PactIgnoredBonus.PactIgnoredBonusType parsedType) ||
                !Enum.IsDefined(typeof(
                    Pact.PactIgnoredBonus.PactIgnoredBonusType), parsedType) ||
                !string.Equals(parsedType.ToString(), bonusType,
                    StringComparison.Ordinal))
            {
                return "InvalidPactBonusType";
            }
            if (rewardKind != "Item" &&
                rewardKind != "Tag")
            {
                return "InvalidPactBonusRewardKind";
            }
            if (string.IsNullOrWhiteSpace(rewardId))
            {
                return "InvalidPactBonusRewardId";
            }
            // For example, type value 3, kind "Item" and id "x" give "03\0Item\0x". The
            // zero-padded number makes ordinal order follow the numeric type order.
            key = ((int)parsedType).ToString("D2",
                CultureInfo.InvariantCulture)
                + "\0" + rewardKind + "\0" + rewardId;
            return null;
        }

        /// <summary>
        /// First checks each spawned instance and indexes it by type and id. Then it checks each
        /// event against its instance: the object type, a per-object cycle number, and times and
        /// repayment counts. TradeCompleted events are collected and must match the completed trade
        /// list one to one, in order.
        /// </summary>
        private static string ValidateUniqueObjectTelemetry(
            IReadOnlyList<RunUniqueObjectInstanceV4> instances,
            IReadOnlyList<RunUniqueObjectEventV4> events,
            IReadOnlyList<RunCompletedTradeV1> completedTrades,
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones,
            double runElapsedGameplaySeconds)
        {
            if (instances == null)
            {
                return "MissingUniqueObjectInstances";
            }
            if (events == null)
            {
                return "MissingUniqueObjectEvents";
            }

            var instancesByObject =
                new Dictionary<string, RunUniqueObjectInstanceV4>(
                    StringComparer.Ordinal);
            double previousSpawnedAt = 0.0;
            int previousRepaymentCount = 0;
            for (int i = 0; i < instances.Count; i++)
            {
                RunUniqueObjectInstanceV4 instance = instances[i];
                if (instance == null)
                {
                    return $"NullUniqueObjectInstance:{i}";
                }
                // Spawns must be numbered 1, 2, 3… in list order.
                if (instance.spawnOrder != i + 1)
                {
                    return $"NonSequentialUniqueObjectSpawnOrder:{i}";
                }
                if (!TryParseUniqueObjectType(instance.objectType,
                        out Map.MapObjects.PureClass.UniqueObjects.
                            UniqueObjectSpawnType objectType))
                {
                    return $"InvalidUniqueObjectType:{i}";
                }
                if (string.IsNullOrWhiteSpace(instance.objectId))
                {
                    return $"InvalidUniqueObjectId:{i}";
                }
                // Rarity must be a defined name other than Num and Skip, and patron a defined name
                // other than Undefined.
                if (!TryParseDefinedEnumId(instance.rarityId,
                        out BaseSystem.Rarity rarity) ||
                    rarity == BaseSystem.Rarity.Num ||
                    rarity == BaseSystem.Rarity.Skip)
                {
                    return $"InvalidUniqueObjectRarity:{i}";
                }
                if (!TryParseDefinedEnumId(instance.patronId,
                        out BaseSystem.Patron patron) ||
                    patron == BaseSystem.Patron.Undefined)
                {
                    return $"InvalidUniqueObjectPatron:{i}";
                }
                if (!IsFiniteNonNegative(
                    instance.spawnedAtElapsedGameplaySeconds))
                {
                    return $"InvalidUniqueObjectSpawnTime:{i}";
                }
                if (instance.spawnedAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"UniqueObjectSpawnAfterRunCheckpoint:{i}";
                }
                if (i > 0 &&
                    instance.spawnedAtElapsedGameplaySeconds
                        < previousSpawnedAt)
                {
                    return $"UniqueObjectSpawnTimeRegressed:{i}";
                }
                previousSpawnedAt =
                    instance.spawnedAtElapsedGameplaySeconds;
                // This check has no position guard. Because previousRepaymentCount starts at 0, a
                // negative count on the first instance also fails here.
                if (instance.spawnedAfterRepaymentCount
                    < previousRepaymentCount)
                {
                    return $"UniqueObjectSpawnRepaymentCountRegressed:{i}";
                }
                previousRepaymentCount =
                    instance.spawnedAfterRepaymentCount;
                if (!IsRepaymentCountConsistentAt(
                    repaymentMilestones,
                    instance.spawnedAfterRepaymentCount,
                    instance.spawnedAtElapsedGameplaySeconds))
                {
                    return $"UniqueObjectSpawnRepaymentCountMismatch:{i}";
                }
                string definitionError = ValidateUniqueObjectDemandRewards(
                    instance.demands, instance.rewards, $"Instance:{i}");
                if (definitionError != null)
                {
                    return definitionError;
                }

                // Type and id together identify an object, so the same id may appear under two
                // different spawn types. Only a repeated pair is rejected.
                string key = CreateUniqueObjectKey(instance.objectType,
                    instance.objectId);
                if (!instancesByObject.TryAdd(key, instance))
                {
                    return $"DuplicateUniqueObjectInstance:{i}";
                }
            }

            var cycleCountsByObject = new Dictionary<string, int>(
                StringComparer.Ordinal);
            List<RunUniqueObjectEventV4> tradeCompletionEvents =
                new List<RunUniqueObjectEventV4>();
            double previousOccurredAt = 0.0;
            int previousEventRepaymentCount = 0;
            for (int i = 0; i < events.Count; i++)
            {
                RunUniqueObjectEventV4 uniqueObjectEvent = events[i];
                if (uniqueObjectEvent == null)
                {
                    return $"NullUniqueObjectEvent:{i}";
                }
                if (uniqueObjectEvent.eventOrder != i + 1)
                {
                    return $"NonSequentialUniqueObjectEventOrder:{i}";
                }
                if (!TryParseUniqueObjectType(uniqueObjectEvent.objectType,
                        out Map.MapObjects.PureClass.UniqueObjects.
                            UniqueObjectSpawnType objectType))
                {
                    return $"InvalidUniqueObjectEventType:{i}";
                }
                string objectKey = CreateUniqueObjectKey(
                    uniqueObjectEvent.objectType,
                    uniqueObjectEvent.objectId);
                // Events may only refer to objects that appear in the instance list. The found
                // instance gives the spawn time checked below.
                if (!instancesByObject.TryGetValue(objectKey,
                        out RunUniqueObjectInstanceV4 spawnedInstance))
                {
                    return $"UniqueObjectEventWithoutInstance:{i}";
                }
                if (!IsExpectedUniqueObjectEventType(objectType,
                        uniqueObjectEvent.eventType))
                {
                    return $"UnexpectedUniqueObjectEventType:{i}";
                }

                // Cycle numbers count from 1 separately for each object. For example, events for
                // portal P, portal P, portal Q must have cycle orders 1, 2, 1.
                int expectedCycleOrder =
                    cycleCountsByObject.GetValueOrDefault(objectKey) + 1;
                if (uniqueObjectEvent.cycleOrder != expectedCycleOrder)
                {
                    return $"NonSequentialUniqueObjectCycleOrder:{i}";
                }
                cycleCountsByObject[objectKey] = expectedCycleOrder;
                // A trade object completes at most once, so a TradeCompleted event must be its
                // object's first cycle. The events are kept in list order for the summary
                // comparison after the loop.
                if (uniqueObjectEvent.eventType == "TradeCompleted")
                {
                    if (uniqueObjectEvent.cycleOrder != 1)
                    {
                        return $"RepeatedTradeCompletion:{i}";
                    }
                    tradeCompletionEvents.Add(uniqueObjectEvent);
                }
                if (!IsFiniteNonNegative(
                    uniqueObjectEvent.occurredAtElapsedGameplaySeconds))
                {
                    return $"InvalidUniqueObjectEventTime:{i}";
                }
                // An event cannot happen before its object spawned or after the run's elapsed
                // time, and event times never fall across the whole list.
                if (uniqueObjectEvent.occurredAtElapsedGameplaySeconds
                    < spawnedInstance.spawnedAtElapsedGameplaySeconds)
                {
                    return $"UniqueObjectEventBeforeSpawn:{i}";
                }
                if (uniqueObjectEvent.occurredAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"UniqueObjectEventAfterRunCheckpoint:{i}";
                }
                if (i > 0 &&
                    uniqueObjectEvent.occurredAtElapsedGameplaySeconds
                        < previousOccurredAt)
                {
                    return $"UniqueObjectEventTimeRegressed:{i}";
                }
                previousOccurredAt =
                    uniqueObjectEvent.occurredAtElapsedGameplaySeconds;
                if (uniqueObjectEvent.occurredAfterRepaymentCount
                    < previousEventRepaymentCount)
                {
                    return $"UniqueObjectEventRepaymentCountRegressed:{i}";
                }
                previousEventRepaymentCount =
                    uniqueObjectEvent.occurredAfterRepaymentCount;
                if (!IsRepaymentCountConsistentAt(
                    repaymentMilestones,
                    uniqueObjectEvent.occurredAfterRepaymentCount,
                    uniqueObjectEvent.occurredAtElapsedGameplaySeconds))
                {
                    return $"UniqueObjectEventRepaymentCountMismatch:{i}";
                }
                string eventError = ValidateUniqueObjectDemandRewards(
                    uniqueObjectEvent.demands,
                    uniqueObjectEvent.rewards,
                    $"Event:{i}");
                if (eventError != null)
                {
                    return eventError;
                }
            }

            // Trade completion events and completedTrades are compared in list order, so the i-th
            // TradeCompleted event must describe the i-th completed trade. For example, two trade
            // events against three completed trades fail on count alone.
            if (tradeCompletionEvents.Count != completedTrades.Count)
            {
                return "CompletedTradeSummaryCountMismatch";
            }
            for (int i = 0; i < tradeCompletionEvents.Count; i++)
            {
                RunUniqueObjectEventV4 eventRow =
                    tradeCompletionEvents[i];
                RunCompletedTradeV1 tradeRow = completedTrades[i];
                // Times are compared with exact double equality, so both lists must store the same
                // value for each completion.
                if (!string.Equals(eventRow.objectId,
                        tradeRow.tradeId, StringComparison.Ordinal) ||
                    eventRow.occurredAfterRepaymentCount
                        != tradeRow.completedAfterRepaymentCount ||
                    eventRow.occurredAtElapsedGameplaySeconds
                        != tradeRow.completedAtElapsedGameplaySeconds)
                {
                    return $"CompletedTradeSummaryMismatch:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// An instance or event needs at least one demand and at least one reward. Demands need a
        /// non-blank type and id and a goal of at least 1. Rewards need a non-blank type and id and
        /// a configured count of at least 1. location tells whether the lists came from an instance
        /// or an event, and at which position.
        /// </summary>
        private static string ValidateUniqueObjectDemandRewards(
            IReadOnlyList<RunUniqueObjectDemandV4> demands,
            IReadOnlyList<RunUniqueObjectRewardV4> rewards,
            string location)
        {
            if (demands == null || demands.Count == 0)
            {
                return $"MissingUniqueObjectDemands:{location}";
            }
            for (int i = 0; i < demands.Count; i++)
            {
                RunUniqueObjectDemandV4 demand = demands[i];
                if (demand == null)
                {
                    return $"NullUniqueObjectDemand:{location}:{i}";
                }
                if (string.IsNullOrWhiteSpace(demand.demandType))
                {
                    return $"InvalidUniqueObjectDemandType:{location}:{i}";
                }
                if (string.IsNullOrWhiteSpace(demand.demandedId))
                {
                    return $"InvalidUniqueObjectDemandId:{location}:{i}";
                }
                if (demand.goalCount < 1)
                {
                    return $"InvalidUniqueObjectGoalCount:{location}:{i}";
                }
            }

            if (rewards == null || rewards.Count == 0)
            {
                return $"MissingUniqueObjectRewards:{location}";
            }
            for (int i = 0; i < rewards.Count; i++)
            {
                RunUniqueObjectRewardV4 reward = rewards[i];
                if (reward == null)
                {
                    return $"NullUniqueObjectReward:{location}:{i}";
                }
                if (string.IsNullOrWhiteSpace(reward.rewardType))
                {
                    return $"InvalidUniqueObjectRewardType:{location}:{i}";
                }
                if (string.IsNullOrWhiteSpace(reward.rewardId))
                {
                    return $"InvalidUniqueObjectRewardId:{location}:{i}";
                }
                if (reward.configuredCount < 1)
                {
                    return $"InvalidUniqueObjectConfiguredCount:" +
                        $"{location}:{i}";
                }
                // grantedCount is nullable. A null value passes this lower bound, since a lifted
                // comparison with null is false, and needs no grantedId. A present value must be
                // at least 1 and come with a non-blank grantedId.
                if (reward.grantedCount < 1)
                {
                    return $"InvalidUniqueObjectGrantedCount:{location}:{i}";
                }
                if (reward.grantedCount != null &&
                    string.IsNullOrWhiteSpace(reward.grantedId))
                {
                    return $"GrantedUniqueObjectCountWithoutId:{location}:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts an exact, defined spawn-type name, and only the six types listed here. Any other
        /// defined spawn type is rejected.
        /// </summary>
        private static bool TryParseUniqueObjectType(
            string value, out Map.MapObjects.PureClass.UniqueObjects
                .UniqueObjectSpawnType objectType)
        {
            if (!TryParseDefinedEnumId(value, out objectType))
            {
                return false;
            }
            return objectType is
                Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.Portal
                or Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.TradePact
                or Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.TradeRecipe
                or Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.TradeFam
                or Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.TradeTag
                or Map.MapObjects.PureClass.UniqueObjects
                    .UniqueObjectSpawnType.Telephone;
        }

        /// <summary>
        /// Each object type allows a single event type: Portal gives PortalCycleCompleted,
        /// Telephone gives TelephoneUsed, and the four trade types give TradeCompleted. Any other
        /// type matches no event.
        /// </summary>
        private static bool IsExpectedUniqueObjectEventType(
            Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnType
                objectType,
            string eventType)
        {
            return objectType switch
            {
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.Portal =>
                    eventType == "PortalCycleCompleted",
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.Telephone =>
                    eventType == "TelephoneUsed",
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.TradePact or
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.TradeRecipe or
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.TradeFam or
                Map.MapObjects.PureClass.UniqueObjects.
                    UniqueObjectSpawnType.TradeTag =>
                    eventType == "TradeCompleted",
                _ => false
            };
        }

        /// <summary>
        /// The NUL separator keeps pairs distinct that would otherwise concatenate to the same
        /// text, such as ("ab", "c") and ("a", "bc").
        /// </summary>
        private static string CreateUniqueObjectKey(
            string objectType, string objectId)
        {
            return objectType + "\0" + objectId;
        }

        /// <summary>
        /// Trades must have non-blank ids and be numbered 1, 2, 3… in list order, have
        /// non-decreasing times and repayment counts, and have repayment counts that agree with the
        /// milestone timeline at each completion time.
        /// </summary>
        private static string ValidateCompletedTrades(
            IReadOnlyList<RunCompletedTradeV1> values,
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones,
            double runElapsedGameplaySeconds)
        {
            var usedOrders = new HashSet<int>();
            double previousCompletedAt = 0.0;
            int previousRepaymentCount = 0;
            for (int i = 0; i < values.Count; i++)
            {
                RunCompletedTradeV1 value = values[i];
                if (value == null)
                {
                    return $"NullCompletedTrade:{i}";
                }
                if (string.IsNullOrWhiteSpace(value.tradeId))
                {
                    return $"InvalidCompletedTradeId:{i}";
                }
                if (value.completionOrder < 1)
                {
                    return $"InvalidTradeCompletionOrder:{i}";
                }
                if (!usedOrders.Add(value.completionOrder))
                {
                    return $"DuplicateTradeCompletionOrder:" +
                        $"{value.completionOrder}";
                }
                if (value.completionOrder != i + 1)
                {
                    return $"NonSequentialTradeCompletionOrder:{i}";
                }
                if (value.completedAfterRepaymentCount < 0)
                {
                    return $"InvalidTradeRepaymentCount:{i}";
                }
                if (!IsFiniteNonNegative(
                    value.completedAtElapsedGameplaySeconds))
                {
                    return $"InvalidTradeCompletionTime:{i}";
                }
                if (value.completedAtElapsedGameplaySeconds
                    > runElapsedGameplaySeconds)
                {
                    return $"TradeCompletionAfterRunCheckpoint:{i}";
                }
                if (i > 0 &&
                    value.completedAtElapsedGameplaySeconds
                        < previousCompletedAt)
                {
                    return $"TradeCompletionTimeRegressed:{i}";
                }
                previousCompletedAt =
                    value.completedAtElapsedGameplaySeconds;
                if (i > 0 &&
                    value.completedAfterRepaymentCount
                        < previousRepaymentCount)
                {
                    return $"TradeRepaymentCountRegressed:{i}";
                }
                previousRepaymentCount = value.completedAfterRepaymentCount;
                if (!IsRepaymentCountConsistentAt(repaymentMilestones,
                    value.completedAfterRepaymentCount,
                    value.completedAtElapsedGameplaySeconds))
                {
                    return $"TradeRepaymentCountMismatch:{i}";
                }
            }
            return null;
        }

        /// <summary>
        /// Checks that completedRepaymentCount milestones were done by elapsedGameplaySeconds and
        /// the next one was not yet done. With milestones completed at 10, 20 and 30: count 1 at
        /// time 15 passes; count 1 at time 25 fails, since milestone 2 finished at 20; count 0 at
        /// time 5 passes; count 3 at any time of 30 or more passes. At exactly 20, both count 1 and
        /// count 2 pass, because both comparisons are strict in the passing direction.
        /// </summary>
        private static bool IsRepaymentCountConsistentAt(
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones,
            int completedRepaymentCount,
            double elapsedGameplaySeconds)
        {
            // The count must index into the list. A count above the milestone total, or a negative
            // one, fails before any element is read.
            if (completedRepaymentCount < 0 ||
                completedRepaymentCount > repaymentMilestones.Count)
            {
                return false;
            }
            if (completedRepaymentCount > 0 &&
                elapsedGameplaySeconds <
                    repaymentMilestones[completedRepaymentCount - 1]
                        .completedAtElapsedGameplaySeconds)
            {
                return false;
            }
            if (completedRepaymentCount < repaymentMilestones.Count &&
                elapsedGameplaySeconds >
                    repaymentMilestones[completedRepaymentCount]
                        .completedAtElapsedGameplaySeconds)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// NaN already fails the &gt;= test, so the explicit checks mainly exclude positive
        /// infinity. For example, 0.0 passes and -0.5 fails.
        /// </summary>
        private static bool IsFiniteNonNegative(double value)
        {
            return value >= 0.0 &&
                   !double.IsNaN(value) &&
                   !double.IsInfinity(value);
        }

        /// <summary>
        /// The generation number must be non-negative and the id must parse as a GUID. Generation 0
        /// must use the reserved id literal, compared without regard to case, and any later
        /// generation must not use that literal.
        /// </summary>
        private static string ValidateGeneration(
            RunHistoryGenerationV1 value)
        {
            if (value == null)
            {
                return "MissingRunHistoryGeneration";
            }
            if (value.number < 0)
            {
                return "InvalidGenerationNumber";
            }
            if (!Guid.TryParse(value.id, out _))
            {
                return "InvalidGenerationId";
            }
            if (value.number == 0 &&
                !string.Equals(value.id,
                    "00000000-0000-0000-0000-000000000000",
                    StringComparison.OrdinalIgnoreCase))
            {
                return "InvalidInitialGenerationId";
            }
            if (value.number > 0 &&
                value.id == "00000000-0000-0000-0000-000000000000")
            {
                return "ReservedGenerationId";
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the expected file name from the sequence number padded to ten digits and the
        /// run id in hyphenated "D" form. For example, sequence 42 gives "0000000042_" followed by
        /// the id and ".run.json". The stored name is compared without regard to case, and the hash
        /// must be exactly 64 hex digits, upper or lower case.
        /// </summary>
        private static bool IsValidCompletedIdentity(
            RunLifecycleV1 value)
        {
            if (!Guid.TryParse(value.runId, out Guid runIdentity))
            {
                return false;
            }
            string fileName = value.localSequenceNumber
                .ToString("D10",
                    CultureInfo.InvariantCulture)
                + "_"
                + runIdentity.ToString("D")
                + ".run.json";
            if (!string.Equals(value.completedFileName, fileName,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A null hash gives a null length through the ?. operator, which is not equal to 64,
            // so null is rejected without a separate check.
            if (value.completedSha256?.Length != 64)
            {
                return false;
            }
            string digest = value.completedSha256;
            for (int i = 0; i < digest.Length; i++)
            {
                if (Uri.IsHexDigit(digest[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts only text in the round-trip "O" pattern and converts the result to UTC. A value
        /// without an offset is read as UTC. A null or malformed value returns false, which callers
        /// report as missing or invalid.
        /// </summary>
        private static bool TryParseUtc(
            string value, out DateTimeOffset timestamp)
        {
            return DateTimeOffset.TryParseExact(value,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal, out timestamp);
        }

        /// <summary>
        /// Parses a stored enum name strictly: Enum.TryParse is case-sensitive here, IsDefined
        /// rejects numbers that name no member, and the ToString comparison below rejects numeric
        /// text. For example, "2" may parse to a defined member but its name is not "2", so it
        /// fails.
        /// </summary>
        private static bool TryParseDefinedEnumId<T>(
            string value, out T parsed)
            where T : struct, Enum
        {
            if (!Enum.TryParse(value, false, out parsed) ||
                !Enum.IsDefined(typeof(T), parsed))
            {
                return false;
            }

            // The canonical file contract stores enum names, never numeric
            // identities or names whose case only happens to parse.
            return string.Equals(parsed.ToString(), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// The six phase names accepted by ValidateLifecycle, matched with exact, case-sensitive
        /// comparison.
        /// </summary>
        private static bool IsLifecyclePhase(string value)
        {
            return value == "Retired" ||
                   value == "Preparing" ||
                   value == "Active" ||
                   value == "Finalized" ||
                   value == "Published" ||
                   value == "Applied";
        }

        /// <summary>
        /// Pending marks progress not yet settled. Counted and NotEligible are the two settled
        /// outcomes that ValidateLifecycle requires from Applied onward.
        /// </summary>
        private static bool IsProgressDisposition(string value)
        {
            return value == "Pending" ||
                   value == "Counted" ||
                   value == "NotEligible";
        }

        /// <summary>
        /// Normal doubles as the value for entries that are not retired. The other two are only
        /// valid on Retired entries, as ValidateLifecycle enforces.
        /// </summary>
        private static bool IsRetirementDisposition(string value)
        {
            return value == "Normal" ||
                   value == "WithoutStart" ||
                   value == "UnrecoverableCorrupt";
        }
    }
}
