/*
 * Reads and writes the run-history JSON files: run records in schema versions 1 to 4, and the run
 * lifecycle journal. Serialize turns any object into indented UTF-8 JSON ending in a newline. On
 * the read side, ReadRun probes the file's schemaVersion from newest to oldest and hands the file
 * to the generic Read pipeline with that version's record type and required-property list; newer
 * results are then upcast to the version-1 result type. Read runs a fixed chain of checks (bytes,
 * UTF-8, strict JSON, file type, schema version, nested stats version, required properties,
 * deserialization, validation), and the first failure becomes the returned status and reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RunHistory
{
    /// <summary>
    /// Stateless helper: every member is static, and the only shared state is the read-only
    /// encoding, settings and property-name tables below.
    /// </summary>
    internal static class RunHistoryJsonCodec
    {
        /// <summary>
        /// Encoder that emits no byte-order mark when writing and throws DecoderFallbackException
        /// on invalid byte sequences when reading, so a corrupt file is reported as InvalidUtf8
        /// instead of being decoded with replacement characters.
        /// </summary>
        static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Top-level properties that must be present in a run file, one list per schema version.
        /// Each later list repeats the one before it and adds that version's new collections, so a
        /// file is checked only against the names its own version requires.
        /// </summary>
        static readonly string[] RUN_V1_REQUIRED_PROPERTIES = new[] { "fileType", "schemaVersion", "runId", "localSequenceNumber", "runHistoryGeneration", "revision", "writerAppVersion", "buildVariant", "startedAtUtc", "lastCheckpointAtUtc", "endedAtUtc", "finalizedAtUtc", "recoveryDetectedAtUtc", "snapshotCompleteness", "status", "result", "endReason", "countsForStatistics", "elapsedGameplaySeconds", "gameModeId", "difficultyId", "specialMissionId", "attemptNumberAtStart", "patronIds", "repaymentMilestones", "taxSlots", "pactHistory", "completedTrades", "statsSnapshot" };
        static readonly string[] RUN_V2_REQUIRED_PROPERTIES = new[] { "fileType", "schemaVersion", "runId", "localSequenceNumber", "runHistoryGeneration", "revision", "writerAppVersion", "buildVariant", "startedAtUtc", "lastCheckpointAtUtc", "endedAtUtc", "finalizedAtUtc", "recoveryDetectedAtUtc", "snapshotCompleteness", "status", "result", "endReason", "countsForStatistics", "elapsedGameplaySeconds", "gameModeId", "difficultyId", "specialMissionId", "attemptNumberAtStart", "patronIds", "repaymentMilestones", "taxSlots", "pactHistory", "completedTrades", "statsSnapshot", "activePerkIdsAtStart", "leaseHistory" };
        static readonly string[] RUN_V3_REQUIRED_PROPERTIES = new[] { "fileType", "schemaVersion", "runId", "localSequenceNumber", "runHistoryGeneration", "revision", "writerAppVersion", "buildVariant", "startedAtUtc", "lastCheckpointAtUtc", "endedAtUtc", "finalizedAtUtc", "recoveryDetectedAtUtc", "snapshotCompleteness", "status", "result", "endReason", "countsForStatistics", "elapsedGameplaySeconds", "gameModeId", "difficultyId", "specialMissionId", "attemptNumberAtStart", "patronIds", "repaymentMilestones", "taxSlots", "pactHistory", "completedTrades", "statsSnapshot", "activePerkIdsAtStart", "leaseHistory", "pactAcquisitionContexts", "pactOfferEvents" };
        static readonly string[] RUN_V4_REQUIRED_PROPERTIES = new[] { "fileType", "schemaVersion", "runId", "localSequenceNumber", "runHistoryGeneration", "revision", "writerAppVersion", "buildVariant", "startedAtUtc", "lastCheckpointAtUtc", "endedAtUtc", "finalizedAtUtc", "recoveryDetectedAtUtc", "snapshotCompleteness", "status", "result", "endReason", "countsForStatistics", "elapsedGameplaySeconds", "gameModeId", "difficultyId", "specialMissionId", "attemptNumberAtStart", "patronIds", "repaymentMilestones", "taxSlots", "pactHistory", "completedTrades", "statsSnapshot", "activePerkIdsAtStart", "leaseHistory", "pactAcquisitionContexts", "pactOfferEvents", "uniqueObjectInstances", "uniqueObjectEvents" };
        /// <summary>
        /// Top-level properties required in a lifecycle journal. It shares runHistoryGeneration
        /// with run files, so the generation sub-object check in FindMissingNestedProperty applies
        /// here too.
        /// </summary>
        static readonly string[] LIFECYCLE_REQUIRED_PROPERTIES = new[] { "fileType", "schemaVersion", "journalRevision", "runHistoryGeneration", "phase", "runId", "localSequenceNumber", "currentRevision", "completedFileName", "completedSha256", "progressDisposition", "retirementDisposition", "retiredThroughSequence" };
        /// <summary>
        /// Required properties of the statsSnapshot object. Its items, resources, cashFlows and
        /// craftConfiguration arrays are then checked element by element with the STATS_* lists
        /// further down.
        /// </summary>
        static readonly string[] STATS_REQUIRED_PROPERTIES = new[] { "schemaVersion", "capturedAtElapsedGameplaySeconds", "completeness", "items", "resources", "cashFlows", "craftConfiguration" };
        /// <summary>
        /// Required members of the runHistoryGeneration object, checked for both file types.
        /// </summary>
        static readonly string[] GENERATION_REQUIRED_PROPERTIES = new[] { "number", "id" };
        static readonly string[] REPAYMENT_REQUIRED_PROPERTIES = new[] { "order", "requirementType", "requirementId", "requiredCount", "completedAtElapsedGameplaySeconds", "targetRepaymentCountAfterCompletion" };
        static readonly string[] TAX_SLOT_REQUIRED_PROPERTIES = new[] { "slotIndex", "effectId", "configuredEnabledAtRunStart", "configuredEnabledAtActivation", "wasApplied", "activatedAtElapsedGameplaySeconds" };
        static readonly string[] PACT_REQUIRED_PROPERTIES = new[] { "pactId", "acquisitionOrder", "acquiredAfterRepaymentCount", "acquiredAtElapsedGameplaySeconds" };
        static readonly string[] TRADE_REQUIRED_PROPERTIES = new[] { "tradeId", "completionOrder", "completedAfterRepaymentCount", "completedAtElapsedGameplaySeconds" };
        static readonly string[] LEASE_REQUIRED_PROPERTIES = new[] { "leaseId", "executionOrder", "executedAfterRepaymentCount", "executedAtElapsedGameplaySeconds", "targetProgressIncrease" };
        static readonly string[] PACT_ACQUISITION_CONTEXT_REQUIRED_PROPERTIES = new[] { "acquisitionOrder", "sourceType", "sourceId", "offerOrder" };
        static readonly string[] PACT_OFFER_EVENT_REQUIRED_PROPERTIES = new[] { "offerOrder", "offeredAfterRepaymentCount", "options", "resolution", "selectedOptionIndex", "acquisitionOrder", "bonusGrantResults" };
        static readonly string[] PACT_OFFER_OPTION_REQUIRED_PROPERTIES = new[] { "pactId", "optionType", "offeredBonuses" };
        static readonly string[] PACT_OFFERED_BONUS_REQUIRED_PROPERTIES = new[] { "bonusType", "rewardKind", "rewardId", "offeredCount" };
        static readonly string[] PACT_BONUS_GRANT_RESULT_REQUIRED_PROPERTIES = new[] { "bonusType", "rewardKind", "rewardId", "offeredCount", "grantedCount" };
        /// <summary>
        /// Required properties of each row in uniqueObjectInstances and uniqueObjectEvents. Both
        /// row kinds carry demands and rewards arrays, whose elements are checked with the two
        /// lists that follow.
        /// </summary>
        static readonly string[] UNIQUE_OBJECT_INSTANCE_REQUIRED_PROPERTIES = new[] { "spawnOrder", "objectType", "objectId", "rarityId", "patronId", "spawnedAfterRepaymentCount", "spawnedAtElapsedGameplaySeconds", "demands", "rewards" };
        static readonly string[] UNIQUE_OBJECT_EVENT_REQUIRED_PROPERTIES = new[] { "eventOrder", "objectType", "objectId", "eventType", "cycleOrder", "occurredAfterRepaymentCount", "occurredAtElapsedGameplaySeconds", "demands", "rewards" };
        static readonly string[] UNIQUE_OBJECT_DEMAND_REQUIRED_PROPERTIES = new[] { "demandType", "demandedId", "currentCount", "goalCount" };
        static readonly string[] UNIQUE_OBJECT_REWARD_REQUIRED_PROPERTIES = new[] { "rewardType", "rewardId", "configuredCount", "grantedId", "grantedCount" };
        /// <summary>
        /// Per-element required properties for the four statsSnapshot arrays. The reported path
        /// gets a "statsSnapshot." prefix.
        /// </summary>
        static readonly string[] STATS_ITEM_REQUIRED_PROPERTIES = new[] { "itemId", "producedTotal", "producedLastMinute", "deliveredTotal", "deliveredLastMinute", "consumedTotal", "consumedLastMinute" };
        static readonly string[] STATS_RESOURCE_REQUIRED_PROPERTIES = new[] { "tagId", "stockAtEnd", "addedTotal", "addedLastMinute", "consumedTotal", "consumedLastMinute" };
        static readonly string[] STATS_CASH_FLOW_REQUIRED_PROPERTIES = new[] { "kind", "sourceId", "totalAmount", "lastMinuteAmount", "recordCount", "sourceCumulativeCount" };
        static readonly string[] STATS_CRAFT_REQUIRED_PROPERTIES = new[] { "crafterKind", "recipeId", "activeCrafterCount", "unassignedCrafterCount" };

        /// <summary>
        /// Shared settings for writing and for turning the parsed tree into typed records.
        /// DateParseHandling.None keeps timestamp strings as plain strings, so they are not
        /// rewritten as DateTime values. Defaults and nulls are always written, so every property
        /// appears in output. Unknown members are ignored on read, which is why presence is
        /// enforced separately by the required-property lists.
        /// </summary>
        static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Only the value is validated here; anything the serializer throws propagates to the
        /// caller.
        /// </summary>
        internal static byte[] Serialize<T>(T value) where T : class
        {
            if (value == null) throw new ArgumentNullException("value");
            // The trailing newline makes the file end with a line break; Read accepts it because
            // whitespace after the root object is not a token.
            string json = JsonConvert.SerializeObject(value, SERIALIZER_SETTINGS) + Environment.NewLine;
            return STRICT_UTF8.GetBytes(json);
        }

        /// <summary>
        /// Reads a run file with allowLegacySpecialMissionTaxSnapshot set to false;
        /// ReadCompletedRun differs only in passing true to the validator.
        /// </summary>
        internal static RunHistoryFileReadResult<RunRecordV1> ReadRun(string path)
        {
            return ReadRun(path, false);
        }

        /// <summary>
        /// Same pipeline as ReadRun, but the validator is told to allow the legacy special-mission
        /// tax snapshot.
        /// </summary>
        internal static RunHistoryFileReadResult<RunRecordV1> ReadCompletedRun(string path)
        {
            return ReadRun(path, true);
        }

        /// <summary>
        /// Each probe reads and parses the whole file, so a version-1 file is read three times by
        /// the probes before the final read. Anything no probe matches goes to the version-1
        /// reader, which supplies the error: a missing file becomes Missing, schemaVersion 5
        /// becomes FutureSchema (5 &gt; 1), and 0 becomes UnsupportedPastSchema.
        /// </summary>
        static RunHistoryFileReadResult<RunRecordV1> ReadRun(string path, bool allowLegacySpecialMissionTaxSnapshot)
        {
            // Probes run newest first. Each matching branch still passes its version number to
            // Read, so Read re-checks the version under its strict parser rather than trusting
            // this loose probe.
            if (HasRunSchemaVersion(path, 4))
            {
                return UpcastRunResult(Read<RunRecordV4>(
                    path,
                    "LazyWitchFactory.Run",
                    4,
                    delegate (RunRecordV4 value)
                    {
                        return RunHistoryValidation.ValidateRun(value, allowLegacySpecialMissionTaxSnapshot);
                    },
                    FindFutureStatsSchema,
                    RUN_V4_REQUIRED_PROPERTIES));
            }

            if (HasRunSchemaVersion(path, 3))
            {
                return UpcastRunResult(Read<RunRecordV3>(
                    path,
                    "LazyWitchFactory.Run",
                    3,
                    delegate (RunRecordV3 value)
                    {
                        return RunHistoryValidation.ValidateRun(value, allowLegacySpecialMissionTaxSnapshot);
                    },
                    FindFutureStatsSchema,
                    RUN_V3_REQUIRED_PROPERTIES));
            }

            if (HasRunSchemaVersion(path, 2))
            {
                return UpcastRunResult(Read<RunRecordV2>(
                    path,
                    "LazyWitchFactory.Run",
                    2,
                    delegate (RunRecordV2 value)
                    {
                        return RunHistoryValidation.ValidateRun(value, allowLegacySpecialMissionTaxSnapshot);
                    },
                    FindFutureStatsSchema,
                    RUN_V2_REQUIRED_PROPERTIES));
            }

            // Version-1 path; it needs no upcast because Read already returns the base record
            // type.
            return Read(
                path,
                "LazyWitchFactory.Run",
                1,
                delegate (RunRecordV1 value)
                {
                    return RunHistoryValidation.ValidateRun(value, allowLegacySpecialMissionTaxSnapshot);
                },
                FindFutureStatsSchema,
                RUN_V1_REQUIRED_PROPERTIES);
        }

        /// <summary>
        /// Cheap version sniff. Any failure (missing file, bad UTF-8, non-object root, malformed
        /// JSON) yields false, so the real diagnosis is left to Read. JObject.Parse here has no
        /// duplicate-key or trailing-content checks; those are enforced only in Read.
        /// </summary>
        static bool HasRunSchemaVersion(string path, int expectedVersion)
        {
            try
            {
                // A file whose root is an array or scalar makes JObject.Parse throw, which lands
                // in the catch below.
                JObject root = JObject.Parse(STRICT_UTF8.GetString(ReadAllBytes(path)));
                var versionToken = root["schemaVersion"];
                // Value<int> throws on an integer outside int range, for example 99999999999. The
                // catch turns that into false, so the file reaches the version-1 Read, which still
                // parses it as a long and reports FutureSchema.
                return versionToken != null && versionToken.Type == JTokenType.Integer
                    && root.Value<int>("schemaVersion") == expectedVersion;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The constraint T : RunRecordV1 lets a V2, V3 or V4 record be passed on as its version-1
        /// base type without copying. RawBytes, the found version and the failure details carry
        /// over unchanged.
        /// </summary>
        static RunHistoryFileReadResult<RunRecordV1> UpcastRunResult<T>(RunHistoryFileReadResult<T> result) where T : RunRecordV1
        {
            // Missing results carry no bytes or version, so they are rebuilt from the path alone.
            if (result.Status == RunHistoryFileReadStatus.Missing)
            {
                return RunHistoryFileReadResult<RunRecordV1>.Missing(result.Path);
            }

            if (result.Status == RunHistoryFileReadStatus.ValidSupported)
            {
                // A valid result always has FoundSchemaVersion set by Read. The checked cast
                // cannot overflow, because Read only reports a version equal to an int it was
                // given.
                return RunHistoryFileReadResult<RunRecordV1>.Valid(
                    result.Path,
                    result.Value,
                    result.RawBytes,
                    checked((int)result.FoundSchemaVersion.Value));
            }

            // Every other status keeps its code, reason string and exception, so callers see the
            // same failure whichever record version was attempted.
            return RunHistoryFileReadResult<RunRecordV1>.FromFailure(
                result.Path,
                result.Status,
                result.RawBytes,
                result.FoundSchemaVersion,
                result.FailureReason,
                result.Exception);
        }

        /// <summary>
        /// The lifecycle journal has one supported schema and no nested schema to check, so null is
        /// passed for the nested-future check.
        /// </summary>
        internal static RunHistoryFileReadResult<RunLifecycleV1> ReadLifecycle(string path)
        {
            return Read<RunLifecycleV1>(
                path,
                "LazyWitchFactory.RunLifecycle",
                1,
                RunHistoryValidation.ValidateLifecycle,
                null,
                LIFECYCLE_REQUIRED_PROPERTIES);
        }

        /// <summary>
        /// Pipeline whose order decides which failure wins: I/O, then empty file, UTF-8, JSON
        /// syntax, root shape, file type, schema version, nested schema, required properties,
        /// deserialization, and finally the caller's validator. RawBytes is attached from the point
        /// the bytes are read, and FoundSchemaVersion from the point it has been parsed, so callers
        /// can keep or hash a broken file.
        /// </summary>
        static RunHistoryFileReadResult<T> Read<T>(
            string path,
            string expectedFileType,
            int supportedSchemaVersion,
            Func<T, string> validate,
            Func<JObject, string> findNestedFuture,
            IEnumerable<string> requiredProperties)
            where T : class
        {
            // The two not-found handlers must stay ahead of the IsIoFailure filter, because both
            // exception types are IOExceptions and would otherwise be reported as ReadFailed
            // instead of Missing.
            byte[] raw;
            try
            {
                raw = ReadAllBytes(path);
            }
            catch (FileNotFoundException)
            {
                return RunHistoryFileReadResult<T>.Missing(path);
            }
            catch (DirectoryNotFoundException)
            {
                return RunHistoryFileReadResult<T>.Missing(path);
            }
            catch (Exception exception) when (IsIoFailure(exception))
            {
                // Covers other IOExceptions, including the too-large and ended-early errors thrown
                // by ReadAllBytes, and access denials.
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.IoFailure, null, null, "ReadFailed", exception);
            }
            catch (Exception exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnexpectedFailure, null, null, "UnexpectedReadFailure", exception);
            }

            // A zero-length file, such as one truncated during a write, is treated as invalid JSON
            // and not as missing.
            if (raw.Length == 0)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.InvalidJson, raw, null, "EmptyFile", null);
            }

            string json;
            try
            {
                // Strict decoding throws on any invalid byte sequence instead of substituting
                // characters.
                json = STRICT_UTF8.GetString(raw);
            }
            catch (DecoderFallbackException exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.InvalidJson, raw, null, "InvalidUtf8", exception);
            }

            JObject root;
            try
            {
                // This reader is strict where the probe was not. Duplicate property names raise a
                // JsonReaderException and therefore MalformedJson, comments are skipped, and dates
                // stay as strings.
                using (var textReader = new StringReader(json))
                using (var reader = new JsonTextReader(textReader)
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    JToken token = JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        LineInfoHandling = LineInfoHandling.Load
                    });
                    // After the root token, any further token means a second JSON value follows,
                    // for example two objects back to back. Trailing whitespace alone makes Read()
                    // return false.
                    if (reader.Read())
                    {
                        return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.InvalidJson, raw, null, "TrailingJsonContent", null);
                    }

                    // A syntactically valid array or scalar root is a semantic error, not a JSON
                    // error.
                    root = token as JObject;
                    if (root == null)
                    {
                        return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, null, "RootMustBeObject", null);
                    }
                }
            }
            catch (JsonReaderException exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.InvalidJson, raw, null, "MalformedJson", exception);
            }
            catch (Exception exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnexpectedFailure, raw, null, "UnexpectedJsonParseFailure", exception);
            }

            // The file type must be a JSON string equal to the expected tag under ordinal,
            // case-sensitive comparison. A number or a differently cased tag is rejected.
            JToken fileTypeToken = root["fileType"];
            if (fileTypeToken == null || fileTypeToken.Type != JTokenType.String || !string.Equals(fileTypeToken.Value<string>(), expectedFileType, StringComparison.Ordinal))
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, null, "UnexpectedFileType", null);
            }

            // The version must be a JSON integer token; "4" as a string or 4.0 as a float fails
            // here.
            JToken schemaToken = root["schemaVersion"];
            if (schemaToken == null || schemaToken.Type != JTokenType.Integer)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, null, "MissingOrInvalidSchemaVersion", null);
            }

            long schemaVersion;
            // An integer token too large for a long, one Json.NET holds as a big integer, fails
            // TryParse and is classed as a future version with no recorded number.
            if (!long.TryParse(schemaToken.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out schemaVersion))
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnsupportedFuture, raw, null, "FutureSchemaOutOfRange", null);
            }

            // Versions above the supported one are UnsupportedFuture. Lower ones, including zero
            // and negatives, are SemanticInvalid. For example, with supported version 3, a value
            // of 4 gives FutureSchema and a value of 2 gives UnsupportedPastSchema.
            if (schemaVersion > supportedSchemaVersion)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnsupportedFuture, raw, schemaVersion, "FutureSchema", null);
            }
            if (schemaVersion != supportedSchemaVersion)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, schemaVersion, "UnsupportedPastSchema", null);
            }

            // Cannot overflow here, since schemaVersion now equals an int.
            var supportedSchemaValue = checked((int)schemaVersion);
            // Runs before the required-property checks, so a snapshot written by a newer stats
            // format is reported as UnsupportedFuture rather than as a missing property.
            string nestedFutureReason = findNestedFuture != null ? findNestedFuture(root) : null;
            if (!string.IsNullOrEmpty(nestedFutureReason))
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnsupportedFuture, raw, supportedSchemaValue, nestedFutureReason, null);
            }

            // Checks presence only. A property that is present with value null passes here, and
            // its value is left to deserialization and validation.
            string missingProperty = FindMissingProperty(root, requiredProperties);
            if (missingProperty != null)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, supportedSchemaValue, "MissingRequiredProperty:" + missingProperty, null);
            }

            // The nested checks skip collections that are absent or not arrays, so one routine
            // serves all run versions. Shape errors in those collections fall through to ToObject
            // below.
            string missingNestedProperty = FindMissingNestedProperty(root, expectedFileType);
            if (missingNestedProperty != null)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, supportedSchemaValue, "MissingRequiredNestedProperty:" + missingNestedProperty, null);
            }

            T value;
            try
            {
                // Uses the shared settings, so unknown properties are ignored. A JSON value that
                // cannot convert to the target member type surfaces as JsonSerializationException.
                value = root.ToObject<T>(JsonSerializer.Create(SERIALIZER_SETTINGS));
            }
            catch (JsonSerializationException exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, supportedSchemaValue, "JsonValueTypeMismatch", exception);
            }
            catch (Exception exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnexpectedFailure, raw, supportedSchemaValue, "UnexpectedDeserializeFailure", exception);
            }

            string validationReason;
            try
            {
                // The validator returns null or empty for a valid record, or a reason code.
                // Anything it throws is captured rather than propagated.
                validationReason = validate(value);
            }
            catch (Exception exception)
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.UnexpectedFailure, raw, supportedSchemaValue, "UnexpectedValidationFailure", exception);
            }

            // The validator's own reason string becomes the FailureReason unchanged.
            if (!string.IsNullOrEmpty(validationReason))
            {
                return RunHistoryFileReadResult<T>.FromFailure(path, RunHistoryFileReadStatus.SemanticInvalid, raw, supportedSchemaValue, validationReason, null);
            }

            // Valid is reached only after every check above has passed.
            return RunHistoryFileReadResult<T>.Valid(path, value, raw, supportedSchemaValue);
        }

        /// <summary>
        /// Flags a statsSnapshot written with a stats schema newer than 1. A missing, non-object or
        /// non-integer snapshot returns null here, leaving those cases to the required-property and
        /// deserialization steps.
        /// </summary>
        static string FindFutureStatsSchema(JObject root)
        {
            JObject statsSnapshot = root["statsSnapshot"] as JObject;
            if (statsSnapshot == null)
            {
                return null;
            }

            JToken schemaToken = statsSnapshot["schemaVersion"];
            if (schemaToken == null || schemaToken.Type != JTokenType.Integer)
            {
                return null;
            }

            long statsSchemaVersion;
            // As with the root version, an integer beyond long range is treated as future and gets
            // a fixed reason suffix.
            if (!long.TryParse(schemaToken.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out statsSchemaVersion))
            {
                return "FutureStatsSnapshotSchema:OutOfRange";
            }

            // Version 1 and anything lower pass. For example, 2 returns
            // "FutureStatsSnapshotSchema:2" and 1 returns null.
            if (statsSchemaVersion <= 1)
            {
                return null;
            }

            return "FutureStatsSnapshotSchema:" + statsSchemaVersion.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first absent name in list order, so only one missing property is reported
        /// per read.
        /// </summary>
        static string FindMissingProperty(JObject root, IEnumerable<string> requiredProperties)
        {
            foreach (string name in requiredProperties)
            {
                // Property returns null only when the key is absent, so explicit nulls count as
                // present.
                if (root.Property(name) == null)
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a dotted path to the first missing nested property, such as
        /// "taxSlots[2].effectId" or "statsSnapshot.items[0].itemId", or null when everything
        /// checked is present.
        /// </summary>
        static string FindMissingNestedProperty(JObject root, string fileType)
        {
            // The generation sub-object is checked for every file type; it is skipped if it is not
            // an object.
            string missingBound = FindMissingObjectProperty(root, "runHistoryGeneration", GENERATION_REQUIRED_PROPERTIES);
            if (missingBound != null) return missingBound;
            // Lifecycle files stop after the generation check, since everything below applies only
            // to run records.
            if (!string.Equals(fileType, "LazyWitchFactory.Run", StringComparison.Ordinal)) return null;
            string missing = FindMissingArrayElementProperty(root, "repaymentMilestones", REPAYMENT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "taxSlots", TAX_SLOT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "pactHistory", PACT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "completedTrades", TRADE_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "leaseHistory", LEASE_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "pactAcquisitionContexts", PACT_ACQUISITION_CONTEXT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            // The offer rows' own properties are checked before the options and bonus lists inside
            // them, so a row missing "options" is reported before its contents are examined.
            missing = FindMissingArrayElementProperty(root, "pactOfferEvents", PACT_OFFER_EVENT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            // Done after the row check above, so the options array being inspected is known to be
            // present.
            missing = FindMissingPactOfferNestedProperty(root);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "uniqueObjectInstances", UNIQUE_OBJECT_INSTANCE_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingArrayElementProperty(root, "uniqueObjectEvents", UNIQUE_OBJECT_EVENT_REQUIRED_PROPERTIES);
            if (missing != null) return missing;
            missing = FindMissingUniqueObjectNestedProperty(root, "uniqueObjectInstances");
            if (missing != null) return missing;
            missing = FindMissingUniqueObjectNestedProperty(root, "uniqueObjectEvents");
            if (missing != null) return missing;
            // A statsSnapshot that is null or not an object is left for deserialization and
            // validation to judge.
            JObject stats = root["statsSnapshot"] as JObject;
            if (stats == null)
            {
                return null;
            }

            // Stats paths are prefixed so they read as full paths, for example
            // "statsSnapshot.cashFlows[1].kind".
            string statsMissing = FindMissingProperty(stats, STATS_REQUIRED_PROPERTIES);
            if (statsMissing != null) return "statsSnapshot." + statsMissing;
            missing = FindMissingArrayElementProperty(stats, "items", STATS_ITEM_REQUIRED_PROPERTIES);
            if (missing != null) return "statsSnapshot." + missing;
            missing = FindMissingArrayElementProperty(stats, "resources", STATS_RESOURCE_REQUIRED_PROPERTIES);
            if (missing != null) return "statsSnapshot." + missing;
            missing = FindMissingArrayElementProperty(stats, "cashFlows", STATS_CASH_FLOW_REQUIRED_PROPERTIES);
            if (missing != null) return "statsSnapshot." + missing;
            missing = FindMissingArrayElementProperty(stats, "craftConfiguration", STATS_CRAFT_REQUIRED_PROPERTIES);
            if (missing != null) return "statsSnapshot." + missing;
            return null;
        }

        /// <summary>
        /// Walks two levels inside pactOfferEvents. A missing bonus field yields a path such as
        /// "pactOfferEvents[1].options[0].offeredBonuses[3].rewardId". Non-object rows and options
        /// are skipped.
        /// </summary>
        static string FindMissingPactOfferNestedProperty(JObject root)
        {
            JArray offers = root["pactOfferEvents"] as JArray;
            if (offers == null) return null;
            for (int i = 0; i < offers.Count; i++)
            {
                JObject offer = offers[i] as JObject;
                if (offer == null) continue;
                // The returned path is relative to the offer, such as "options[0].pactId", so the
                // row index is prefixed here.
                string missing = FindMissingArrayElementProperty(offer, "options", PACT_OFFER_OPTION_REQUIRED_PROPERTIES);
                if (missing != null) return string.Format("pactOfferEvents[{0}].{1}", i, missing);
                missing = FindMissingArrayElementProperty(offer, "bonusGrantResults", PACT_BONUS_GRANT_RESULT_REQUIRED_PROPERTIES);
                if (missing != null) return string.Format("pactOfferEvents[{0}].{1}", i, missing);
                // Iterated separately because the call above checks only each option's own
                // properties, not the bonuses nested inside it.
                JArray options = offer["options"] as JArray;
                if (options == null) continue;
                for (int j = 0; j < options.Count; j++)
                {
                    JObject option = options[j] as JObject;
                    if (option == null) continue;
                    missing = FindMissingArrayElementProperty(option, "offeredBonuses", PACT_OFFERED_BONUS_REQUIRED_PROPERTIES);
                    if (missing != null) return string.Format("pactOfferEvents[{0}].options[{1}].{2}", i, j, missing);
                }
            }
            return null;
        }

        /// <summary>
        /// Shared by instances and events, since both carry demands and rewards arrays. The
        /// collection name is used as the path prefix, for example
        /// "uniqueObjectEvents[4].rewards[0].grantedId".
        /// </summary>
        static string FindMissingUniqueObjectNestedProperty(JObject root, string collectionName)
        {
            JArray rows = root[collectionName] as JArray;
            if (rows == null) return null;
            for (int i = 0; i < rows.Count; i++)
            {
                JObject row = rows[i] as JObject;
                if (row == null) continue;
                string missing = FindMissingArrayElementProperty(row, "demands", UNIQUE_OBJECT_DEMAND_REQUIRED_PROPERTIES);
                if (missing != null) return string.Format("{0}[{1}].{2}", collectionName, i, missing);
                missing = FindMissingArrayElementProperty(row, "rewards", UNIQUE_OBJECT_REWARD_REQUIRED_PROPERTIES);
                if (missing != null) return string.Format("{0}[{1}].{2}", collectionName, i, missing);
            }
            return null;
        }

        /// <summary>
        /// Returns "propertyName.member" for the first missing member of a child object. An absent
        /// or non-object child returns null.
        /// </summary>
        static string FindMissingObjectProperty(JObject root, string propertyName, IEnumerable<string> requiredProperties)
        {
            JObject child = root[propertyName] as JObject;
            if (child == null) return null;
            string missingProperty = FindMissingProperty(child, requiredProperties);
            return missingProperty == null ? null : propertyName + "." + missingProperty;
        }

        /// <summary>
        /// Checks each object element of an array. Non-object elements and a missing or non-array
        /// property are skipped, and the first gap is returned with its index, such as
        /// "repaymentMilestones[0].order".
        /// </summary>
        static string FindMissingArrayElementProperty(JObject root, string propertyName, IEnumerable<string> requiredProperties)
        {
            JArray array = root[propertyName] as JArray;
            if (array == null)
            {
                return null;
            }

            for (int index = 0; index < array.Count; index++)
            {
                // Null or scalar elements are not flagged here; deserialization or validation
                // decides about them.
                JObject element = array[index] as JObject;
                if (element == null)
                {
                    continue;
                }

                string missingProperty = FindMissingProperty(element, requiredProperties);
                if (missingProperty != null)
                {
                    // The index is zero-based, matching the array position in the file.
                    return string.Format("{0}[{1}].{2}", propertyName, index, missingProperty);
                }
            }

            return null;
        }

        /// <summary>
        /// Opens the file read-only and allows other readers while denying writers. It sizes the
        /// buffer from the stream length and loops because a single Read may return fewer bytes
        /// than asked for.
        /// </summary>
        static byte[] ReadAllBytes(string path)
        {
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                FileOptions.SequentialScan))
            {
                // Guards the int cast below, since a byte array cannot be indexed beyond int
                // range; the IOException is reported by Read as ReadFailed.
                if (stream.Length > int.MaxValue)
                {
                    throw new IOException("Run history file is too large. Path=" + path);
                }
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                // A file that shrinks while being read makes Read return 0 before the buffer is
                // full, which throws rather than returning a partly zero buffer.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new EndOfStreamException("Run history read ended early. Path=" + path);
                    offset += read;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Hashes exactly the bytes given, for example the RawBytes kept on a read result. The
        /// result is always 64 lowercase hex characters, two per byte of the 32-byte digest.
        /// </summary>
        internal static string CalculateSha256(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            using (SHA256 sha = SHA256.Create())
            {
                // Disposing the SHA256 instance after one hash avoids sharing hash state between
                // callers.
                byte[] hash = sha.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    // The "x2" format pads each byte to two digits, so 0x0A becomes "0a" and the
                    // string length stays fixed.
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Used as an exception filter in Read. It classes access denials with IOExceptions so both
        /// report IoFailure, while other exception types fall through to UnexpectedFailure.
        /// </summary>
        static bool IsIoFailure(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException;
        }
    }
}
