/*
 * Keeps the upload queue as one JSON file per run in three folders: Pending for payloads waiting
 * to go, Receipts for accepted ones and Rejected for refused ones. TryEnqueue adds a pending file
 * unless the run already has a receipt, rejection or pending file. ReadPending returns valid
 * pending items, oldest first. TryMarkSent and TryMarkRejected write the final record first and
 * only then remove the pending file. Every write goes through a temporary copy that is verified
 * before and after the move, and every read rechecks file type, schema, ids, timestamps and, for
 * pending files, the payload hash and decoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    /// <summary>
    /// The error field must pass IsSafeErrorCode both when written and when read back.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTelemetryRejectionV1
    {
        [JsonProperty("fileType", Order = 0, Required = Required.Always)] public string fileType;
        [JsonProperty("schemaVersion", Order = 1, Required = Required.Always)] public int schemaVersion;
        [JsonProperty("runId", Order = 2, Required = Required.Always)] public string runId;
        [JsonProperty("payloadSha256", Order = 3, Required = Required.Always)] public string payloadSha256;
        [JsonProperty("error", Order = 4, Required = Required.Always)] public string error;
        [JsonProperty("rejectedAtUtc", Order = 5, Required = Required.Always)] public string rejectedAtUtc;
    }

    /// <summary>
    /// A snapshot of one pending file as ReadPending saw it. TryMarkSent and TryMarkRejected use
    /// its path and hash to act only on that same file.
    /// </summary>
    internal sealed class RunTelemetryOutboxItem
    {
        private readonly byte[] _bodyBytes;

        internal string FilePath { get; }
        internal string RunId { get; }
        internal string PayloadSha256 { get; }
        internal DateTimeOffset CreatedAtUtc { get; }
        internal TelemetryClientContext ClientContext { get; }
        internal int PayloadSchemaVersion { get; }
        /// <summary>
        /// Returns a fresh copy on each access, so callers cannot change the stored body; each
        /// access allocates a new array.
        /// </summary>
        internal byte[] BodyBytes => (byte[])_bodyBytes.Clone();

        internal RunTelemetryOutboxItem(string filePath, string runId, string payloadSha256, DateTimeOffset createdAtUtc, TelemetryClientContext clientContext, int payloadSchemaVersion, byte[] bodyBytes)
        {
            FilePath = filePath;
            RunId = runId;
            PayloadSha256 = payloadSha256;
            CreatedAtUtc = createdAtUtc;
            ClientContext = clientContext;
            PayloadSchemaVersion = payloadSchemaVersion;
            // A null body throws, and the array is copied, so later changes to the caller's array
            // do not reach the item.
            _bodyBytes = (byte[])(bodyBytes ?? throw new ArgumentNullException(nameof(bodyBytes))).Clone();
        }
    }

    internal sealed class RunTelemetryOutboxStore
    {
        private const int FileBufferSize = 4096;
        private const string PendingSuffix = ".run.analytics.outbox.json";
        private const string ReceiptSuffix = ".run.analytics.sent.json";
        private const string RejectionSuffix = ".run.analytics.rejected.json";
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Include
        };

        internal string TelemetryDirectoryPath { get; }
        internal string PendingDirectoryPath { get; }
        internal string ReceiptDirectoryPath { get; }
        internal string RejectedDirectoryPath { get; }

        internal RunTelemetryOutboxStore(string persistentDataRoot, string telemetryRelativePath)
        {
            TelemetryDirectoryPath = ResolveBelowPersistentDataRoot(persistentDataRoot, telemetryRelativePath);
            PendingDirectoryPath = Path.Combine(TelemetryDirectoryPath, "RunOutbox", "Pending");
            ReceiptDirectoryPath = Path.Combine(TelemetryDirectoryPath, "RunOutbox", "Receipts");
            RejectedDirectoryPath = Path.Combine(TelemetryDirectoryPath, "RunOutbox", "Rejected");
        }

        /// <summary>
        /// Returns true when the run ends up tied to this exact payload: already sent or rejected
        /// with the same hash, already pending with the same identity, or newly written. Any
        /// mismatch returns false and changes nothing.
        /// </summary>
        internal bool TryEnqueue(string runId, RunAnalyticsProjectionResult projection, DateTimeOffset createdAtUtc)
        {
            if (!TryNormalizeRunId(runId, out string normalizedRunId) || projection == null) return false;
            byte[] bodyBytes = projection.BodyBytes;
            int bodyLength = bodyBytes.Length;
            // The body is limited to between 1 and 262144 bytes; TryValidate checks the same range
            // again on every read.
            if (bodyLength <= 0 || bodyLength > 262144) return false;
            var pending = new RunTelemetryOutboxV1
            {
                fileType = "LazyWitchFactory.RunTelemetryOutbox",
                schemaVersion = 1,
                runId = normalizedRunId,
                payloadSha256 = projection.BodySha256,
                createdAtUtc = FormatUtc(createdAtUtc),
                clientContext = ToRecord(projection.ClientContext),
                payloadBase64 = Convert.ToBase64String(bodyBytes)
            };
            // Validating before writing checks the hash against the bytes, decodes the payload and
            // compares its run id, variant and version with the context, so a bad projection never
            // reaches disk.
            if (!TryValidate(pending, out _, out _, out _)) return false;
            // Final states take priority over pending: a run with a receipt or rejection is never
            // queued again, and true here only signals that the same payload was already handled.
            if (TryReadReceipt(GetReceiptPath(normalizedRunId), out RunTelemetryReceiptV1 receipt))
                return string.Equals(receipt.payloadSha256, projection.BodySha256, StringComparison.Ordinal);
            if (TryReadRejection(GetRejectionPath(normalizedRunId), out RunTelemetryRejectionV1 rejection))
                return string.Equals(rejection.payloadSha256, projection.BodySha256, StringComparison.Ordinal);

            string path = GetPendingPath(normalizedRunId);
            // HasSameIdentity ignores createdAtUtc, so enqueueing the same payload again later
            // returns true without rewriting the file.
            if (TryReadPending(path, out RunTelemetryOutboxV1 existing)) return HasSameIdentity(existing, pending);
            try
            {
                byte[] pendingBytes = Serialize(pending);
                // The 524288-byte file limit leaves room for the encoded body. A 262144-byte body
                // becomes 349528 base64 characters, plus the other JSON fields.
                if (pendingBytes.Length > 524288) return false;
                return TryWriteNewOrVerifySame(path, pendingBytes, pending);
            }
            catch { return false; }
        }

        /// <summary>
        /// Invalid or unreadable files are skipped and left on disk. Pending files whose run
        /// already has a receipt or rejection with the same hash are deleted as leftovers.
        /// </summary>
        internal IReadOnlyList<RunTelemetryOutboxItem> ReadPending()
        {
            var items = new List<RunTelemetryOutboxItem>();
            foreach (string path in EnumerateFiles(PendingDirectoryPath, "*" + PendingSuffix))
            {
                if (!TryReadPending(path, out RunTelemetryOutboxV1 pending) || !TryValidate(pending, out byte[] body, out DateTimeOffset createdAt, out int schemaVersion)) continue;
                if (TryReadReceipt(GetReceiptPath(pending.runId), out RunTelemetryReceiptV1 receipt) && string.Equals(receipt.payloadSha256, pending.payloadSha256, StringComparison.Ordinal))
                {
                    TryDeleteExactFile(path);
                    continue;
                }
                if (TryReadRejection(GetRejectionPath(pending.runId), out RunTelemetryRejectionV1 rejection) && string.Equals(rejection.payloadSha256, pending.payloadSha256, StringComparison.Ordinal))
                {
                    TryDeleteExactFile(path);
                    continue;
                }
                items.Add(new RunTelemetryOutboxItem(path, pending.runId, pending.payloadSha256, createdAt, ToContext(pending.clientContext), schemaVersion, body));
            }
            // Sorted by creation time, then by run id in ordinal order, so ties always come back
            // in the same order.
            return items.OrderBy(value => value.CreatedAtUtc).ThenBy(value => value.RunId, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// True if any valid pending, receipt or rejection file exists for the run, whatever its
        /// payload; invalid files count as absent.
        /// </summary>
        internal bool Contains(string runId)
        {
            if (!TryNormalizeRunId(runId, out string normalized)) return false;
            return TryReadPending(GetPendingPath(normalized), out _) || TryReadReceipt(GetReceiptPath(normalized), out _) || TryReadRejection(GetRejectionPath(normalized), out _);
        }

        /// <summary>
        /// The item's path must resolve to the expected pending path for its run id, compared
        /// without case on backslash platforms; otherwise nothing is written.
        /// </summary>
        internal bool TryMarkSent(RunTelemetryOutboxItem item, DateTimeOffset acceptedAtUtc)
        {
            if (item == null || !TryNormalizeRunId(item.RunId, out string normalized)) return false;
            string expectedPendingPath = GetPendingPath(normalized);
            if (!string.Equals(Path.GetFullPath(item.FilePath), Path.GetFullPath(expectedPendingPath), PathComparison)) return false;
            var receipt = new RunTelemetryReceiptV1
            {
                fileType = "LazyWitchFactory.RunTelemetryReceipt",
                schemaVersion = 1,
                runId = normalized,
                payloadSha256 = item.PayloadSha256,
                acceptedAtUtc = FormatUtc(acceptedAtUtc)
            };
            try
            {
                string receiptPath = GetReceiptPath(normalized);
                // An existing receipt with a different hash blocks the call; one with the same
                // hash is reused without rewriting.
                if (TryReadReceipt(receiptPath, out RunTelemetryReceiptV1 existingReceipt))
                {
                    if (!string.Equals(existingReceipt.payloadSha256, item.PayloadSha256, StringComparison.Ordinal)) return false;
                }
                else if (!TryWriteNewOrVerifySame(receiptPath, Serialize(receipt), receipt)) return false;
                // A pending file that is already gone counts as done, so repeating the call after
                // success still returns true.
                if (!TryReadPending(expectedPendingPath, out RunTelemetryOutboxV1 pending)) return true;
                // If the pending file now holds a different hash, it is kept rather than deleted
                // under a receipt for another payload, and the call returns false.
                if (!string.Equals(pending.payloadSha256, item.PayloadSha256, StringComparison.Ordinal)) return false;
                // The result is whether the pending file is gone afterwards.
                return TryDeleteExactFile(expectedPendingPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Follows the same steps as TryMarkSent but writes a rejection record, and the error code
        /// must pass IsSafeErrorCode before anything is done.
        /// </summary>
        internal bool TryMarkRejected(RunTelemetryOutboxItem item, string error, DateTimeOffset rejectedAtUtc)
        {
            if (item == null || !TryNormalizeRunId(item.RunId, out string normalized) || !IsSafeErrorCode(error)) return false;
            string expectedPendingPath = GetPendingPath(normalized);
            if (!string.Equals(Path.GetFullPath(item.FilePath), Path.GetFullPath(expectedPendingPath), PathComparison)) return false;
            var rejection = new RunTelemetryRejectionV1
            {
                fileType = "LazyWitchFactory.RunTelemetryRejection",
                schemaVersion = 1,
                runId = normalized,
                payloadSha256 = item.PayloadSha256,
                error = error,
                rejectedAtUtc = FormatUtc(rejectedAtUtc)
            };
            try
            {
                string rejectionPath = GetRejectionPath(normalized);
                if (TryReadRejection(rejectionPath, out RunTelemetryRejectionV1 existingRejection))
                {
                    if (!string.Equals(existingRejection.payloadSha256, item.PayloadSha256, StringComparison.Ordinal)) return false;
                }
                else if (!TryWriteNewOrVerifySame(rejectionPath, Serialize(rejection), rejection)) return false;
                if (!TryReadPending(expectedPendingPath, out RunTelemetryOutboxV1 pending)) return true;
                if (!string.Equals(pending.payloadSha256, item.PayloadSha256, StringComparison.Ordinal)) return false;
                return TryDeleteExactFile(expectedPendingPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes only pending files and their temporary copies. Receipts and rejections stay, so
        /// Contains still reports those runs.
        /// </summary>
        internal void DeleteAllPending()
        {
            foreach (string path in EnumerateFiles(PendingDirectoryPath, "*" + PendingSuffix)) TryDeleteExactFile(path);
            foreach (string path in EnumerateFiles(PendingDirectoryPath, "*" + PendingSuffix + ".tmp.*")) TryDeleteExactFile(path);
        }

        /// <summary>
        /// Writes a new file, or accepts an existing one that matches, and never overwrites.
        /// File.Move throws IOException when the target exists, and the existing file then decides
        /// the result. Other exceptions rise to the caller's catch.
        /// </summary>
        private bool TryWriteNewOrVerifySame<T>(string path, byte[] bytes, T expected) where T : class
        {
            string temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory)) return false;
                Directory.CreateDirectory(directory);
                WriteBytesDurably(temporaryPath, bytes);
                if (!TryReadAndValidateExpected(temporaryPath, expected)) return false;
                try { File.Move(temporaryPath, path); }
                catch (IOException) { return TryReadAndValidateExpected(path, expected); }
                return TryReadAndValidateExpected(path, expected);
            }
            finally { TryDeleteExactFile(temporaryPath); }
        }

        /// <summary>
        /// Receipts and rejections match on run id and hash, plus the error for rejections, and
        /// ignore timestamps, so an equal record written at another time still counts. An unknown
        /// type returns false.
        /// </summary>
        private bool TryReadAndValidateExpected<T>(string path, T expected) where T : class
        {
            if (expected is RunTelemetryOutboxV1 pending)
                return TryReadPending(path, out RunTelemetryOutboxV1 actual) && HasSameIdentity(actual, pending);
            if (expected is RunTelemetryReceiptV1 receipt)
                return TryReadReceipt(path, out RunTelemetryReceiptV1 actual) && string.Equals(actual.runId, receipt.runId, StringComparison.Ordinal) && string.Equals(actual.payloadSha256, receipt.payloadSha256, StringComparison.Ordinal);
            if (expected is RunTelemetryRejectionV1 rejection)
                return TryReadRejection(path, out RunTelemetryRejectionV1 actual) && string.Equals(actual.runId, rejection.runId, StringComparison.Ordinal) && string.Equals(actual.payloadSha256, rejection.payloadSha256, StringComparison.Ordinal) && string.Equals(actual.error, rejection.error, StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// Compares run id, hash, base64 body text and all context fields, leaving createdAtUtc
        /// out.
        /// </summary>
        private static bool HasSameIdentity(RunTelemetryOutboxV1 left, RunTelemetryOutboxV1 right)
        {
            return left != null && right != null && string.Equals(left.runId, right.runId, StringComparison.Ordinal) && string.Equals(left.payloadSha256, right.payloadSha256, StringComparison.Ordinal) && string.Equals(left.payloadBase64, right.payloadBase64, StringComparison.Ordinal) && ContextsEqual(left.clientContext, right.clientContext);
        }

        private static bool ContextsEqual(RunTelemetryClientContextV1 left, RunTelemetryClientContextV1 right)
        {
            return left != null && right != null && string.Equals(left.installationId, right.installationId, StringComparison.Ordinal) && left.modDetected == right.modDetected && left.modDetectionVersion == right.modDetectionVersion && string.Equals(left.buildVariant, right.buildVariant, StringComparison.Ordinal) && string.Equals(left.appVersion, right.appVersion, StringComparison.Ordinal) && left.steamAppId == right.steamAppId && left.developmentBuild == right.developmentBuild && left.steamBuildId == right.steamBuildId;
        }

        /// <summary>
        /// Checks the envelope fields first, then decodes the body, bounds its length, recomputes
        /// its hash and decodes the payload. The out values are meaningful only on true.
        /// </summary>
        private static bool TryValidate(RunTelemetryOutboxV1 value, out byte[] bodyBytes, out DateTimeOffset createdAtUtc, out int payloadSchemaVersion)
        {
            bodyBytes = null;
            createdAtUtc = default;
            payloadSchemaVersion = 0;
            if (value == null || !string.Equals(value.fileType, "LazyWitchFactory.RunTelemetryOutbox", StringComparison.Ordinal) || value.schemaVersion != 1 || !TryNormalizeRunId(value.runId, out string normalizedRunId) || !string.Equals(value.runId, normalizedRunId, StringComparison.Ordinal) || !IsLowerSha256(value.payloadSha256) || !TryParseCanonicalUtc(value.createdAtUtc, out createdAtUtc) || !TryValidateContext(value.clientContext)) return false;
            // A null body becomes empty text, which decodes to zero bytes and fails the length
            // check.
            try { bodyBytes = Convert.FromBase64String(value.payloadBase64 ?? string.Empty); }
            catch (FormatException) { return false; }
            int length = bodyBytes.Length;
            if (length <= 0 || length > 262144) return false;
            if (!string.Equals(RunAnalyticsPayloadV2Codec.CalculateSha256(bodyBytes), value.payloadSha256, StringComparison.Ordinal)) return false;
            RunAnalyticsPayloadV2 payload;
            // Payload versions are tried from newest to oldest: the V5, V4 and V3 codecs first,
            // then the V2 reader, which must report ValidSupported. The first that reads sets
            // payloadSchemaVersion.
            if (RunAnalyticsPayloadV5Codec.TryRead(bodyBytes, out RunAnalyticsPayloadV5 v5)) { payload = v5; payloadSchemaVersion = 5; }
            else if (RunAnalyticsPayloadV4Codec.TryRead(bodyBytes, out RunAnalyticsPayloadV4 v4)) { payload = v4; payloadSchemaVersion = 4; }
            else if (RunAnalyticsPayloadV3Codec.TryRead(bodyBytes, out RunAnalyticsPayloadV3 v3)) { payload = v3; payloadSchemaVersion = 3; }
            else
            {
                RunAnalyticsPayloadV2ReadResult read = RunAnalyticsPayloadV2Codec.Read(bodyBytes);
                if (read.Status != RunAnalyticsPayloadV2ReadStatus.ValidSupported) return false;
                payload = read.Value;
                payloadSchemaVersion = 2;
            }
            // The run id is compared ignoring case; build variant and app version must match the
            // stored context exactly.
            return string.Equals(payload.runId, value.runId, StringComparison.OrdinalIgnoreCase) && string.Equals(payload.buildVariant, value.clientContext.buildVariant, StringComparison.Ordinal) && string.Equals(payload.appVersion, value.clientContext.appVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the same rules the context store uses for sidecars, so a context accepted there
        /// is accepted here.
        /// </summary>
        private static bool TryValidateContext(RunTelemetryClientContextV1 value)
        {
            return value != null && IsCanonicalVersion4Uuid(value.installationId) && value.modDetectionVersion >= 1 && !string.IsNullOrWhiteSpace(value.buildVariant) && value.buildVariant.Length <= 64 && RunAnalyticsPayloadV2Validation.IsValidAppVersion(value.appVersion) && value.steamAppId != 0 && value.steamBuildId >= 0;
        }

        /// <summary>
        /// Reads up to 524288 bytes and validates fully, so a pending file whose hash or payload no
        /// longer checks out reads as absent.
        /// </summary>
        private static bool TryReadPending(string path, out RunTelemetryOutboxV1 value)
        {
            value = null;
            if (!TryReadJson(path, 524288, out JObject root)) return false;
            try
            {
                value = root.ToObject<RunTelemetryOutboxV1>(JsonSerializer.Create(SERIALIZER_SETTINGS));
                return TryValidate(value, out _, out _, out _);
            }
            catch { value = null; return false; }
        }

        /// <summary>
        /// Receipts are capped at 8192 bytes and need a normalized run id, a lowercase hex hash and
        /// a canonical UTC time.
        /// </summary>
        private static bool TryReadReceipt(string path, out RunTelemetryReceiptV1 value)
        {
            value = null;
            if (!TryReadJson(path, 8192, out JObject root)) return false;
            try
            {
                value = root.ToObject<RunTelemetryReceiptV1>(JsonSerializer.Create(SERIALIZER_SETTINGS));
                return value != null && string.Equals(value.fileType, "LazyWitchFactory.RunTelemetryReceipt", StringComparison.Ordinal) && value.schemaVersion == 1 && TryNormalizeRunId(value.runId, out string normalized) && string.Equals(value.runId, normalized, StringComparison.Ordinal) && IsLowerSha256(value.payloadSha256) && TryParseCanonicalUtc(value.acceptedAtUtc, out _);
            }
            catch { value = null; return false; }
        }

        /// <summary>
        /// Rejections pass the same checks as receipts, plus the error code check.
        /// </summary>
        private static bool TryReadRejection(string path, out RunTelemetryRejectionV1 value)
        {
            value = null;
            if (!TryReadJson(path, 8192, out JObject root)) return false;
            try
            {
                value = root.ToObject<RunTelemetryRejectionV1>(JsonSerializer.Create(SERIALIZER_SETTINGS));
                return value != null && string.Equals(value.fileType, "LazyWitchFactory.RunTelemetryRejection", StringComparison.Ordinal) && value.schemaVersion == 1 && TryNormalizeRunId(value.runId, out string normalized) && string.Equals(value.runId, normalized, StringComparison.Ordinal) && IsLowerSha256(value.payloadSha256) && IsSafeErrorCode(value.error) && TryParseCanonicalUtc(value.rejectedAtUtc, out _);
            }
            catch { value = null; return false; }
        }

        /// <summary>
        /// Accepts a length from 1 to maximumBytes and reads the whole file with a loop. It then
        /// needs strict UTF-8, ignores comments, refuses repeated properties and trailing content,
        /// and requires an object root.
        /// </summary>
        private static bool TryReadJson(string path, int maximumBytes, out JObject root)
        {
            root = null;
            byte[] bytes;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize, FileOptions.SequentialScan))
                {
                    if (stream.Length <= 0 || stream.Length > maximumBytes) return false;
                    bytes = new byte[checked((int)stream.Length)];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) return false;
                        offset += read;
                    }
                }
            }
            catch { return false; }
            try
            {
                using (var textReader = new StringReader(STRICT_UTF8.GetString(bytes)))
                using (var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None })
                {
                    JToken token = JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore, DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    if (reader.Read()) return false;
                    root = token as JObject;
                    return root != null;
                }
            }
            catch { root = null; return false; }
        }

        /// <summary>
        /// Maps WriterAppVersion to appVersion and IsDevelopmentBuild to developmentBuild, matching
        /// the context store's mapping.
        /// </summary>
        private static RunTelemetryClientContextV1 ToRecord(TelemetryClientContext context)
        {
            return new RunTelemetryClientContextV1
            {
                installationId = context.InstallationId,
                modDetected = context.ModDetected,
                modDetectionVersion = context.ModDetectionVersion,
                buildVariant = context.BuildVariant,
                appVersion = context.WriterAppVersion,
                steamAppId = context.SteamAppId,
                developmentBuild = context.IsDevelopmentBuild,
                steamBuildId = context.SteamBuildId
            };
        }

        private static TelemetryClientContext ToContext(RunTelemetryClientContextV1 value)
        {
            return new TelemetryClientContext(value.installationId, value.modDetected, value.modDetectionVersion, value.buildVariant, value.appVersion, value.steamAppId, value.developmentBuild, value.steamBuildId);
        }

        /// <summary>
        /// Normalized ids are already lowercase, so all three folders use the same file stem for a
        /// run.
        /// </summary>
        private static string GetFileStem(string runId)
        {
            return runId.ToLowerInvariant();
        }

        private string GetPendingPath(string runId)
        {
            return Path.Combine(PendingDirectoryPath, GetFileStem(runId) + PendingSuffix);
        }

        private string GetReceiptPath(string runId)
        {
            return Path.Combine(ReceiptDirectoryPath, GetFileStem(runId) + ReceiptSuffix);
        }

        private string GetRejectionPath(string runId)
        {
            return Path.Combine(RejectedDirectoryPath, GetFileStem(runId) + RejectionSuffix);
        }

        /// <summary>
        /// Accepts only the 36-character hyphenated form and outputs it in lowercase.
        /// </summary>
        private static bool TryNormalizeRunId(string value, out string normalized)
        {
            normalized = null;
            if (!Guid.TryParseExact(value, "D", out Guid parsed)) return false;
            normalized = parsed.ToString("D");
            return true;
        }

        /// <summary>
        /// The input must already be lowercase canonical, with version digit 4 at index 14 and a
        /// variant digit of 8, 9, a or b at index 19.
        /// </summary>
        private static bool IsCanonicalVersion4Uuid(string value)
        {
            if (!TryNormalizeRunId(value, out string normalized) || !string.Equals(value, normalized, StringComparison.Ordinal)) return false;
            return normalized[14] == '4' && "89ab".IndexOf(normalized[19]) >= 0;
        }

        /// <summary>
        /// Needs exactly 64 characters from 0-9 and a-f, so an uppercase digit such as A fails.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char character in value)
            {
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Allows 1 to 64 characters of lowercase letters, digits and underscore; for example
        /// timeout_42 passes, while Timeout or time-out fails.
        /// </summary>
        private static bool IsSafeErrorCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
            foreach (char character in value)
            {
                if (!((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '_')) return false;
            }
            return true;
        }

        private static string FormatUtc(DateTimeOffset value)
        {
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only text that FormatUtc would produce passes, so a non-zero offset or a shortened
        /// fraction fails.
        /// </summary>
        private static bool TryParseCanonicalUtc(string value, out DateTimeOffset parsed)
        {
            parsed = default;
            return !string.IsNullOrWhiteSpace(value) && DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) && parsed.Offset == TimeSpan.Zero && string.Equals(FormatUtc(parsed), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes compact JSON with no byte-order mark, in the property order fixed by the
        /// attributes.
        /// </summary>
        private static byte[] Serialize<T>(T value) where T : class
        {
            return STRICT_UTF8.GetBytes(JsonConvert.SerializeObject(value, SERIALIZER_SETTINGS));
        }

        /// <summary>
        /// A missing folder or any enumeration error gives an empty list. Results are built in full
        /// and sorted in ordinal order, so callers can delete files while walking the list.
        /// </summary>
        private static IReadOnlyList<string> EnumerateFiles(string directory, string pattern)
        {
            try { return Directory.Exists(directory) ? Directory.EnumerateFiles(directory, pattern).OrderBy(path => path, StringComparer.Ordinal).ToArray() : Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Uses the same containment rule as the context store: the trailing separator in the
        /// prefix rejects sibling folders and the root itself.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(string persistentDataRoot, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(persistentDataRoot)) throw new ArgumentException("A persistent data root is required.", nameof(persistentDataRoot));
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) throw new InvalidOperationException("Telemetry paths must be relative to persistent data.");
            string root = Path.GetFullPath(persistentDataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            string prefix = root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, PathComparison)) throw new InvalidOperationException("The telemetry path escaped persistent data.");
            return full;
        }

        /// <summary>
        /// A backslash separator means Windows, where paths compare without regard to case.
        /// </summary>
        private static StringComparison PathComparison => Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// CreateNew throws if the file exists, and write-through plus Flush(true) asks for the
        /// bytes to reach disk before the caller verifies the file.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileBufferSize, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Returns true when no file exists at the path afterwards, including when none existed to
        /// begin with; any error gives false.
        /// </summary>
        private static bool TryDeleteExactFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); return !File.Exists(path); }
            catch { return false; }
        }
    }
}
