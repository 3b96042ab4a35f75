/*
 * Validates and updates the run statistics and applied run IDs stored in progress save data.
 * Validate checks the whole payload. Apply counts one run result into the payload after checking
 * that the run's generation matches the save and that the run ID has not been counted yet.
 * ApplySaveSealAndCommit wraps Apply in a candidate, save, validate, commit and seal sequence
 * whose steps the caller supplies. Keys are compared as exact ordinal strings through
 * RunStatisticKeyValue, which works because ValidateKey accepts only one spelling per enum value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utility.SaveData
{
    internal static class RunProgressStatistics
    {
        /// <summary>
        /// Throws InvalidDataException on the first broken rule and changes nothing. The other
        /// methods here call it before reading, and Apply calls it again after writing.
        /// </summary>
        internal static void Validate(ProgressSaveDataV3 payload)
        {
            if (payload == null)
            {
                throw new InvalidDataException("Progress V3 payload is null.");
            }

            ValidateGeneration(payload.runHistoryGeneration);
            if (payload.runStatistics == null)
            {
                throw new InvalidDataException("Run statistics array is null.");
            }

            if (payload.appliedRunIds == null)
            {
                throw new InvalidDataException("Applied Run ID array is null.");
            }

            // Detects two entries with the same difficulty, game mode and special mission; since
            // every ID is canonical, equal strings mean equal keys.
            var keys = new HashSet<RunStatisticKeyValue>();
            foreach (RunStatisticSaveDataV2 statistic in payload.runStatistics)
            {
                if (statistic == null)
                {
                    throw new InvalidDataException("Run statistics contains a null entry.");
                }

                RunStatisticKeyValue key = ValidateKey(statistic.key);
                if (!keys.Add(key))
                {
                    throw new InvalidDataException(
                        $"Run statistics contains a duplicate key. Key={key}");
                }

                if (statistic.attemptCount < 0)
                {
                    throw new InvalidDataException(
                        $"Run attempt count is negative. Key={key}");
                }

                // Wins must lie between 0 and the attempt count. For example, 3 attempts with 4
                // wins throws, while 3 attempts with 0 wins passes.
                if (statistic.winCount < 0 || statistic.winCount > statistic.attemptCount)
                {
                    throw new InvalidDataException(
                        "Run win count is outside the attempt count. " +
                        $"Key={key}, Attempts={statistic.attemptCount}, Wins={statistic.winCount}");
                }
            }

            // Ordinal comparison is enough here because ValidateGuid rejects every spelling other
            // than the lowercase D form, so one GUID cannot appear twice in different case.
            var appliedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (string appliedRunId in payload.appliedRunIds)
            {
                string canonicalId = ValidateGuid(appliedRunId, "Applied Run ID");
                if (!appliedIds.Add(canonicalId))
                {
                    throw new InvalidDataException(
                        $"Applied Run IDs contains a duplicate. RunId={appliedRunId}");
                }
            }
        }

        /// <summary>
        /// Accepts a generation only when its number is non-negative, its ID is a canonical GUID,
        /// and the number is zero exactly when the ID is the reserved initial ID.
        /// </summary>
        internal static void ValidateGeneration(RunHistoryGenerationSaveDataV2 generation)
        {
            if (generation == null)
            {
                throw new InvalidDataException("Run history Generation is null.");
            }

            if (generation.number < 0)
            {
                throw new InvalidDataException("Run history Generation number is negative.");
            }

            string id = ValidateGuid(generation.id, "Run history Generation ID");
            bool isInitialId = string.Equals(
                id,
                RunHistoryGenerationSaveDataV2.InitialId,
                StringComparison.Ordinal);
            // Number zero with any other ID throws, and so does a positive number with the initial
            // ID, so the two cannot be mixed.
            if (generation.number == 0L && !isInitialId)
            {
                throw new InvalidDataException(
                    "Generation zero must use the reserved initial ID.");
            }

            if (generation.number > 0L && isInitialId)
            {
                throw new InvalidDataException(
                    "A nonzero Generation cannot use the reserved initial ID.");
            }
        }

        /// <summary>
        /// Returns the attempt number a new run with this key would get: the stored attempt count
        /// plus one, or 1 when no entry exists yet. For example, 4 stored attempts give 5.
        /// </summary>
        internal static long GetAttemptNumberAtStart(
            ProgressSaveDataV3 payload,
            RunStatisticKeySaveDataV2 key)
        {
            Validate(payload);
            RunStatisticKeyValue normalized = ValidateKey(key);
            RunStatisticSaveDataV2 existing = FindStatistic(payload.runStatistics, normalized);
            // checked makes an attempt count at long.MaxValue throw OverflowException instead of
            // wrapping to a negative number.
            return checked((existing?.attemptCount ?? 0L) + 1L);
        }

        /// <summary>
        /// Returns GenerationMismatch or AlreadyApplied without touching the payload. Otherwise it
        /// increments the matching entry, adding the entry if needed, records the run ID and
        /// returns Applied.
        /// </summary>
        internal static RunStatisticApplyResult Apply(
            ProgressSaveDataV3 payload,
            RunStatisticApplyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // All inputs are validated before the first write, so a bad request throws with the
            // payload unchanged.
            Validate(payload);
            ValidateGeneration(request.Generation);
            string runId = ValidateGuid(request.RunId, "Applied Run ID");
            RunStatisticKeyValue key = ValidateKey(request.Key);

            // A run from another run history generation is ignored rather than counted.
            if (!IsSameGeneration(payload.runHistoryGeneration, request.Generation))
            {
                return RunStatisticApplyResult.GenerationMismatch;
            }

            // Makes Apply idempotent per run ID, so the same run reported twice counts once.
            if (payload.appliedRunIds.Contains(
                runId,
                StringComparer.Ordinal))
            {
                return RunStatisticApplyResult.AlreadyApplied;
            }

            RunStatisticSaveDataV2 existing = FindStatistic(payload.runStatistics, key);
            if (existing == null)
            {
                existing = new RunStatisticSaveDataV2
                {
                    key = request.Key.Clone(),
                    attemptCount = 0L,
                    winCount = 0L
                };
                // Append builds a new array rather than resizing the stored one.
                payload.runStatistics = payload.runStatistics.Append(existing).ToArray();
            }

            // Example: an entry with 2 attempts and 1 win becomes 3 attempts and 2 wins after a
            // victory, or 3 and 1 after a defeat.
            existing.attemptCount = checked(existing.attemptCount + 1L);
            if (request.IsVictory)
            {
                existing.winCount = checked(existing.winCount + 1L);
            }

            payload.appliedRunIds = payload.appliedRunIds.Append(runId).ToArray();
            // Checks the updated payload against the same rules before reporting success.
            Validate(payload);
            return RunStatisticApplyResult.Applied;
        }

        /// <summary>
        /// Runs Apply on a fresh candidate from createCandidate. Only when the run was applied does
        /// it save, revalidate and commit the saved state. seal is called for Applied and
        /// AlreadyApplied but never for GenerationMismatch.
        /// </summary>
        internal static RunStatisticApplyResult ApplySaveSealAndCommit<TProgress>(
            Func<TProgress> createCandidate,
            RunStatisticApplyRequest request,
            Func<TProgress, TProgress> save,
            Action<TProgress> commit,
            Action seal)
            where TProgress : ProgressSaveDataV3
        {
            if (createCandidate == null) throw new ArgumentNullException(nameof(createCandidate));
            if (save == null) throw new ArgumentNullException(nameof(save));
            if (commit == null) throw new ArgumentNullException(nameof(commit));
            if (seal == null) throw new ArgumentNullException(nameof(seal));

            TProgress candidate = createCandidate();
            RunStatisticApplyResult result = Apply(candidate, request);
            if (result == RunStatisticApplyResult.GenerationMismatch)
            {
                return result;
            }

            if (result == RunStatisticApplyResult.Applied)
            {
                // The object returned by save, not the candidate, is validated and committed, so
                // save may return a different instance.
                TProgress savedState = save(candidate);
                Validate(savedState);
                commit(savedState);
            }

            // Runs after commit; if save, the validation or commit throws, seal is skipped and the
            // exception propagates.
            seal();
            return result;
        }

        /// <summary>
        /// False when either side is null. Otherwise both the number and the ID must match, the ID
        /// by ordinal comparison.
        /// </summary>
        internal static bool IsSameGeneration(
            RunHistoryGenerationSaveDataV2 left,
            RunHistoryGenerationSaveDataV2 right)
        {
            return left != null
                && right != null
                && left.number == right.number
                && string.Equals(left.id, right.id, StringComparison.Ordinal);
        }

        /// <summary>
        /// A linear search that returns the first entry with an equal key, or null. It expects
        /// Validate to have ruled out null entries and null keys first.
        /// </summary>
        private static RunStatisticSaveDataV2 FindStatistic(
            IEnumerable<RunStatisticSaveDataV2> statistics,
            RunStatisticKeyValue key)
        {
            return statistics.FirstOrDefault(statistic =>
                RunStatisticKeyValue.Create(statistic.key).Equals(key));
        }

        /// <summary>
        /// Returns the key's comparable form only when every ID is the exact name of an allowed
        /// enum member.
        /// </summary>
        private static RunStatisticKeyValue ValidateKey(RunStatisticKeySaveDataV2 key)
        {
            if (key == null)
            {
                throw new InvalidDataException("Run statistic key is null.");
            }

            // Difficulties whose enum value is below Hell1 are rejected.
            if (!TryParseDefinedEnumId<GameState.Difficulty>(
                    key.difficultyId,
                    out GameState.Difficulty difficulty)
                || difficulty < GameState.Difficulty.Hell1)
            {
                throw new InvalidDataException(
                    "Run statistic Difficulty ID is not eligible or canonical.");
            }

            if (!TryParseDefinedEnumId<GameState.GameMode>(
                    key.gameModeId,
                    out GameState.GameMode gameMode)
                || gameMode == GameState.GameMode.TutorialGame)
            {
                throw new InvalidDataException(
                    "Run statistic Game Mode ID is not eligible or canonical.");
            }

            // A special mission ID is required for SpecialMission and forbidden for every other
            // mode. The Undefined and Num members are rejected even though they are defined.
            if (gameMode == GameState.GameMode.SpecialMission)
            {
                if (!TryParseDefinedEnumId<GameRule.SpecialMission.MissionType>(
                        key.specialMissionId,
                        out GameRule.SpecialMission.MissionType missionType)
                    || missionType == GameRule.SpecialMission.MissionType.Undefined
                    || missionType == GameRule.SpecialMission.MissionType.Num)
                {
                    throw new InvalidDataException(
                        "Run statistic Special Mission ID is not selected or canonical.");
                }
            }
            else if (key.specialMissionId != null)
            {
                throw new InvalidDataException(
                    "A non-SpecialMission statistic key has a Special Mission ID.");
            }

            return RunStatisticKeyValue.Create(key);
        }

        /// <summary>
        /// Enum.TryParse alone also accepts numeric strings, comma-separated names and surrounding
        /// whitespace. IsDefined rejects undefined values, and the ordinal comparison with ToString
        /// rejects every spelling except the member name. For example, "3" may parse to a defined
        /// member, but ToString returns its name rather than "3", so the method returns false.
        /// </summary>
        private static bool TryParseDefinedEnumId<T>(string value, out T parsed)
            where T : struct, Enum
        {
            if (!Enum.TryParse(value, ignoreCase: false, out parsed)
                || !Enum.IsDefined(typeof(T), parsed))
            {
                return false;
            }

            return string.Equals(
                parsed.ToString(),
                value,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only the hyphenated D format and returns it unchanged. A GUID written with
        /// uppercase hex digits parses, but it differs from the lowercase ToString output, so it
        /// throws as not canonical.
        /// </summary>
        private static string ValidateGuid(string value, string name)
        {
            if (!System.Guid.TryParseExact(value, "D", out System.Guid parsed))
            {
                throw new InvalidDataException(
                    $"{name} is not a D-format GUID. Value={value}");
            }

            string canonical = parsed.ToString("D");
            if (!string.Equals(value, canonical, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"{name} is not canonical. Value={value}");
            }
            return canonical;
        }

        /// <summary>
        /// A value-type key with ordinal equality over the three raw ID strings, used by the
        /// duplicate check's HashSet and by FindStatistic.
        /// </summary>
        private readonly struct RunStatisticKeyValue : IEquatable<RunStatisticKeyValue>
        {
            private readonly string _difficultyId;
            private readonly string _gameModeId;
            private readonly string _specialMissionId;

            private RunStatisticKeyValue(
                string difficultyId,
                string gameModeId,
                string specialMissionId)
            {
                _difficultyId = difficultyId;
                _gameModeId = gameModeId;
                _specialMissionId = specialMissionId;
            }

            internal static RunStatisticKeyValue Create(RunStatisticKeySaveDataV2 key)
            {
                return new RunStatisticKeyValue(
                    key.difficultyId,
                    key.gameModeId,
                    key.specialMissionId);
            }

            public bool Equals(RunStatisticKeyValue other)
            {
                return string.Equals(
                        _difficultyId,
                        other._difficultyId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        _gameModeId,
                        other._gameModeId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        _specialMissionId,
                        other._specialMissionId,
                        StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is RunStatisticKeyValue other && Equals(other);
            }

            public override int GetHashCode()
            {
                var comparer = StringComparer.Ordinal;
                // The difficulty and game mode IDs are hashed without a null check, which holds
                // because ValidateKey has already parsed both; only the special mission ID may be
                // null here.
                int result = comparer.GetHashCode(_difficultyId);
                result = (result * 397) ^ comparer.GetHashCode(_gameModeId);
                return (result * 397)
                    ^ (_specialMissionId == null ? 0 : comparer.GetHashCode(_specialMissionId));
            }

            /// <summary>
            /// Used only in exception messages, with &lt;null&gt; marking a missing special mission
            /// ID.
            /// </summary>
            public override string ToString()
            {
                return _difficultyId + "/" + _gameModeId + "/" +
                    (_specialMissionId ?? "<null>");
            }
        }
    }
}
