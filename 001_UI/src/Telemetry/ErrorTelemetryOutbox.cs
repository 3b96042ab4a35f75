/*
 * Keeps error telemetry events as JSON files on disk until they are sent in batches and
 * acknowledged. A recorded event goes into a Pending folder, or is merged into a matching pending
 * file. TryGetOrCreateBatch groups pending events into a file in Batches and hands that same batch
 * out until TryMarkBatchSucceeded deletes it, or TryMarkBatchRejected copies it into Rejected;
 * both remove the batch's pending events. The recording, batching, marking and reading calls each
 * take an exclusive lock file first, reread and validate the folders, and write through a verified
 * temp-file routine. A schema 2 outbox also owns a schema 1 outbox in a sibling folder, locks it,
 * drains it and counts it against the same limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Telemetry
{
    internal sealed class ErrorTelemetryOutbox
    {
        /// <summary>
        /// Buffer size for file streams, and also the largest diagnostics file ReadBounded will
        /// accept.
        /// </summary>
        private const int FileBufferSize = 4096;
        /// <summary>
        /// Limits used by TryPruneKnownArchives: at most 524288 bytes (512 KiB) and 16 JSON files
        /// across Quarantine and Rejected, after which the oldest are deleted.
        /// </summary>
        private const long MaximumKnownArchiveBytes = 524288L;
        private const int MaximumKnownArchiveFiles = 16;
        /// <summary>
        /// Opened with FileShare.None, so while one lease holds it, any other attempt to open it
        /// fails and that caller gets no lease.
        /// </summary>
        private const string WriterLockFileName = "ErrorTelemetry.writer.lock";
        private const string DiagnosticsFileName = "ErrorTelemetry.diagnostics.json";
        /// <summary>
        /// No byte order mark, and throwOnInvalidBytes is set, so decoding malformed bytes throws
        /// instead of substituting characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Used only for the diagnostics file; events and batches are serialized by
        /// ErrorTelemetryCodec.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Holds this outbox's lock stream plus, for a schema 2 outbox, the lease on the legacy
        /// outbox, so that one using block releases both.
        /// </summary>
        private sealed class WriterLease : IDisposable
        {
            private readonly IDisposable _current;
            private readonly IDisposable _legacy;

            internal WriterLease(IDisposable current, IDisposable legacy)
            {
                _current = current;
                _legacy = legacy;
            }

            public void Dispose()
            {
                // The current lock is released before the legacy one, the reverse of the order
                // TryAcquireWriterLease takes them in.
                _current.Dispose();
                _legacy?.Dispose();
            }
        }

        /// <summary>
        /// A pending event as read from disk: the exact bytes are kept for size accounting and to
        /// work out how much a rewrite grows the file.
        /// </summary>
        private sealed class PendingFile
        {
            internal string Path { get; }
            internal byte[] Bytes { get; }
            internal ErrorTelemetryEventV1 Value { get; }

            internal PendingFile(string path, byte[] bytes, ErrorTelemetryEventV1 value)
            {
                Path = path; Bytes = bytes; Value = value;
            }
        }

        /// <summary>
        /// A batch as read from disk; Bytes is what TryMarkBatchRejectedLocked copies into Rejected
        /// and compares against an earlier copy.
        /// </summary>
        private sealed class BatchFile
        {
            internal string Path { get; }
            internal byte[] Bytes { get; }
            internal ErrorTelemetryBatchV1 Value { get; }

            internal BatchFile(string path, byte[] bytes, ErrorTelemetryBatchV1 value)
            {
                Path = path; Bytes = bytes; Value = value;
            }
        }

        private readonly string _expectedBuildVariant;
        private readonly int _maximumPendingEvents;
        private readonly long _maximumPendingBytes;
        private readonly string _persistentDataRoot;
        private readonly string _pendingDirectory;
        private readonly string _batchesDirectory;
        private readonly string _rejectedDirectory;
        private readonly string _writerLockPath;
        private readonly string _diagnosticsPath;
        private readonly int _schemaVersion;
        /// <summary>
        /// True when files that fail validation should be moved aside instead of making the whole
        /// read fail.
        /// </summary>
        private readonly bool _recoverUnreadable;
        /// <summary>
        /// Set only for schema 2: the schema 1 outbox in the sibling ErrorOutbox folder, which it
        /// locks together with this one and drains into batches.
        /// </summary>
        private readonly ErrorTelemetryOutbox _legacy;
        /// <summary>
        /// Flipped on every TryGetOrCreateBatch call, so the legacy and current outboxes take turns
        /// being asked first for a batch.
        /// </summary>
        private bool _preferLegacy = true;

        /// <summary>
        /// Absolute path, checked to lie below the persistent data root.
        /// </summary>
        internal string OutboxDirectory { get; }

        /// <summary>
        /// Validates the limits and the root, resolves all folder paths, and for schema 2 builds
        /// the nested legacy outbox. The root check runs before the build variant check, so a bad
        /// outbox path throws even when the variant is also missing.
        /// </summary>
        internal ErrorTelemetryOutbox(
            string persistentDataRoot,
            string outboxRelativePath,
            string expectedBuildVariant,
            int maximumPendingEvents = 200,
            long maximumPendingBytes = 5L * 1024L * 1024L,
            int schemaVersion = 1,
            bool recoverUnreadable = false)
        {
            if (maximumPendingEvents < 1)
                throw new ArgumentOutOfRangeException(nameof(maximumPendingEvents));
            // The byte limit must be at least 32768 bytes, which is also the largest single
            // pending file ReadBounded accepts.
            if (maximumPendingBytes < 32L * 1024L)
                throw new ArgumentOutOfRangeException(nameof(maximumPendingBytes));
            if (string.IsNullOrWhiteSpace(persistentDataRoot))
                throw new ArgumentException("A persistent data root is required.", nameof(persistentDataRoot));
            _persistentDataRoot = Path.GetFullPath(persistentDataRoot);
            OutboxDirectory = ResolveBelowPersistentDataRoot(
                _persistentDataRoot, outboxRelativePath);
            if (string.IsNullOrWhiteSpace(expectedBuildVariant))
                throw new ArgumentException("A Build Variant is required.", nameof(expectedBuildVariant));
            _expectedBuildVariant = expectedBuildVariant;
            _maximumPendingEvents = maximumPendingEvents;
            _maximumPendingBytes = maximumPendingBytes;
            _pendingDirectory = Path.Combine(OutboxDirectory, "Pending");
            _batchesDirectory = Path.Combine(OutboxDirectory, "Batches");
            _rejectedDirectory = Path.Combine(OutboxDirectory, "Rejected");
            _writerLockPath = Path.Combine(OutboxDirectory, WriterLockFileName);
            _diagnosticsPath = Path.Combine(OutboxDirectory, DiagnosticsFileName);
            if (schemaVersion != 1 && schemaVersion != 2)
                throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            _schemaVersion = schemaVersion;
            // Schema 2 always recovers unreadable files, as does the legacy outbox it creates,
            // which passes true here.
            _recoverUnreadable = recoverUnreadable ||
                (schemaVersion == 2);
            if (schemaVersion == 2)
            {
                if (Path.GetFileName(OutboxDirectory) != "ErrorOutboxV2")
                    throw new ArgumentException("V2 requires its separate ErrorOutboxV2 directory.", nameof(outboxRelativePath));
                // The legacy path is the sibling of the V2 folder: for example
                // "Telemetry/ErrorOutboxV2" gives a parent of "Telemetry" and a legacy outbox at
                // "Telemetry/ErrorOutbox".
                string parent = Path.GetDirectoryName(outboxRelativePath) ?? string.Empty;
                _legacy = new ErrorTelemetryOutbox(
                    persistentDataRoot, Path.Combine(parent, "ErrorOutbox"),
                    expectedBuildVariant, maximumPendingEvents, maximumPendingBytes,
                    1, true);
            }
        }

        /// <summary>
        /// Stores one event. It either merges it into a pending event with the same aggregation
        /// key, or writes it as a new file. It returns false on any validation, lock, read,
        /// capacity or write failure.
        /// </summary>
        internal bool TryRecord(ErrorTelemetryEventV1 incoming)
        {
            // A null event gives a null schemaVersion here, which never equals an int, so null
            // input returns false.
            if (incoming?.schemaVersion != _schemaVersion) return false;
            if (!ErrorTelemetryCodec.TryValidateEvent(
                    incoming, _expectedBuildVariant, DateTimeOffset.UtcNow, out string _))
                return false;

            using (IDisposable lease = TryAcquireWriterLease())
            {
                if (lease == null) return false;
                // The reads run in order and stop at the first failure. Pending files whose error
                // ids appear in a rejected batch are deleted before any merging.
                if (!TryReadBatches(out List<BatchFile> batches) ||
                    !TryReadRejectedBatches(out List<BatchFile> rejectedBatches) ||
                    !TryReadPending(out List<PendingFile> pending) ||
                    !TryDeleteQuarantinedPending(pending, rejectedBatches))
                    return false;
                // Events already inside an unacknowledged batch are protected: they must not be
                // merged into, since the batch holds an older copy, and capacity pruning must not
                // delete them.
                HashSet<string> protectedErrorIds = GetBatchedErrorIds(batches);
                // Pending is ordered by file path, so when several files could aggregate, the one
                // whose name sorts first ordinally is chosen.
                PendingFile candidate = pending.FirstOrDefault(item =>
                    !protectedErrorIds.Contains(item.Value.errorId) &&
                    CanAggregate(item.Value, incoming));
                if (candidate != null)
                {
                    ErrorTelemetryEventV1 updated = candidate.Value.Clone();
                    // Counts saturate: a stored count of 2147483000 plus 1000 overflows, so the
                    // result is clamped to int.MaxValue.
                    try
                    { updated.occurrenceCount = checked(updated.occurrenceCount + incoming.occurrenceCount); }
                    catch (OverflowException) { updated.occurrenceCount = int.MaxValue; }
                    // An earlier first occurrence moves both firstOccurredAtUtc and occurredAtUtc
                    // back. A later last occurrence only extends lastOccurredAtUtc.
                    if (ParseUtc(incoming.firstOccurredAtUtc) < ParseUtc(updated.firstOccurredAtUtc))
                    {
                        updated.firstOccurredAtUtc = incoming.firstOccurredAtUtc;
                        updated.occurredAtUtc = incoming.firstOccurredAtUtc;
                    }
                    if (ParseUtc(incoming.lastOccurredAtUtc) > ParseUtc(updated.lastOccurredAtUtc))
                        updated.lastOccurredAtUtc = incoming.lastOccurredAtUtc;
                    if (updated is ErrorTelemetryEventV2 mergedArrival &&
                        incoming is ErrorTelemetryEventV2 replacementArrival)
                    {
                        // For schema 2 the merged sequence range widens to cover both. Existing
                        // detail is kept, and incoming detail is copied in only when the stored
                        // event has none.
                        mergedArrival.context.firstSequence = Math.Min(
                            mergedArrival.context.firstSequence, replacementArrival.context.firstSequence);
                        mergedArrival.context.lastSequence = Math.Max(
                            mergedArrival.context.lastSequence, replacementArrival.context.lastSequence);
                        if (mergedArrival.detail == null)
                            mergedArrival.detail = replacementArrival.detail?.Clone();
                    }
                    byte[] serialized;
                    try { serialized = ErrorTelemetryCodec.SerializeEvent(updated); }
                    catch { return false; }
                    // Adding the candidate keeps TryEnforceCapacity from pruning the very file
                    // about to be rewritten.
                    protectedErrorIds.Add(candidate.Value.errorId);
                    // Only growth is reserved: an old file of 1000 bytes rewritten to 1040
                    // reserves 40 bytes, and a rewrite that shrinks reserves 0.
                    if (!TryEnforceCapacity(protectedErrorIds, reservedBytes:Math.Max(0, serialized.Length - candidate.Bytes.Length))) return false;
                    // Capacity is checked again after the write, with no reservation, so the call
                    // only succeeds if the outbox ends within its limits.
                    return TryWriteEvent(candidate.Path, serialized, overwrite: true) &&
                        TryEnforceCapacity(protectedErrorIds);
                }

                // A new event's file name is its errorId. If that file already exists, the event
                // is treated as a duplicate and refused rather than overwritten.
                string eventPath = Path.Combine(_pendingDirectory, incoming.errorId + ".error.json");
                if (File.Exists(eventPath)) return false;
                byte[] bytes;
                try { bytes = ErrorTelemetryCodec.SerializeEvent(incoming); }
                catch { return false; }
                // Room is reserved for one more event and its full size before writing. For
                // example, with a limit of 200 and 200 unprotected files, the oldest one is pruned
                // first.
                if (!TryEnforceCapacity(protectedErrorIds, reservedEvents:1, reservedBytes:bytes.Length)) return false;
                return TryWriteEvent(eventPath, bytes, overwrite: false) &&
                    TryEnforceCapacity(protectedErrorIds);
            }
        }

        /// <summary>
        /// Returns true with a null batch when there is nothing to send. With a legacy outbox, both
        /// are locked, and the one asked first alternates between calls.
        /// </summary>
        internal bool TryGetOrCreateBatch(
            out ErrorTelemetryBatchFile? batchFile)
        {
            batchFile = null;
            using (IDisposable lease = TryAcquireWriterLease())
            {
                if (lease == null) return false;
                if (_legacy == null) return TryGetOrCreateBatchLocked(out batchFile);
                ErrorTelemetryOutbox first = _preferLegacy ? _legacy : this;
                ErrorTelemetryOutbox second = _preferLegacy ? this : _legacy;
                _preferLegacy = !_preferLegacy;
                // A true result with no batch means the first outbox is empty, so the second one
                // is tried. If the first fails outright, the second is still tried.
                if (first.TryGetOrCreateBatchLocked(out batchFile) && batchFile.HasValue) return true;
                return second.TryGetOrCreateBatchLocked(out batchFile);
            }
        }

        /// <summary>
        /// Expects the caller to hold the writer lease. It returns the oldest existing batch, or
        /// builds and writes a new one from pending events.
        /// </summary>
        private bool TryGetOrCreateBatchLocked(out ErrorTelemetryBatchFile? batchFile)
        {
            batchFile = null;
            if (!TryReadBatches(out List<BatchFile> batches) ||
                !TryReadRejectedBatches(out List<BatchFile> rejectedBatches) ||
                !TryReadPending(out List<PendingFile> pending) ||
                !TryDeleteQuarantinedPending(pending, rejectedBatches))
                return false;
            // While any batch exists, it is returned again instead of a new one being built. Only
            // one batch is outstanding per outbox until it is marked succeeded or rejected.
            if (batches.Count > 0)
            {
                // Oldest by creation time, with ties broken by batchId in ordinal order so the
                // choice is stable.
                BatchFile existing = batches
                    .OrderBy(item => ParseUtc(item.Value.createdAtUtc))
                    .ThenBy(item => item.Value.batchId, StringComparer.Ordinal).First();
                batchFile = new ErrorTelemetryBatchFile(
                    existing.Path, existing.Bytes, existing.Value.Clone());
                return true;
            }
            if (pending.Count == 0) return true;

            ErrorTelemetryBatchV1 batch = new ErrorTelemetryBatchV1
            {
                fileType = ErrorTelemetrySchema.BatchFileType,
                schemaVersion = _schemaVersion,
                batchId = Guid.NewGuid().ToString("D"),
                createdAtUtc = DateTimeOffset.UtcNow.ToString(
                    "O", CultureInfo.InvariantCulture),
                events = new List<ErrorTelemetryEventV1>()
            };
            byte[] encoded = null;
            // Oldest first occurrence first, ties by errorId. The oldest event fixes the context
            // that every other event in the batch must match.
            PendingFile[] ordered = pending
                .OrderBy(candidate => ParseUtc(candidate.Value.firstOccurredAtUtc))
                .ThenBy(candidate => candidate.Value.errorId, StringComparer.Ordinal)
                .ToArray();
            ErrorTelemetryEventV1 batchContext = ordered[0].Value;
            foreach (PendingFile item in ordered.Where(candidate =>
                MatchesBatchContext(candidate.Value, batchContext)))
            {
                // At most 20 events per batch.
                if (batch.events.Count >= 20) break;
                batch.events.Add(item.Value.Clone());
                try
                {
                    // The whole batch is reserialized after each addition. The last size that fit
                    // stays in encoded, so an event that pushes it past 131072 bytes, or fails to
                    // serialize, is dropped and batching stops.
                    byte[] candidateBytes = ErrorTelemetryCodec.SerializeBatch(batch);
                    if (candidateBytes.Length > 131072)
                    {
                        batch.events.RemoveAt(batch.events.Count - 1);
                        break;
                    }
                    encoded = candidateBytes;
                }
                catch
                {
                    batch.events.RemoveAt(batch.events.Count - 1);
                    break;
                }
            }
            // Fails when even the oldest matching event alone cannot be serialized within the size
            // limit. That event then blocks new batches from this outbox until it is removed.
            if (batch.events.Count == 0 || encoded == null) return false;

            // The file is named by batchId, which TryReadBatchDirectory requires when reading it
            // back.
            string batchPath = Path.Combine(_batchesDirectory, batch.batchId + ".error-batch.json");
            if (!TryWriteBatch(batchPath, encoded)) return false;
            batchFile = new ErrorTelemetryBatchFile(batchPath, encoded, batch.Clone());
            return true;
        }

        internal bool TryMarkBatchSucceeded(string batchId)
        {
            // Only the lowercase hyphenated form of a non-empty GUID is accepted before any lock
            // is taken.
            if (!IsCanonicalUuid(batchId)) return false;
            using (IDisposable lease = TryAcquireWriterLease())
            {
                if (lease == null) return false;
                // The current outbox is tried first, then the legacy one. A batch id found in
                // neither returns false.
                return TryMarkBatchSucceededLocked(batchId) ||
                    (_legacy != null && _legacy.TryMarkBatchSucceededLocked(batchId));
            }
        }

        /// <summary>
        /// Deletes the acknowledged events' pending files before the batch file. If a failure stops
        /// it between the two, the batch is still listed and a retry repeats the work, skipping
        /// files already gone.
        /// </summary>
        private bool TryMarkBatchSucceededLocked(string batchId)
        {
            if (!TryReadBatches(out List<BatchFile> batches)) return false;
            BatchFile batch = batches.FirstOrDefault(item =>
                string.Equals(item.Value.batchId, batchId, StringComparison.Ordinal));
            if (batch == null) return false;
            try
            {
                foreach (ErrorTelemetryEventV1 ackedEvent in batch.Value.events)
                {
                    string eventPath = Path.Combine(_pendingDirectory, ackedEvent.errorId + ".error.json");
                    if (File.Exists(eventPath)) File.Delete(eventPath);
                }
                File.Delete(batch.Path);
                // Success means the batch file is really gone, not just that Delete did not throw.
                return !File.Exists(batch.Path);
            }
            catch { return false; }
        }

        /// <summary>
        /// Both the batch id and the error code are checked before locking, since the code becomes
        /// part of a file name.
        /// </summary>
        internal bool TryMarkBatchRejected(string batchId, string errorCode)
        {
            if (!IsCanonicalUuid(batchId) || !IsSafeErrorCode(errorCode)) return false;
            using (IDisposable lease = TryAcquireWriterLease())
            {
                if (lease == null) return false;
                return TryMarkBatchRejectedLocked(batchId, errorCode) ||
                    (_legacy != null && _legacy.TryMarkBatchRejectedLocked(batchId, errorCode));
            }
        }

        /// <summary>
        /// Copies the batch into Rejected as "&lt;batchId&gt;.&lt;errorCode&gt;.error-batch.json",
        /// then deletes its pending events and the batch itself.
        /// </summary>
        private bool TryMarkBatchRejectedLocked(string batchId, string errorCode)
        {
            if (!TryReadBatches(out List<BatchFile> batches)) return false;
            BatchFile batch = batches.FirstOrDefault(item =>
                string.Equals(item.Value.batchId, batchId, StringComparison.Ordinal));
            if (batch == null) return false;
            string rejectedPath = Path.Combine(
                _rejectedDirectory, batchId + "." + errorCode + ".error-batch.json");
            try
            {
                // A retry finds the rejected copy already there and continues only if it matches
                // the batch byte for byte. A copy of different content, or one over 131072 bytes
                // that reads as empty, makes it fail.
                if (File.Exists(rejectedPath))
                {
                    if (!ByteArraysEqual(
                            batch.Bytes, ReadBounded(rejectedPath, 131072)))
                        return false;
                }
                else if (!TryWriteBatch(rejectedPath, batch.Bytes))
                {
                    return false;
                }

                // Deleting these is not strictly required: TryDeleteQuarantinedPending would also
                // remove any pending event whose id is listed in a rejected batch.
                foreach (ErrorTelemetryEventV1 rejectedEvent in batch.Value.events)
                {
                    string eventPath = Path.Combine(_pendingDirectory, rejectedEvent.errorId + ".error.json");
                    if (File.Exists(eventPath)) File.Delete(eventPath);
                }
                File.Delete(batch.Path);
                return !File.Exists(batch.Path) && File.Exists(rejectedPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes this instance's whole outbox folder without taking the writer lease. The legacy
        /// outbox of a schema 2 instance is a different folder and is left in place.
        /// </summary>
        internal bool TryClearAllOwnedData()
        {
            try
            {
                string expected = Path.GetFullPath(OutboxDirectory);
                string persistentRoot = _persistentDataRoot
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // On platforms whose separator is a backslash, paths are compared
                // case-insensitively; elsewhere case matters.
                StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                string expectedDirectoryName = _schemaVersion == 2
                    ? "ErrorOutboxV2"
                    : "ErrorOutbox";
                // Deletion is refused unless the folder lies below the root and its last segment
                // is exactly ErrorOutbox or ErrorOutboxV2, matching the schema.
                if (!expected.StartsWith(
                        persistentRoot + Path.DirectorySeparatorChar, comparison) ||
                    !string.Equals(Path.GetFileName(expected),
                        expectedDirectoryName, StringComparison.Ordinal))
                    return false;
                if (Directory.Exists(expected)) Directory.Delete(expected, true);
                return !Directory.Exists(expected);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns clones of every pending event, current first and then legacy. Either read
        /// failing gives false and an empty list.
        /// </summary>
        internal bool TryReadPendingEvents(out IReadOnlyList<ErrorTelemetryEventV1> events)
        {
            events = Array.Empty<ErrorTelemetryEventV1>();
            using (IDisposable lease = TryAcquireWriterLease())
            {
                if (lease == null || !TryReadPending(out List<PendingFile> pending)) return false;
                if (_legacy != null)
                {
                    if (!_legacy.TryReadPending(out List<PendingFile> legacy)) return false;
                    pending.AddRange(legacy);
                }
                events = pending.Select(item => item.Value.Clone()).ToArray();
                return true;
            }
        }

        /// <summary>
        /// Takes the legacy lock first, then this outbox's lock. Returns null if either is held
        /// elsewhere or cannot be opened, releasing the legacy lock in that case.
        /// </summary>
        private IDisposable TryAcquireWriterLease()
        {
            FileStream stream = null;
            IDisposable legacy = null;
            try
            {
                if (_legacy != null)
                {
                    legacy = _legacy.TryAcquireWriterLease();
                    if (legacy == null) return null;
                }
                // The lock file lives in the outbox folder, so the folder is created on first use.
                Directory.CreateDirectory(OutboxDirectory);
                stream = new FileStream(
                    _writerLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.None);
                return new WriterLease(stream, legacy);
            }
            catch
            {
                legacy?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Reads every pending file in ordinal path order. A file is valid only if it decodes,
        /// matches this schema, and is named after its own errorId.
        /// </summary>
        private bool TryReadPending(out List<PendingFile> pending)
        {
            pending = new List<PendingFile>();
            // A missing folder simply means no pending events, not a failure.
            if (!Directory.Exists(_pendingDirectory)) return true;
            try
            {
                foreach (string path in Directory
                             .EnumerateFiles(_pendingDirectory, "*.error.json", SearchOption.TopDirectoryOnly)
                             .OrderBy(path => path, StringComparer.Ordinal))
                {
                    // Files of zero bytes or over 32768 bytes come back empty, so they fail
                    // decoding and are routed to Unsupported.
                    byte[] bytes = ReadBounded(path, 32768);
                    ErrorTelemetryReadStatus status =
                        ErrorTelemetryCodec.TryDeserializeEvent(
                            bytes, _expectedBuildVariant, DateTimeOffset.UtcNow,
                            out ErrorTelemetryEventV1 evt, out _);
                    if (status != ErrorTelemetryReadStatus.Valid ||
                        evt.schemaVersion != _schemaVersion ||
                        !string.Equals(Path.GetFileName(path), evt.errorId + ".error.json",
                            StringComparison.Ordinal))
                    {
                        // Without recovery, one bad file makes the whole read fail, and every
                        // operation that reads pending fails with it.
                        if (!_recoverUnreadable) return false;
                        // Files with a future schema, or files that came back empty, go to
                        // Unsupported; everything else goes to Quarantine.
                        if (!TryIsolateUnreadable(
                                path, status == ErrorTelemetryReadStatus.FutureSchema || bytes.Length == 0, false))
                            return false;
                        continue;
                    }
                    pending.Add(new PendingFile(path, bytes, evt));
                }
                return true;
            }
            catch { return false; }
        }

        private bool TryReadBatches(out List<BatchFile> batches)
        {
            return TryReadBatchDirectory(_batchesDirectory, out batches);
        }

        private bool TryReadRejectedBatches(out List<BatchFile> batches)
        {
            return TryReadBatchDirectory(_rejectedDirectory, out batches);
        }

        /// <summary>
        /// Batch files are validated like pending files. The naming rule depends on the folder:
        /// Batches requires "&lt;batchId&gt;.error-batch.json", and Rejected requires
        /// "&lt;batchId&gt;.&lt;code&gt;.error-batch.json" with a safe code.
        /// </summary>
        private bool TryReadBatchDirectory(string directory, out List<BatchFile> batches)
        {
            batches = new List<BatchFile>();
            if (!Directory.Exists(directory)) return true;
            try
            {
                foreach (string path in Directory
                             .EnumerateFiles(directory, "*.error-batch.json", SearchOption.TopDirectoryOnly)
                             .OrderBy(path => path, StringComparer.Ordinal))
                {
                    byte[] bytes = ReadBounded(path, 131072);
                    ErrorTelemetryReadStatus status =
                        ErrorTelemetryCodec.TryDeserializeBatch(
                            bytes, _expectedBuildVariant, DateTimeOffset.UtcNow,
                            out ErrorTelemetryBatchV1 batch, out _);
                    if (status != ErrorTelemetryReadStatus.Valid ||
                        batch.schemaVersion != _schemaVersion ||
                        (string.Equals(directory, _batchesDirectory,
                            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                        !string.Equals(Path.GetFileName(path), batch.batchId + ".error-batch.json",
                            StringComparison.Ordinal)) ||
                        (string.Equals(directory, _rejectedDirectory,
                            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                        !IsValidRejectedBatchFileName(path, batch.batchId)))
                    {
                        if (!_recoverUnreadable) return false;
                        // Isolating a bad batch also moves every pending event file into the same
                        // folder with it.
                        if (!TryIsolateUnreadable(
                                path, status == ErrorTelemetryReadStatus.FutureSchema || bytes.Length == 0, true))
                            return false;
                        continue;
                    }
                    batches.Add(new BatchFile(path, bytes, batch));
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes pending events whose errorId appears in any rejected batch, both from disk and
        /// from the list passed in. An event that was rejected therefore does not come back into a
        /// new batch.
        /// </summary>
        private bool TryDeleteQuarantinedPending(
            List<PendingFile> pending, IEnumerable<BatchFile> rejectedBatches)
        {
            HashSet<string> rejectedErrorIds = GetBatchedErrorIds(rejectedBatches);
            try
            {
                foreach (PendingFile duplicate in pending
                             .Where(candidate => rejectedErrorIds.Contains(candidate.Value.errorId))
                             .ToArray())
                {
                    File.Delete(duplicate.Path);
                    pending.Remove(duplicate);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the whole file, or an empty array when the file is empty, larger than the
        /// maximum, shorter than first reported, or longer after reading. Callers treat an empty
        /// result as unreadable.
        /// </summary>
        private static byte[] ReadBounded(string path, int maximum)
        {
            using (FileStream stream = new FileStream(
                       path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize))
            {
                if (stream.Length <= 0L || stream.Length > maximum) return Array.Empty<byte>();
                byte[] content = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < content.Length)
                {
                    int read = stream.Read(content, offset, content.Length - offset);
                    if (read == 0) return Array.Empty<byte>();
                    offset += read;
                }
                // One more byte being read back means the file grew while it was being read, so
                // the read is rejected.
                return stream.ReadByte() == -1 ? content : Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Moves a file into a fresh GUID-named subfolder of Unsupported or Quarantine, so names
        /// from different isolations cannot collide.
        /// </summary>
        private bool TryIsolateUnreadable(string path, bool future, bool batch)
        {
            try
            {
                string directory = Path.Combine(
                    Path.Combine(OutboxDirectory, future ? "Unsupported" : "Quarantine"),
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                File.Move(path, Path.Combine(directory, Path.GetFileName(path)));
                // For a batch, every pending event file is moved along with it, whether or not
                // that event belongs to the batch.
                if (batch && Directory.Exists(_pendingDirectory))
                    foreach (string eventPath in Directory.EnumerateFiles(
                                 _pendingDirectory, "*.error.json", SearchOption.TopDirectoryOnly))
                        File.Move(eventPath, Path.Combine(directory, Path.GetFileName(eventPath)));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sums every file kept in Quarantine, Unsupported and Rejected. These bytes count against
        /// the pending byte limit but are never pruned there.
        /// </summary>
        private long PreservedBytes()
        {
            long total = 0L;
            foreach (string directoryName in new[] { "Quarantine", "Unsupported", "Rejected" })
            {
                string directory = Path.Combine(OutboxDirectory, directoryName);
                if (!Directory.Exists(directory)) continue;
                foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    total += new FileInfo(path).Length;
                    // Stops early once past the limit, since any larger total already fails the
                    // capacity check.
                    if (total > _maximumPendingBytes) return total;
                }
            }
            return total;
        }

        /// <summary>
        /// Keeps Quarantine and Rejected within 16 JSON files and 524288 bytes by deleting the
        /// oldest first. It does nothing for an outbox that does not recover unreadable files.
        /// Unsupported is never pruned.
        /// </summary>
        private bool TryPruneKnownArchives()
        {
            if (!_recoverUnreadable) return true;
            try
            {
                // Reading rejected batches and pending first lets any unreadable files be isolated
                // and duplicates removed before the archives are counted.
                if (!TryReadRejectedBatches(out List<BatchFile> rejectedBatches) ||
                    !TryReadPending(out List<PendingFile> activePending) ||
                    !TryDeleteQuarantinedPending(activePending, rejectedBatches))
                    return false;
                List<FileInfo> archives = new List<FileInfo>();
                foreach (string directoryName in new[] { "Quarantine", "Rejected" })
                {
                    string root = Path.Combine(OutboxDirectory, directoryName);
                    if (!Directory.Exists(root)) continue;
                    // A reparse point at any level makes pruning fail rather than follow it, so
                    // deletion never leaves the outbox folder.
                    if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return false;
                    // Files are gathered from each root and one level of subfolders, which is the
                    // depth TryIsolateUnreadable creates.
                    archives.AddRange(new DirectoryInfo(root).EnumerateFiles("*.json", SearchOption.TopDirectoryOnly));
                    foreach (DirectoryInfo batch in new DirectoryInfo(root).EnumerateDirectories())
                    {
                        if ((batch.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                        archives.AddRange(batch.EnumerateFiles("*.json", SearchOption.TopDirectoryOnly));
                    }
                }
                long bytes = archives.Sum(file => file.Length);
                int pruned = archives.Count;
                foreach (FileInfo file in archives.OrderBy(file => file.LastWriteTimeUtc))
                {
                    // For example, with 18 archive files totalling 200000 bytes, the two oldest by
                    // last write time are deleted and the loop stops at 16.
                    if (pruned <= MaximumKnownArchiveFiles && bytes <= MaximumKnownArchiveBytes) break;
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    bytes -= file.Length; pruned--; file.Delete();
                }
                // The pruned count is added to the diagnostics file; a failure there does not fail
                // pruning.
                if (archives.Count != pruned) TryIncrementPrunedDiagnostics(archives.Count - pruned);
                // Subfolders left empty are removed. Reparse points are skipped.
                foreach (string directoryName in new[] { "Quarantine", "Rejected" })
                {
                    string root = Path.Combine(OutboxDirectory, directoryName);
                    if (Directory.Exists(root))
                        foreach (DirectoryInfo batch in new DirectoryInfo(root).EnumerateDirectories())
                            if ((batch.Attributes & FileAttributes.ReparsePoint) == 0 &&
                                !batch.EnumerateFileSystemInfos().Any())
                                batch.Delete();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prunes archives, optionally trims schema 2 details, then deletes the oldest unprotected
        /// pending events until the counts plus the reservation fit the limits. It returns whether
        /// they fit at the end.
        /// </summary>
        private bool TryEnforceCapacity(HashSet<string> protectedErrorIds, int reservedEvents = 0, long reservedBytes = 0L)
        {
            // Archives are pruned in both outboxes before anything is measured, since their bytes
            // count toward the limit.
            if (!TryPruneKnownArchives() || (_legacy != null && !_legacy.TryPruneKnownArchives())) return false;
            if (!TryReadPending(out List<PendingFile> pending)) return false;
            // Legacy pending events are counted, and may be pruned, as part of this outbox. Events
            // in legacy batches join the protected set, which the caller's set also keeps.
            if (_legacy != null)
            {
                if (!_legacy.TryReadBatches(out List<BatchFile> legacyBatches) ||
                    !_legacy.TryReadPending(out List<PendingFile> legacyPending)) return false;
                pending.AddRange(legacyPending);
                protectedErrorIds.UnionWith(GetBatchedErrorIds(legacyBatches));
                // Trimming replaces entries in the pending list in place, so the byte total below
                // already reflects the smaller files.
                if (!TryTrimPendingDetails(pending, protectedErrorIds, reservedBytes)) return false;
            }
            long pendingBytes;
            // Preserved archive bytes from both outboxes are included. If they alone exceed the
            // limit, pruning every pending event still cannot succeed.
            try
            { pendingBytes = pending.Sum(item => (long)item.Bytes.Length) + PreservedBytes() + (_legacy?.PreservedBytes() ?? 0L); }
            catch { return false; }
            int pruned = 0;
            // Oldest first occurrence first, ties broken by errorId; protected events are never
            // deleted.
            foreach (PendingFile candidate in pending
                         .Where(item => !protectedErrorIds.Contains(item.Value.errorId))
                         .OrderBy(item => ParseUtc(item.Value.firstOccurredAtUtc))
                         .ThenBy(item => item.Value.errorId, StringComparer.Ordinal))
            {
                // For example, with a limit of 200, 200 pending files and 1 reserved, the count is
                // 201; after one deletion it is 200 and the loop stops, provided the bytes also
                // fit.
                if (pending.Count - pruned + reservedEvents <= _maximumPendingEvents &&
                    pendingBytes + reservedBytes <= _maximumPendingBytes)
                    break;
                try { File.Delete(candidate.Path); }
                catch { return false; }
                pendingBytes -= candidate.Bytes.Length;
                pruned++;
            }
            if (pruned > 0) TryIncrementPrunedDiagnostics(pruned);
            return pending.Count - pruned + reservedEvents <= _maximumPendingEvents &&
                pendingBytes + reservedBytes <= _maximumPendingBytes;
        }

        private void TryIncrementPrunedDiagnostics(int pruned)
        {
            try
            {
                long previous = 0L;
                if (File.Exists(_diagnosticsPath))
                {
                    ErrorTelemetryDiagnosticsV1 existing =
                        JsonConvert.DeserializeObject<ErrorTelemetryDiagnosticsV1>(StrictUtf8.GetString(
                            ReadBounded(_diagnosticsPath, FileBufferSize)));
                    if (existing == null ||
                        existing.fileType != "DorneNix.ErrorDiagnostics" ||
                        existing.schemaVersion != 1 ||
                        existing.totalPrunedEvents < 0) return;
                    previous = existing.totalPrunedEvents;
                }
                ErrorTelemetryDiagnosticsV1 diagnostics = new ErrorTelemetryDiagnosticsV1
                {
                    fileType = "DorneNix.ErrorDiagnostics",
                    schemaVersion = 1,
                    totalPrunedEvents = checked(previous + pruned),
                    updatedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                };
                byte[] bytes = StrictUtf8.GetBytes(
                    JsonConvert.SerializeObject(diagnostics, SerializerSettings) + Environment.NewLine);
                TryWriteAtomic(_diagnosticsPath, bytes, File.Exists(_diagnosticsPath), null);
            }
            catch { }
        }

        /// <summary>
        /// Writes a pending event atomically, checking that the bytes decode as a valid event both
        /// before and after writing.
        /// </summary>
        private bool TryWriteEvent(string path, byte[] bytes, bool overwrite)
        {
            return TryWriteAtomic(path, bytes, overwrite, candidate =>
                ErrorTelemetryCodec.TryDeserializeEvent(
                    candidate, _expectedBuildVariant, DateTimeOffset.UtcNow,
                    out ErrorTelemetryEventV1 _, out string _) ==
                ErrorTelemetryReadStatus.Valid);
        }

        /// <summary>
        /// Never overwrites: writing to an existing batch path fails.
        /// </summary>
        private bool TryWriteBatch(string path, byte[] bytes)
        {
            return TryWriteAtomic(path, bytes, false, candidate =>
                ErrorTelemetryCodec.TryDeserializeBatch(
                    candidate, _expectedBuildVariant, DateTimeOffset.UtcNow,
                    out ErrorTelemetryBatchV1 _, out string _) ==
                ErrorTelemetryReadStatus.Valid);
        }

        /// <summary>
        /// Writes to a GUID-named temp file in the target folder, flushes it to disk, reads it back
        /// and compares it, then moves or replaces it into place and reads the target back again.
        /// Any exception or mismatch returns false.
        /// </summary>
        private static bool TryWriteAtomic(
            string path, byte[] bytes, bool overwrite, Func<byte[], bool> validate)
        {
            string temporaryPath = Path.Combine(
                Path.GetDirectoryName(path) ?? string.Empty,
                Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory)) return false;
                Directory.CreateDirectory(directory);
                // Without overwrite, an existing target fails early, before any bytes are written.
                if (!overwrite && File.Exists(path)) return false;
                // Validating before writing keeps bad content from ever reaching the disk.
                if (validate != null && !validate(bytes)) return false;
                using (FileStream stream = new FileStream(
                           temporaryPath, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, FileBufferSize, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the data past the operating system cache before the file
                    // is reread.
                    stream.Flush(true);
                }
                byte[] writtenTemporary = ReadBounded(temporaryPath, bytes.Length);
                if (!ByteArraysEqual(bytes, writtenTemporary) ||
                    (validate != null && !validate(writtenTemporary)))
                    return false;
                // File.Replace needs the target to exist, which is why overwrite is only used for
                // files that were read from disk.
                if (overwrite) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
                byte[] writtenTarget = ReadBounded(path, bytes.Length);
                return ByteArraysEqual(bytes, writtenTarget) &&
                    (validate == null || validate(writtenTarget));
            }
            catch { return false; }
            finally
            {
                // Removes the temp file when any step before the move failed. Errors here are
                // ignored so the result stays as computed.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }

        /// <summary>
        /// Ordinal set of every errorId listed in the given batches. Duplicates collapse.
        /// </summary>
        private static HashSet<string> GetBatchedErrorIds(IEnumerable<BatchFile> batches)
        {
            return new HashSet<string>(batches
                .SelectMany(batch => batch.Value.events)
                .Select(errorEvent => errorEvent.errorId), StringComparer.Ordinal);
        }

        /// <summary>
        /// Fields that must be identical for two events to share a batch.
        /// </summary>
        private static bool MatchesBatchContext(
            ErrorTelemetryEventV1 candidate, ErrorTelemetryEventV1 expected)
        {
            return candidate.schemaVersion == expected.schemaVersion &&
                string.Equals(candidate.appVersion, expected.appVersion, StringComparison.Ordinal) &&
                string.Equals(candidate.unityVersion, expected.unityVersion, StringComparison.Ordinal) &&
                string.Equals(candidate.buildVariant, expected.buildVariant, StringComparison.Ordinal) &&
                candidate.isDevelopmentBuild == expected.isDevelopmentBuild &&
                candidate.modDetected == expected.modDetected &&
                candidate.modDetectionVersion == expected.modDetectionVersion;
        }

        /// <summary>
        /// Two events aggregate only with the same fingerprint. Two schema 1 events need nothing
        /// more; a schema 1 event never aggregates with a schema 2 one.
        /// </summary>
        internal static bool CanAggregate(
            ErrorTelemetryEventV1 candidate, ErrorTelemetryEventV1 incoming)
        {
            if (!string.Equals(
                    candidate.fingerprint, incoming.fingerprint, StringComparison.Ordinal))
                return false;
            if (!(candidate is ErrorTelemetryEventV2 existingV2 &&
                    incoming is ErrorTelemetryEventV2 incomingV2))
                return candidate.schemaVersion == 1 && incoming.schemaVersion == 1;
            // Schema 2 events must both have recordKind 0, share batch context, launch and
            // environment, and agree on these specific context elements and on operation id, stage
            // and causes.
            return existingV2.recordKind == 0 &&
                incomingV2.recordKind == 0 &&
                MatchesBatchContext(existingV2, incomingV2) &&
                existingV2.context.launchId == incomingV2.context.launchId &&
                existingV2.environment.deviceEpoch == incomingV2.environment.deviceEpoch &&
                existingV2.environment.graphicsStatus == incomingV2.environment.graphicsStatus &&
                existingV2.environment.driverStatus == incomingV2.environment.driverStatus &&
                existingV2.environment.osStatus == incomingV2.environment.osStatus &&
                existingV2.environment.manifestId == incomingV2.environment.manifestId &&
                existingV2.environment.steamBuildId == incomingV2.environment.steamBuildId &&
                existingV2.context.phase == incomingV2.context.phase &&
                existingV2.context.focus == incomingV2.context.focus &&
                existingV2.context.pause == incomingV2.context.pause &&
                existingV2.context.locale == incomingV2.context.locale &&
                existingV2.context.screen[8] == incomingV2.context.screen[8] &&
                existingV2.context.audio[4] == incomingV2.context.audio[4] &&
                existingV2.context.video[2] == incomingV2.context.video[2] &&
                existingV2.context.video[3] == incomingV2.context.video[3] &&
                existingV2.context.font[9] == incomingV2.context.font[9] &&
                existingV2.operation?.id == incomingV2.operation?.id &&
                existingV2.operation?.stage == incomingV2.operation?.stage &&
                SameCauses(existingV2.operation?.causes, incomingV2.operation?.causes);
        }

        /// <summary>
        /// Two null arrays, or the same array, match. Otherwise the outer lengths must match and
        /// the first two values of each inner pair must be equal.
        /// </summary>
        private static bool SameCauses(int[][] left, int[][] right)
        {
            if (left == right) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i][0] != right[i][0] || left[i][1] != right[i][1]) return false;
            return true;
        }

        /// <summary>
        /// Drops detail from the oldest unprotected schema 2 events until detail totals at most
        /// 262144 bytes and pending bytes fit the limit. It returns whether the detail budget alone
        /// is met.
        /// </summary>
        private bool TryTrimPendingDetails(
            List<PendingFile> pending, HashSet<string> protectedIds, long reservedBytes)
        {
            // Detail size is measured with default JSON serialization of the detail object alone,
            // not the codec's own encoding.
            long detailBytes = pending.Where(item =>
                    item.Value is ErrorTelemetryEventV2 v2 && v2.detail != null)
                .Sum(item => (long)StrictUtf8.GetByteCount(
                    JsonConvert.SerializeObject(((ErrorTelemetryEventV2)item.Value).detail)));
            long pendingBytes = pending.Sum(item => (long)item.Bytes.Length) + reservedBytes;
            foreach (PendingFile candidate in pending.OrderBy(item => ParseUtc(item.Value.firstOccurredAtUtc)).ToArray())
            {
                if (detailBytes <= 262144L &&
                    pendingBytes <= _maximumPendingBytes) break;
                if (protectedIds.Contains(candidate.Value.errorId)) continue;
                if (!(candidate.Value is ErrorTelemetryEventV2 v2) || v2.detail == null) continue;
                // The clone is edited so the entry stays unchanged if the rewrite fails.
                ErrorTelemetryEventV2 trimmed = (ErrorTelemetryEventV2)v2.Clone();
                detailBytes -= StrictUtf8.GetByteCount(JsonConvert.SerializeObject(trimmed.detail));
                trimmed.detail = null;
                // Setting bit value 2 in coverage records on the event itself that its detail was
                // dropped.
                trimmed.context.coverage |= 2;
                byte[] replacement;
                try { replacement = ErrorTelemetryCodec.SerializeEvent(trimmed); }
                catch { return false; }
                if (!TryWriteEvent(candidate.Path, replacement, true)) return false;
                // The difference is usually negative, so pendingBytes shrinks toward the limit.
                pendingBytes += replacement.Length - candidate.Bytes.Length;
                pending[pending.IndexOf(candidate)] = new PendingFile(
                    candidate.Path, replacement, trimmed);
            }
            return detailBytes <= 262144L;
        }

        /// <summary>
        /// Requires the round-trip "O" format and throws FormatException otherwise. The stored
        /// events have already passed codec validation.
        /// </summary>
        private static DateTimeOffset ParseUtc(string value)
        {
            return DateTimeOffset.ParseExact(
                value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Canonical means lowercase and hyphenated: an uppercase or brace-wrapped form of a valid
        /// GUID parses, but does not round-trip equal, and is refused.
        /// </summary>
        private static bool IsCanonicalUuid(string value)
        {
            return value != null && Guid.TryParseExact(value, "D", out Guid parsed) &&
                parsed != Guid.Empty && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Allows 1 to 64 characters of lowercase letters, digits and underscore. For example,
        /// "http_429" passes, and "Http-429" fails.
        /// </summary>
        private static bool IsSafeErrorCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
            foreach (char character in value)
                if (!((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') ||
                      character == '_')) return false;
            return true;
        }

        /// <summary>
        /// For "&lt;id&gt;.net_timeout.error-batch.json", the code between the id prefix and the
        /// suffix is "net_timeout", which must be a safe code.
        /// </summary>
        private static bool IsValidRejectedBatchFileName(string path, string batchId)
        {
            string file = Path.GetFileName(path);
            string prefix = batchId + ".";
            if (!file.StartsWith(prefix, StringComparison.Ordinal) ||
                !file.EndsWith(".error-batch.json", StringComparison.Ordinal))
                return false;
            string code = file.Substring(
                prefix.Length,
                file.Length - prefix.Length - ".error-batch.json".Length);
            return IsSafeErrorCode(code);
        }

        /// <summary>
        /// Length and each byte must match. Null on either side counts as unequal.
        /// </summary>
        private static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int index = 0; index < left.Length; index++)
                if (left[index] != right[index]) return false;
            return true;
        }

        /// <summary>
        /// Resolves the relative path below the root and refuses any result that leaves it.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(
            string persistentDataRoot, string relativePath)
        {
            // Empty or absolute paths are refused before combining, since Path.Combine would
            // otherwise discard the root.
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
                throw new InvalidOperationException(
                    "The Error Telemetry outbox path must be relative.");
            string root = Path.GetFullPath(persistentDataRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFullPath collapses "..", so "../x" resolves outside the root and fails the prefix
            // check below.
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            string prefix = root + Path.DirectorySeparatorChar;
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // The prefix includes a trailing separator, so "." resolving to the root itself, or a
            // sibling such as "/dataX" next to "/data", is refused.
            if (!full.StartsWith(prefix, comparison))
                throw new InvalidOperationException(
                    "The Error Telemetry outbox escaped persistent data.");
            return full;
        }
    }
}
