/*
 * Keeps the Run history on disk: a lifecycle file and a current-run file, each with a .bak
 * companion, a Completed directory of finalized runs, a writer lock file, and a reset intent that
 * sits beside the directory. Every write stages bytes in a uniquely named temp file and reads it
 * back to check status and SHA-256. It then exposes the file by move or replace and reads the
 * result again. Updates first compare the main file's hash with the value the caller read last, so
 * a write made in between is detected. Publishing and pruning work from a catalog built by reading
 * every completed file and flagging duplicate identities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace RunHistory
{
    /// <summary>
    /// Instances hold only paths and injected hooks. The only handle kept open is the lease that
    /// AcquireWriterLease returns, so a caller that wants to exclude other writers holds that lease
    /// while it writes.
    /// </summary>
    internal sealed class RunHistoryFileStore
    {
        /// <summary>
        /// Buffer size for the durable temp writes. Probes and the lease open with a one-byte
        /// buffer instead, because they read nothing.
        /// </summary>
        private const int FileBufferSize = 4096;
        /// <summary>
        /// Pruning keeps this many finalized runs. With 103 supported files, the three with the
        /// lowest sequences are deleted.
        /// </summary>
        internal const int CompletedRunRetentionLimit = 100;
        /// <summary>
        /// Every completed file name ends in this suffix. Catalog enumeration, name parsing, name
        /// building and the maximum-sequence scan all depend on it.
        /// </summary>
        private const string CompletedFileSuffix = ".run.json";
        /// <summary>
        /// Prefix of publish temp files inside Completed. DeleteOwnedTemps builds the same prefix
        /// to find leftovers, so the two places must agree.
        /// </summary>
        private const string CompletedTempName = "CompletedPublish";

        /// <summary>
        /// Paths compare case-insensitively where the separator is a backslash, as on Windows, and
        /// exactly elsewhere. Both the constructor's name checks and PathsEqual use this rule.
        /// </summary>
        private static readonly StringComparison PATH_COMPARISON =
            Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

        /// <summary>
        /// Stored as a full path with trailing separators removed, so Path.GetFileName returns the
        /// directory's own name for the canonical-name check.
        /// </summary>
        private readonly string _runHistoryDirectory;
        private readonly IRunHistoryFileStoreFaultInjector _faultInjector;
        /// <summary>
        /// Receives a delay in milliseconds between lifecycle replace retries. It defaults to
        /// Thread.Sleep and can be replaced so that retries don't block.
        /// </summary>
        private readonly Action<int> _lifecycleRetryDelay;

        /// <summary>
        /// All derived paths are fixed in the constructor. Backups add .bak to the main path and
        /// temps add .tmp.&lt;guid&gt;, and DeleteOwnedTemps relies on that second pattern.
        /// </summary>
        internal string LifecyclePath { get; }
        internal string LifecycleBackupPath => LifecyclePath + ".bak";
        internal string CurrentRunPath { get; }
        internal string CurrentRunBackupPath => CurrentRunPath + ".bak";
        internal string CompletedDirectoryPath { get; }
        internal string WriterLockPath { get; }
        internal string ResetIntentPath { get; }
        internal string ResetIntentBackupPath => ResetIntentPath + ".bak";

        /// <summary>
        /// Both paths are required and must follow the canonical layout: a directory named
        /// RunHistory and, in its parent, a file named RunHistoryReset.intent.json. For example,
        /// /data/Local/RunHistory/ trims to /data/Local/RunHistory, so the intent must be
        /// /data/Local/RunHistoryReset.intent.json. Any other layout throws ArgumentException
        /// before the remaining path properties are set.
        /// </summary>
        internal RunHistoryFileStore(
            string runHistoryDirectory,
            string resetIntentPath,
            IRunHistoryFileStoreFaultInjector faultInjector = null,
            Action<int> lifecycleRetryDelay = null)
        {
            if (string.IsNullOrWhiteSpace(runHistoryDirectory))
            {
                throw new ArgumentException("A RunHistory directory is required.", nameof(runHistoryDirectory));
            }

            if (string.IsNullOrWhiteSpace(resetIntentPath))
            {
                throw new ArgumentException("A reset intent path is required.", nameof(resetIntentPath));
            }

            _runHistoryDirectory = Path.GetFullPath(runHistoryDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _faultInjector = faultInjector;
            _lifecycleRetryDelay = lifecycleRetryDelay ?? new Action<int>(Thread.Sleep);
            ResetIntentPath = Path.GetFullPath(resetIntentPath);
            // A root path has no parent directory, so it fails the check below.
            string localDirectory = Path.GetDirectoryName(_runHistoryDirectory);
            if (string.IsNullOrWhiteSpace(localDirectory)
                || !string.Equals(
                    Path.GetFileName(_runHistoryDirectory),
                    "RunHistory",
                    PATH_COMPARISON)
                || !string.Equals(
                    Path.GetDirectoryName(ResetIntentPath),
                    localDirectory,
                    PATH_COMPARISON)
                || !string.Equals(
                    Path.GetFileName(ResetIntentPath),
                    "RunHistoryReset.intent.json",
                    PATH_COMPARISON))
            {
                throw new ArgumentException(
                    "RunHistory and its Reset Intent must use their canonical names in the same Local directory.");
            }

            // Fixed file names inside RunHistory. The lock file lives beside the data files.
            LifecyclePath = Path.Combine(_runHistoryDirectory, "RunLifecycle.json");
            CurrentRunPath = Path.Combine(_runHistoryDirectory, "CurrentRun.json");
            CompletedDirectoryPath = Path.Combine(_runHistoryDirectory, "Completed");
            WriterLockPath = Path.Combine(
                _runHistoryDirectory,
                "RunHistory.writer.lock");
        }


        /// <summary>
        /// Opening the lock with FileShare.None makes any second open fail while this handle is
        /// held. The returned stream is the lease, and disposing it releases the lock while leaving
        /// the file on disk. Both a lock owned elsewhere and any other I/O or access error surface
        /// as the same RunHistoryStorageException.
        /// </summary>
        internal IDisposable AcquireWriterLease()
        {
            try
            {
                // Created first so the lock can be opened even when no RunHistory directory exists
                // yet.
                Directory.CreateDirectory(_runHistoryDirectory);
                return new FileStream(
                    WriterLockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.None);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Another writer owns the Run history lease or the lease is unavailable. Path=" + WriterLockPath,
                    exception);
            }
        }

        /// <summary>
        /// Reads the main file and the backup independently and returns both results. Choosing
        /// between them is left to the caller, and neither read is checked here.
        /// </summary>
        internal RunHistoryFilePair<RunLifecycleV1> ReadLifecyclePair()
        {
            return new RunHistoryFilePair<RunLifecycleV1>(
                RunHistoryJsonCodec.ReadLifecycle(LifecyclePath),
                RunHistoryJsonCodec.ReadLifecycle(LifecycleBackupPath));
        }

        /// <summary>
        /// Same pairing for CurrentRun.json and its backup.
        /// </summary>
        internal RunHistoryFilePair<RunRecordV1> ReadCurrentPair()
        {
            return new RunHistoryFilePair<RunRecordV1>(
                RunHistoryJsonCodec.ReadRun(CurrentRunPath),
                RunHistoryJsonCodec.ReadRun(CurrentRunBackupPath));
        }

        /// <summary>
        /// A null expected hash selects create mode in WriteAtomic, where main and backup must both
        /// be absent. Otherwise the main file must still hash to the given value.
        /// </summary>
        internal RunHistoryFileReadResult<RunLifecycleV1> WriteLifecycle(
            RunLifecycleV1 value,
            string expectedMainSha256)
        {
            return WriteAtomic(
                LifecyclePath,
                LifecycleBackupPath,
                value,
                expectedMainSha256,
                RunHistoryJsonCodec.ReadLifecycle);
        }

        /// <summary>
        /// Passes no expected hash, so the write succeeds only if neither CurrentRun.json nor its
        /// backup exists.
        /// </summary>
        internal RunHistoryFileReadResult<RunRecordV1> CreateCurrent(RunRecordV1 value)
        {
            return WriteAtomic(
                CurrentRunPath,
                CurrentRunBackupPath,
                value,
                null,
                RunHistoryJsonCodec.ReadRun);
        }

        internal RunHistoryFileReadResult<RunRecordV1> UpdateCurrent(
            RunRecordV1 value,
            string expectedMainSha256)
        {
            // A blank hash is refused because null would select create mode in WriteAtomic instead
            // of an update.
            if (string.IsNullOrWhiteSpace(expectedMainSha256))
            {
                throw new ArgumentException("The expected Current Run SHA-256 is required.", nameof(expectedMainSha256));
            }

            return WriteAtomic(
                CurrentRunPath,
                CurrentRunBackupPath,
                value,
                expectedMainSha256,
                RunHistoryJsonCodec.ReadRun);
        }

        /// <summary>
        /// Copies the given backup read back into the main path. This succeeds only if main is
        /// missing and the backup on disk still matches that read.
        /// </summary>
        internal RunHistoryFileReadResult<RunLifecycleV1> RestoreLifecycleBackup(
            RunHistoryFileReadResult<RunLifecycleV1> backup)
        {
            return RestoreBackup(
                LifecyclePath,
                LifecycleBackupPath,
                backup,
                RunHistoryJsonCodec.ReadLifecycle);
        }

        internal RunHistoryFileReadResult<RunRecordV1> RestoreCurrentBackup(
            RunHistoryFileReadResult<RunRecordV1> backup)
        {
            return RestoreBackup(
                CurrentRunPath,
                CurrentRunBackupPath,
                backup,
                RunHistoryJsonCodec.ReadRun);
        }

        /// <summary>
        /// Returns true when either the intent or its backup is anything but missing. A file that
        /// exists but cannot be opened counts as present, because ProbeFile reports IoFailure for
        /// it, not Missing.
        /// </summary>
        internal bool HasResetIntent()
        {
            return ProbeFile(ResetIntentPath) != RunHistoryFileReadStatus.Missing
                || ProbeFile(ResetIntentBackupPath) != RunHistoryFileReadStatus.Missing;
        }

        /// <summary>
        /// Builds a catalog from every .run.json file directly inside Completed, keeping the status
        /// of files that fail to read. A missing directory gives an empty catalog. Other
        /// enumeration errors become RunHistoryStorageException.
        /// </summary>
        internal RunHistoryCompletedCatalog ReadCompletedCatalog()
        {
            var paths = new List<string>();
            try
            {
                foreach (string path in Directory.EnumerateFiles(
                             CompletedDirectoryPath,
                             "*",
                             SearchOption.TopDirectoryOnly))
                {
                    // The suffix match ignores case. Files without the suffix, such as publish
                    // temps, are skipped.
                    if (path.EndsWith(CompletedFileSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        paths.Add(path);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                return CreateCompletedCatalog(Array.Empty<RunHistoryFileReadResult<RunRecordV1>>());
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Failed to enumerate completed Run files. Path=" + CompletedDirectoryPath,
                    exception);
            }

            // Ordinal sorting makes the catalog order, and so which of two duplicates is reported
            // first, independent of enumeration order. Zero-padded names like
            // 0000000042_<guid>.run.json also sort by sequence for sequences of up to ten digits.
            paths.Sort(StringComparer.Ordinal);
            var files = new List<RunHistoryFileReadResult<RunRecordV1>>(paths.Count);
            foreach (string path in paths)
            {
                files.Add(RunHistoryJsonCodec.ReadCompletedRun(path));
            }
            return CreateCompletedCatalog(files);
        }

        /// <summary>
        /// Copies the finalized Current Run's exact bytes into Completed, under a name built from
        /// its sequence and run id, and returns the read-back result. Calling it again after a
        /// success returns the existing file without writing. A different file holding the same run
        /// id or the same sequence raises RunHistoryConflictException.
        /// </summary>
        internal RunHistoryFileReadResult<RunRecordV1> PublishCompleted(
            RunHistoryFileReadResult<RunRecordV1> finalizedCurrent)
        {
            ValidateFinalizedCurrentArgument(finalizedCurrent);
            // The in-memory read must still match CurrentRun.json on disk, so a later write to the
            // current run ends the publish here.
            EnsureCurrentMatches(finalizedCurrent);

            string fileName = GetCompletedFileName(finalizedCurrent.Value);
            string completedPath = Path.Combine(CompletedDirectoryPath, fileName);
            // Any duplicate in Completed stops publishing, even one unrelated to this run.
            RunHistoryCompletedCatalog existingCatalog = ReadCompletedCatalog();
            ThrowIfCompletedCatalogConflicted(existingCatalog);
            RunHistoryFileReadResult<RunRecordV1> existing = FindExistingCompleted(
                existingCatalog,
                finalizedCurrent,
                completedPath);
            // The run is already published with identical bytes and identity, so that file is
            // returned and nothing is written.
            if (existing != null)
            {
                return existing;
            }

            // The temp lives in Completed so the final move stays within one directory. Its name
            // lacks the .run.json suffix, which keeps it out of the catalog.
            string tempPath = Path.Combine(
                CompletedDirectoryPath,
                CompletedTempName + ".tmp." + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(CompletedDirectoryPath);
                // Writes the raw bytes read from CurrentRun.json rather than reserializing them,
                // so the published hash equals the source's FileSha256.
                WriteBytesDurably(tempPath, finalizedCurrent.RawBytes);
                RunHistoryFileReadResult<RunRecordV1> tempVerification =
                    RunHistoryJsonCodec.ReadRun(tempPath);
                // Reading back through the codec confirms the staged bytes parse as the same
                // finalized run with the same hash.
                if (!HasSamePublishedContent(tempVerification, finalizedCurrent))
                {
                    throw new RunHistoryStorageException(
                        "Temporary completed Run verification failed. Path="
                        + tempPath
                        + ", Status="
                        + tempVerification.Status);
                }

                // The current run and the catalog are checked again just before exposing the file,
                // since either could have changed while the temp was written.
                EnsureCurrentMatches(finalizedCurrent);
                RunHistoryCompletedCatalog beforeExpose = ReadCompletedCatalog();
                ThrowIfCompletedCatalogConflicted(beforeExpose);
                existing = FindExistingCompleted(beforeExpose, finalizedCurrent, completedPath);
                if (existing != null)
                {
                    return existing;
                }

                try
                {
                    // The two-argument File.Move fails if the destination exists, so a file
                    // published concurrently is never overwritten.
                    File.Move(tempPath, completedPath);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // After a failed move, the destination decides the outcome. Identical content
                    // counts as success and any other present file is a conflict. If nothing is
                    // there, the original error is rethrown.
                    RunHistoryFileReadResult<RunRecordV1> competingResult =
                        RunHistoryJsonCodec.ReadCompletedRun(completedPath);
                    if (HasSamePublishedContent(competingResult, finalizedCurrent))
                    {
                        return competingResult;
                    }
                    if (competingResult.Status != RunHistoryFileReadStatus.Missing)
                    {
                        throw new RunHistoryConflictException(
                            "A conflicting completed Run appeared before publish. Path="
                            + completedPath
                            + ", Status="
                            + competingResult.Status,
                            exception);
                    }
                    throw;
                }
                // Read again after the move, so the returned result describes the file actually in
                // Completed.
                RunHistoryFileReadResult<RunRecordV1> verification =
                    RunHistoryJsonCodec.ReadCompletedRun(completedPath);
                if (!HasSamePublishedContent(verification, finalizedCurrent))
                {
                    throw new RunHistoryStorageException(
                        "Published completed Run verification failed. Path="
                        + completedPath
                        + ", Status="
                        + verification.Status);
                }
                return verification;
            }
            catch (RunHistoryException)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Failed to publish completed Run. Path=" + completedPath,
                    exception);
            }
            finally
            {
                // After a successful move the temp no longer exists, and TryDelete ignores the
                // failed delete. On every error path it removes the staged copy.
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// Deletes the oldest finalized runs beyond CompletedRunRetentionLimit. If a file in an
        /// unsupported future format is present, it returns with the true flag and deletes nothing.
        /// Catalog conflicts and unreadable files throw. Files that parse but are invalid are not
        /// supported entries, so they are neither counted nor deleted and don't block pruning.
        /// </summary>
        internal RunHistoryCompletedPruneResult PruneCompletedRuns()
        {
            RunHistoryCompletedCatalog catalog = ReadCompletedCatalog();
            ThrowIfCompletedCatalogConflicted(catalog);
            if (catalog.HasUnsupportedFuture)
            {
                return new RunHistoryCompletedPruneResult(true, catalog.SupportedFiles.Count, Array.Empty<string>());
            }
            if (catalog.HasUnreadableFiles)
            {
                throw new RunHistoryStorageException("Completed Run pruning stopped because a file could not be read safely.");
            }

            var supported = new List<RunHistoryFileReadResult<RunRecordV1>>(catalog.SupportedFiles);
            // Sorted oldest first by localSequenceNumber, with ties broken by ordinal path, so the
            // candidates are the lowest sequences.
            supported.Sort(CompareCompletedRunsOldestFirst);
            // For example, 104 supported files give 4 deletions, and 100 or fewer give none.
            int deletionCount = Math.Max(0, supported.Count - CompletedRunRetentionLimit);
            if (deletionCount == 0)
            {
                return new RunHistoryCompletedPruneResult(false, supported.Count, Array.Empty<string>());
            }

            var candidates = new List<RunHistoryFileReadResult<RunRecordV1>>(deletionCount);
            // Takes the first deletionCount entries of the sorted list.
            for (int i = 0; i < supported.Count && candidates.Count < deletionCount; i++)
            {
                candidates.Add(supported[i]);
            }
            if (candidates.Count == 0)
            {
                return new RunHistoryCompletedPruneResult(false, supported.Count, Array.Empty<string>());
            }

            // Every candidate is re-read and compared before any deletion. A file changed since
            // the catalog read therefore stops the prune with nothing deleted.
            foreach (var candidate in candidates)
            {
                RunHistoryFileReadResult<RunRecordV1> current =
                    RunHistoryJsonCodec.ReadCompletedRun(candidate.Path);
                // A candidate that now reads as a future format leads to the same no-deletion
                // result as a future file found in the catalog.
                if (current.Status == RunHistoryFileReadStatus.UnsupportedFuture)
                {
                    return new RunHistoryCompletedPruneResult(true, supported.Count, Array.Empty<string>());
                }
                if (!HasSamePublishedContent(current, candidate))
                {
                    throw new RunHistoryConflictException(
                        "A completed Run changed before pruning. Path="
                        + candidate.Path
                        + ", Status="
                        + current.Status);
                }
            }

            var deleted = new List<string>(deletionCount);
            // Deletions run in sorted order. If one fails, RunHistoryStorageException is thrown
            // and the files deleted before it stay deleted.
            foreach (var candidate in candidates)
            {
                DeleteCompletedFile(candidate.Path);
                deleted.Add(candidate.Path);
            }
            return new RunHistoryCompletedPruneResult(false, supported.Count, deleted.AsReadOnly());
        }

        /// <summary>
        /// Finds the highest sequence from file names alone, without reading any content. It parses
        /// the digits before the first underscore with NumberStyles.None, so signs, spaces and
        /// separators fail. For example, 0000000042_&lt;guid&gt;.run.json yields 42. Returns 0 when
        /// the directory is missing or no name parses.
        /// </summary>
        internal long GetMaxCompletedSequence()
        {
            try
            {
                long max = 0;
                foreach (var path in Directory.EnumerateFiles(
                    CompletedDirectoryPath, "*" + CompletedFileSuffix,
                    SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(path);
                    int sep = name.IndexOf('_');
                    // A name with no underscore, or one that starts with it, is skipped.
                    if (sep <= 0) continue;
                    if (long.TryParse(name.Substring(0, sep),
                            NumberStyles.None, CultureInfo.InvariantCulture,
                            out long seq) && seq > max)
                    {
                        max = seq;
                    }
                }
                return max;
            }
            catch (DirectoryNotFoundException)
            {
                return 0;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Failed to inspect completed Run files. Path=" + CompletedDirectoryPath,
                    exception);
            }
        }

        /// <summary>
        /// Temps go first, then the backup, and the main file last, so a failure partway leaves
        /// CurrentRun.json in place. File.Delete does not treat a missing file as an error.
        /// </summary>
        internal void DeleteCurrentFiles()
        {
            DeleteOwnedTemps(CurrentRunPath);
            DeleteIfPresent(CurrentRunBackupPath);
            DeleteIfPresent(CurrentRunPath);
        }

        /// <summary>
        /// Removes leftover staged files from interrupted writes: CurrentRun.json.tmp.* and
        /// RunLifecycle.json.tmp.*, plus CompletedPublish.tmp.* inside Completed. A temp belonging
        /// to a write still in progress would be removed as well.
        /// </summary>
        internal void DeleteOwnedTemps()
        {
            DeleteOwnedTemps(CurrentRunPath);
            DeleteOwnedTemps(LifecyclePath);
            DeleteOwnedTemps(Path.Combine(CompletedDirectoryPath, CompletedTempName));
        }

        /// <summary>
        /// Sorts read results into supported finalized runs, status flags and identity conflicts.
        /// Unsupported-future and unreadable files still take part in duplicate checks, using the
        /// identity from their file name. Invalid files and non-finalized valid files do not take
        /// part.
        /// </summary>
        private static RunHistoryCompletedCatalog CreateCompletedCatalog(
            IReadOnlyList<RunHistoryFileReadResult<RunRecordV1>> files)
        {
            var sourceFiles = new List<RunHistoryFileReadResult<RunRecordV1>>(files);
            var supported = new List<RunHistoryFileReadResult<RunRecordV1>>();
            var conflicts = new List<RunHistoryCompletedConflict>();
            var seenRunIds = new Dictionary<Guid, RunHistoryFileReadResult<RunRecordV1>>();
            var seenSequences = new Dictionary<long, RunHistoryFileReadResult<RunRecordV1>>();
            bool hasUnsupportedFuture = false;
            bool hasInvalidFiles = false;
            bool hasUnreadableFiles = false;

            foreach (var file in sourceFiles)
            {
                bool hasIdentity = false;
                switch (file.Status)
                {
                    case RunHistoryFileReadStatus.ValidSupported:
                        // A valid file that isn't finalized doesn't belong in Completed, so it is
                        // only flagged as invalid.
                        if (file.Value.status == "Finalized")
                        {
                            supported.Add(file);
                            hasIdentity = true;

                            // The name must equal the canonical form exactly. GetCompletedFileName
                            // writes the GUID in lowercase with hyphens, so a copy named with an
                            // uppercase GUID is reported as FileNameIdentityMismatch.
                            string expectedName = GetCompletedFileName(file.Value);
                            if (!string.Equals(
                                    Path.GetFileName(file.Path),
                                    expectedName,
                                    StringComparison.Ordinal))
                            {
                                conflicts.Add(new RunHistoryCompletedConflict(
                                    RunHistoryCompletedConflictKind.FileNameIdentityMismatch,
                                    file.Path));
                            }
                        }
                        else
                        {
                            hasInvalidFiles = true;
                        }
                        break;
                    case RunHistoryFileReadStatus.UnsupportedFuture:
                        hasUnsupportedFuture = true;
                        hasIdentity = true;
                        break;
                    case RunHistoryFileReadStatus.InvalidJson:
                    case RunHistoryFileReadStatus.SemanticInvalid:
                        hasInvalidFiles = true;
                        break;
                    case RunHistoryFileReadStatus.Missing:
                    case RunHistoryFileReadStatus.IoFailure:
                    case RunHistoryFileReadStatus.UnexpectedFailure:
                        hasUnreadableFiles = true;
                        hasIdentity = true;
                        break;
                }

                // Files without an identity are skipped, so they can never collide with others.
                if (!hasIdentity || !TryGetCompletedIdentity(file, out var identity))
                {
                    continue;
                }

                // The first file seen for a run id stays registered. Each later file with that id
                // records a DuplicateRunId naming both paths.
                if (seenRunIds.TryGetValue(identity.RunId, out var existingForRunId))
                {
                    conflicts.Add(new RunHistoryCompletedConflict(
                        RunHistoryCompletedConflictKind.DuplicateRunId,
                        existingForRunId.Path,
                        file.Path));
                }
                else
                {
                    seenRunIds.Add(identity.RunId, file);
                }

                // Sequences are checked separately, so one file can add both kinds of conflict.
                // For example, two files with sequence 7 and different run ids give one
                // SequenceConflict.
                if (seenSequences.TryGetValue(identity.Sequence, out var existingForSequence))
                {
                    conflicts.Add(new RunHistoryCompletedConflict(
                        RunHistoryCompletedConflictKind.SequenceConflict,
                        existingForSequence.Path,
                        file.Path));
                }
                else
                {
                    seenSequences.Add(identity.Sequence, file);
                }
            }

            return new RunHistoryCompletedCatalog(
                sourceFiles.AsReadOnly(),
                supported.AsReadOnly(),
                conflicts.AsReadOnly(),
                hasUnsupportedFuture,
                hasInvalidFiles,
                hasUnreadableFiles);
        }

        /// <summary>
        /// Rejects anything but a ValidSupported, finalized read of CurrentRun.json itself that
        /// carries raw bytes and a hash.
        /// </summary>
        private void ValidateFinalizedCurrentArgument(
            RunHistoryFileReadResult<RunRecordV1> finalizedCurrent)
        {
            if (finalizedCurrent == null
                || finalizedCurrent.Status != RunHistoryFileReadStatus.ValidSupported
                || finalizedCurrent.Value == null
                || finalizedCurrent.RawBytes == null
                || string.IsNullOrWhiteSpace(finalizedCurrent.FileSha256))
            {
                throw new ArgumentException(
                    "A valid finalized Current Run read result is required.",
                    nameof(finalizedCurrent));
            }

            if (!PathsEqual(finalizedCurrent.Path, CurrentRunPath))
            {
                throw new ArgumentException(
                    "The completed Run source must be the Current Run main file.",
                    nameof(finalizedCurrent));
            }
            if (finalizedCurrent.Value.status != "Finalized")
            {
                throw new ArgumentException(
                    "The Current Run must be finalized before publish.",
                    nameof(finalizedCurrent));
            }
            // Recomputes the hash of the held bytes, so a buffer altered after the read is refused
            // rather than published under the old hash.
            string actualSha256 = RunHistoryJsonCodec.CalculateSha256(finalizedCurrent.RawBytes);
            if (!string.Equals(actualSha256, finalizedCurrent.FileSha256, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The Current Run raw bytes changed after read.",
                    nameof(finalizedCurrent));
            }
        }

        /// <summary>
        /// Re-reads CurrentRun.json and requires the same finalized content and identity as the
        /// caller's read. Any other status or hash is a conflict.
        /// </summary>
        private void EnsureCurrentMatches(RunHistoryFileReadResult<RunRecordV1> expectedCurrent)
        {
            RunHistoryFileReadResult<RunRecordV1> current = RunHistoryJsonCodec.ReadRun(CurrentRunPath);
            if (HasSamePublishedContent(current, expectedCurrent))
            {
                return;
            }
            throw new RunHistoryConflictException(
                "The finalized Current Run changed before completed publish. Path="
                + CurrentRunPath
                + ", Status="
                + current.Status);
        }

        /// <summary>
        /// Returns the catalog file that already is this publish, or null if no file shares its run
        /// id or sequence. Any partial match throws. For example, an existing file with sequence 42
        /// and another run id is a conflict, and so is the same identity at another path or with
        /// other bytes. Guid.Parse cannot fail here, because PublishCompleted already parsed this
        /// runId in GetCompletedFileName.
        /// </summary>
        private static RunHistoryFileReadResult<RunRecordV1> FindExistingCompleted(
            RunHistoryCompletedCatalog catalog,
            RunHistoryFileReadResult<RunRecordV1> expectedCurrent,
            string completedPath)
        {
            Guid runId = Guid.Parse(expectedCurrent.Value.runId);
            long sequence = expectedCurrent.Value.localSequenceNumber;
            foreach (var file in catalog.Files)
            {
                // Files with no identity, from either content or name, are ignored.
                if (!TryGetCompletedIdentity(file, out var ownerIdentity))
                {
                    continue;
                }

                bool hasSameRunId = ownerIdentity.RunId == runId;
                bool hasSameSequence = ownerIdentity.Sequence == sequence;
                if (!hasSameRunId && !hasSameSequence)
                {
                    continue;
                }

                if (hasSameRunId && hasSameSequence
                    && PathsEqual(file.Path, completedPath)
                    && HasSamePublishedContent(file, expectedCurrent))
                {
                    return file;
                }

                throw new RunHistoryConflictException(
                    "A conflicting completed Run identity already exists. Expected="
                    + completedPath
                    + ", Existing="
                    + file.Path
                    + ", Status="
                    + file.Status);
            }
            return null;
        }

        /// <summary>
        /// Only the first conflict is reported. The catalog's ordinal path order makes that choice
        /// repeatable.
        /// </summary>
        private static void ThrowIfCompletedCatalogConflicted(
            RunHistoryCompletedCatalog catalog)
        {
            if (catalog.Conflicts.Count == 0)
            {
                return;
            }

            RunHistoryCompletedConflict conflict = catalog.Conflicts[0];
            throw new RunHistoryConflictException(
                "Completed Run catalog conflict. Kind="
                + conflict.Kind
                + ", First="
                + conflict.FirstPath
                + ", Second="
                + conflict.SecondPath);
        }

        /// <summary>
        /// Returns true only when both are ValidSupported finalized reads with the same file hash
        /// and the same run identity. A null or failed read never matches, so a missing file always
        /// reads as changed.
        /// </summary>
        private static bool HasSamePublishedContent(
            RunHistoryFileReadResult<RunRecordV1> first,
            RunHistoryFileReadResult<RunRecordV1> second)
        {
            return first != null
                && second != null
                && first.Status == RunHistoryFileReadStatus.ValidSupported
                && second.Status == RunHistoryFileReadStatus.ValidSupported
                && first.Value?.status == "Finalized"
                && second.Value?.status == "Finalized"
                && string.Equals(first.FileSha256, second.FileSha256, StringComparison.Ordinal)
                && HasSameRunIdentity(first.Value, second.Value);
        }

        /// <summary>
        /// Run ids compare as parsed GUIDs, so differences in formatting don't matter. The
        /// generation id compares ignoring case, and a missing generation on either side fails the
        /// match.
        /// </summary>
        private static bool HasSameRunIdentity(RunRecordV1 first, RunRecordV1 second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            if (!Guid.TryParse(first.runId, out Guid firstRunId)
                || !Guid.TryParse(second.runId, out Guid secondRunId))
            {
                return false;
            }
            return firstRunId == secondRunId
                && first.localSequenceNumber == second.localSequenceNumber
                && first.runHistoryGeneration != null
                && second.runHistoryGeneration != null
                && first.runHistoryGeneration.number == second.runHistoryGeneration.number
                && string.Equals(
                    first.runHistoryGeneration.id,
                    second.runHistoryGeneration.id,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the identity from content when the run id parses and the sequence is positive,
        /// and otherwise falls back to the file name. This way, unreadable files still carry the
        /// identity their name claims.
        /// </summary>
        private static bool TryGetCompletedIdentity(
            RunHistoryFileReadResult<RunRecordV1> file,
            out CompletedIdentity identity)
        {
            if (file.Status == RunHistoryFileReadStatus.ValidSupported
                && file.Value != null
                && Guid.TryParse(file.Value.runId, out Guid runId)
                && file.Value.localSequenceNumber > 0)
            {
                identity = new CompletedIdentity(runId, file.Value.localSequenceNumber);
                return true;
            }

            return TryParseCompletedFileName(Path.GetFileName(file.Path), out identity);
        }

        /// <summary>
        /// Parses names of the form sequence_guid.run.json, so 0000000042_&lt;guid&gt;.run.json
        /// gives sequence 42. The separator must be neither first nor last, the sequence must be
        /// digits only and at least 1, and the GUID must be in hyphenated D form. Anything else
        /// returns false with a default identity.
        /// </summary>
        private static bool TryParseCompletedFileName(string fileName, out CompletedIdentity identity)
        {
            identity = default;
            if (string.IsNullOrEmpty(fileName)
                || !fileName.EndsWith(CompletedFileSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string stem = fileName.Substring(0, fileName.Length - CompletedFileSuffix.Length);
            int separator = stem.IndexOf('_');
            if (separator <= 0 || separator == stem.Length - 1)
            {
                return false;
            }
            if (!long.TryParse(
                    stem.Substring(0, separator),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long sequence)
                || sequence < 1
                || !Guid.TryParseExact(stem.Substring(separator + 1), "D", out Guid runId))
            {
                return false;
            }

            identity = new CompletedIdentity(runId, sequence);
            return true;
        }

        /// <summary>
        /// Builds sequence_guid.run.json with the sequence padded to ten digits and the GUID in
        /// lowercase hyphenated form, so 42 becomes 0000000042_ followed by the GUID. An unparsable
        /// run id or a sequence below 1 throws ArgumentException.
        /// </summary>
        private static string GetCompletedFileName(RunRecordV1 value)
        {
            if (value == null
                || !Guid.TryParse(value.runId, out Guid runId)
                || value.localSequenceNumber < 1)
            {
                throw new ArgumentException("A valid completed Run identity is required.", nameof(value));
            }
            return value.localSequenceNumber.ToString("D10", CultureInfo.InvariantCulture)
                + "_"
                + runId.ToString("D")
                + CompletedFileSuffix;
        }

        /// <summary>
        /// Dereferences Value, so it suits only the supported list, whose entries already passed a
        /// status check on Value.
        /// </summary>
        private static int CompareCompletedRunsOldestFirst(
            RunHistoryFileReadResult<RunRecordV1> first,
            RunHistoryFileReadResult<RunRecordV1> second)
        {
            int bySequence = first.Value.localSequenceNumber.CompareTo(second.Value.localSequenceNumber);
            return bySequence != 0
                ? bySequence
                : string.Compare(first.Path, second.Path, StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank paths never match. Other paths are normalized with GetFullPath and compared by the
        /// platform rule.
        /// </summary>
        private static bool PathsEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), PATH_COMPARISON);
        }

        /// <summary>
        /// Stages the serialized value in mainPath.tmp.&lt;guid&gt;, verifies it, then commits it.
        /// With no expected hash it moves the temp into place, but only if main and backup are both
        /// absent. Otherwise it uses File.Replace, which turns the old main into the backup. The
        /// committed main is then read again and must hash like the temp. Every stage is marked in
        /// diagnostics, and the temp is deleted in every outcome.
        /// </summary>
        private RunHistoryFileReadResult<T> WriteAtomic<T>(
            string mainPath,
            string backupPath,
            T value,
            string expectedMainSha256,
            Func<string, RunHistoryFileReadResult<T>> read)
            where T : class
        {
            // Lifecycle writes take the retrying replace path. The diagnostic operation kind and
            // code are chosen from the target path: 100 for the lifecycle, 101 for the current run
            // and 102 otherwise.
            bool isLifecycle = PathsEqual(mainPath, LifecyclePath);
            int diagnosticLifecyclePhase = value is RunLifecycleV1 lifecycle
                ? GetLifecycleDiagnosticPhase(lifecycle.phase)
                : -1;
            Telemetry.DiagnosticOperationToken diagnostic =
                Telemetry.ErrorDiagnostics.Begin(
                    Telemetry.DiagnosticDomain.Storage,
                    isLifecycle
                        ? Telemetry.DiagnosticOperationKind.LifecycleSave
                        : Telemetry.DiagnosticOperationKind.RunSave,
                    0,
                    0,
                    isLifecycle
                        ? 100
                        : PathsEqual(mainPath, CurrentRunPath)
                            ? 101
                            : 102);
            // Serialized once. The hash of these bytes is the reference for both the temp check
            // and the commit check.
            byte[] replacement = RunHistoryJsonCodec.Serialize(value);
            string tempPath = mainPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.WriteTemp, 0, -1, diagnosticLifecyclePhase);
                Telemetry.ErrorDiagnostics.Mark(diagnostic);
                Directory.CreateDirectory(_runHistoryDirectory);
                WriteBytesDurably(tempPath, replacement);
                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyTemp, 0, -1, diagnosticLifecyclePhase);
                Telemetry.ErrorDiagnostics.Mark(diagnostic);
                RunHistoryFileReadResult<T> tempVerification = read(tempPath);
                // The temp must parse as supported and hash exactly like the serialized bytes.
                // Otherwise the write stops before main is touched.
                if (tempVerification.Status != RunHistoryFileReadStatus.ValidSupported
                    || !string.Equals(
                        tempVerification.FileSha256,
                        RunHistoryJsonCodec.CalculateSha256(replacement),
                        StringComparison.Ordinal))
                {
                    string reason = GetVerificationDiagnosticReason(tempVerification);
                    throw new RunHistoryStorageException(
                        "Temporary Run history verification failed. Path="
                        + tempPath
                        + ", Status="
                        + tempVerification.Status
                        + ", Reason="
                        + reason,
                        null,
                        reason);
                }

                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyMain, 0, -1, diagnosticLifecyclePhase);
                Telemetry.ErrorDiagnostics.Mark(diagnostic);
                RunHistoryFileReadResult<T> mainBeforeReplace = read(mainPath);
                // In create mode, main and backup must both be missing. A lone backup also blocks
                // creation, since that is exactly the state RestoreBackup expects.
                if (expectedMainSha256 == null)
                {
                    if (mainBeforeReplace.Status != RunHistoryFileReadStatus.Missing
                        || ProbeFile(backupPath) != RunHistoryFileReadStatus.Missing)
                    {
                        throw new RunHistoryConflictException(
                            "A Run history file appeared before CreateNew. Path=" + mainPath);
                    }
                    diagnostic = diagnostic.At(Telemetry.DiagnosticStage.Replace, 1, -1, diagnosticLifecyclePhase);
                    Telemetry.ErrorDiagnostics.Mark(diagnostic);
                    // The move fails if main appeared after the check, so a concurrent create ends
                    // in an error instead of an overwrite.
                    File.Move(tempPath, mainPath);
                }
                else
                {
                    // In update mode, main must still be supported and hash to the caller's value.
                    // A hash read before another writer's update no longer matches, so this write
                    // is refused.
                    if (mainBeforeReplace.Status != RunHistoryFileReadStatus.ValidSupported
                        || !string.Equals(
                            mainBeforeReplace.FileSha256,
                            expectedMainSha256,
                            StringComparison.Ordinal))
                    {
                        throw new RunHistoryConflictException(
                            "The Run history main file changed before replace. Path="
                            + mainPath
                            + ", Status="
                            + mainBeforeReplace.Status);
                    }
                    // The replace overwrites the old backup, so only a missing or supported backup
                    // may be discarded. A backup that is from a future format, unreadable or
                    // invalid is kept, and the write is refused.
                    RunHistoryFileReadResult<T> backupBeforeReplace = read(backupPath);
                    switch (backupBeforeReplace.Status)
                    {
                        case RunHistoryFileReadStatus.Missing:
                        case RunHistoryFileReadStatus.ValidSupported:
                            break;
                        case RunHistoryFileReadStatus.UnsupportedFuture:
                        case RunHistoryFileReadStatus.IoFailure:
                        case RunHistoryFileReadStatus.UnexpectedFailure:
                            throw new RunHistoryConflictException(
                                "The Run history backup cannot be replaced safely. Path="
                                + backupPath
                                + ", Status="
                                + backupBeforeReplace.Status
                                + ", Reason="
                                + backupBeforeReplace.FailureReason);
                        default:
                            throw new RunHistoryConflictException(
                                "The Run history backup is invalid and was preserved. Path="
                                + backupPath
                                + ", Status="
                                + backupBeforeReplace.Status
                                + ", Reason="
                                + backupBeforeReplace.FailureReason);
                    }

                    if (isLifecycle)
                    {
                        ReplaceLifecycleWithRetry(
                            tempPath,
                            mainPath,
                            backupPath,
                            expectedMainSha256,
                            tempVerification.FileSha256,
                            backupBeforeReplace,
                            read,
                            diagnosticLifecyclePhase,
                            ref diagnostic);
                    }
                    else
                    {
                        diagnostic = diagnostic.At(Telemetry.DiagnosticStage.Replace, 2, -1, -1);
                        Telemetry.ErrorDiagnostics.Mark(diagnostic);
                        _faultInjector?.Inject(RunHistoryFileStoreFaultPoint.BeforeAtomicReplace, mainPath);
                        // File.Replace puts the temp into main and moves the previous main to
                        // backupPath in one call.
                        File.Replace(tempPath, mainPath, backupPath);
                    }
                }

                diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyMain, 0, -1, diagnosticLifecyclePhase);
                Telemetry.ErrorDiagnostics.Mark(diagnostic);
                // When an injector is given, it runs before the replace and again here, after the
                // commit but before the read-back, so failures can be simulated at both points.
                _faultInjector?.Inject(
                    RunHistoryFileStoreFaultPoint.AfterAtomicCommitBeforeVerification,
                    mainPath);
                // If main reads differently from the verified temp, this throws even though the
                // replace has already happened.
                RunHistoryFileReadResult<T> result = read(mainPath);
                if (result.Status != RunHistoryFileReadStatus.ValidSupported
                    || !string.Equals(result.FileSha256, tempVerification.FileSha256, StringComparison.Ordinal))
                {
                    string reason = GetVerificationDiagnosticReason(result);
                    throw new RunHistoryStorageException(
                        "Committed Run history verification failed. Path="
                        + mainPath
                        + ", Status="
                        + result.Status
                        + ", Reason="
                        + reason,
                        null,
                        reason);
                }
                Telemetry.ErrorDiagnostics.Complete(
                    diagnostic,
                    Telemetry.DiagnosticStage.Complete);
                return result;
            }
            catch (RunHistoryException exception)
            {
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, exception);
                throw;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, exception);
                throw new RunHistoryStorageException("Failed to save Run history. Path=" + mainPath, exception);
            }
            catch (Exception exception)
            {
                Telemetry.ErrorDiagnostics.RememberException(diagnostic, exception);
                throw;
            }
            finally
            {
                // Cleanup is marked and the temp deleted on every exit. That includes success,
                // when the temp has already been moved away.
                Telemetry.ErrorDiagnostics.Mark(
                    diagnostic.At(Telemetry.DiagnosticStage.Cleanup, 0, -1, -1));
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// Retries File.Replace for the lifecycle file while the IOException is judged retryable
        /// and attempts remain, giving at most RetryCount plus one attempts. After each wait, main,
        /// backup and temp must look exactly as they did before the first attempt. This keeps a
        /// retry from replacing content that another writer changed. A non-retryable error, or the
        /// last failure, escapes the filter and propagates.
        /// </summary>
        private void ReplaceLifecycleWithRetry<T>(
            string tempPath,
            string mainPath,
            string backupPath,
            string expectedMainSha256,
            string expectedTempSha256,
            RunHistoryFileReadResult<T> originalBackup,
            Func<string, RunHistoryFileReadResult<T>> read,
            int lifecyclePhase,
            ref Telemetry.DiagnosticOperationToken diagnostic)
            where T : class
        {
            for (int attempt = 0;;attempt++)
            {
                diagnostic = diagnostic
                    .At(Telemetry.DiagnosticStage.Replace, 2, -1, lifecyclePhase)
                    .WithAttempt(attempt + 1);
                Telemetry.ErrorDiagnostics.Mark(diagnostic);
                try
                {
                    _faultInjector?.Inject(RunHistoryFileStoreFaultPoint.BeforeAtomicReplace, mainPath);
                    File.Replace(tempPath, mainPath, backupPath);
                    return;
                }
                catch (IOException exception)
                when (attempt < RunLifecycleReplaceRetry.RetryCount
                    && RunLifecycleReplaceRetry.IsRetryable(
                        exception,
                        Path.DirectorySeparatorChar == '\\'))
                {
                    Telemetry.ErrorDiagnostics.Mark(
                        diagnostic.At(Telemetry.DiagnosticStage.Failed, 0, -1, -1));
                    // The wait length comes from GetDelayMilliseconds for this attempt index,
                    // starting at 0, and the injected delegate performs the wait.
                    _lifecycleRetryDelay(RunLifecycleReplaceRetry.GetDelayMilliseconds(attempt));

                    diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyMain, 4, -1, lifecyclePhase);
                    Telemetry.ErrorDiagnostics.Mark(diagnostic);
                    // Main must still be supported and hash to the caller's expected value.
                    VerifyLifecycleRetryFile(
                        read(mainPath),
                        RunHistoryFileReadStatus.ValidSupported,
                        expectedMainSha256,
                        "LifecycleRetryMainChangedOrUnreadable",
                        exception);

                    diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyMain, 8, -1, lifecyclePhase);
                    Telemetry.ErrorDiagnostics.Mark(diagnostic);
                    // The backup must keep the status and hash it had before the first attempt,
                    // which includes staying missing if it was missing.
                    VerifyLifecycleRetryFile(
                        read(backupPath),
                        originalBackup.Status,
                        originalBackup.FileSha256,
                        "LifecycleRetryBackupChangedOrUnreadable",
                        exception);

                    diagnostic = diagnostic.At(Telemetry.DiagnosticStage.VerifyTemp, 16, -1, lifecyclePhase);
                    Telemetry.ErrorDiagnostics.Mark(diagnostic);
                    // The temp must still hold the verified bytes, since the next attempt replaces
                    // main with it.
                    VerifyLifecycleRetryFile(
                        read(tempPath),
                        RunHistoryFileReadStatus.ValidSupported,
                        expectedTempSha256,
                        "LifecycleRetryTempChangedOrUnreadable",
                        exception);
                }
            }
        }

        /// <summary>
        /// Passes only on the expected status together with the exact hash. The thrown storage
        /// exception carries the read's own exception if there is one, and otherwise the replace
        /// failure.
        /// </summary>
        private static void VerifyLifecycleRetryFile<T>(
            RunHistoryFileReadResult<T> actual,
            RunHistoryFileReadStatus expectedStatus,
            string expectedSha256,
            string diagnosticReason,
            IOException replaceFailure)
            where T : class
        {
            if (actual.Status == expectedStatus
                && string.Equals(actual.FileSha256, expectedSha256, StringComparison.Ordinal))
            {
                return;
            }

            throw new RunHistoryStorageException(
                "Lifecycle replacement retry stopped. Reason="
                + diagnosticReason
                + ", Status="
                + actual.Status,
                actual.Exception ?? replaceFailure,
                diagnosticReason);
        }

        /// <summary>
        /// Maps phase names to small numbers for diagnostics. Unknown or null names give -1, the
        /// same value that non-lifecycle writes use.
        /// </summary>
        private static int GetLifecycleDiagnosticPhase(string phase)
        {
            switch (phase)
            {
                case "Preparing":
                    return 0;
                case "Active":
                    return 1;
                case "Finalized":
                    return 2;
                case "Published":
                    return 3;
                case "Applied":
                    return 4;
                case "Retired":
                    return 5;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Prefers the codec's sanitized reason. Without one, a supported read means only the hash
        /// failed, and any other status reports its own name.
        /// </summary>
        private static string GetVerificationDiagnosticReason<T>(
            RunHistoryFileReadResult<T> result)
            where T : class
        {
            string reason = RunHistoryStorageException.SanitizeDiagnosticReason(result.FailureReason);
            if (reason != null)
            {
                return reason;
            }
            return result.Status == RunHistoryFileReadStatus.ValidSupported
                ? "ContentHashMismatch"
                : result.Status.ToString();
        }

        /// <summary>
        /// Recreates a missing main file from a backup read. The expected bytes are staged first.
        /// Then the staged copy and the backup must both hash to the expected value and main must
        /// still be missing, or RunHistoryConflictException is thrown. The backup file itself is
        /// left in place.
        /// </summary>
        private RunHistoryFileReadResult<T> RestoreBackup<T>(
            string mainPath,
            string backupPath,
            RunHistoryFileReadResult<T> expectedBackup,
            Func<string, RunHistoryFileReadResult<T>> read)
            where T : class
        {
            if (expectedBackup == null
                || expectedBackup.Status != RunHistoryFileReadStatus.ValidSupported
                || expectedBackup.RawBytes == null)
            {
                throw new ArgumentException("A valid backup is required.", nameof(expectedBackup));
            }

            string tempPath = mainPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // The directory is created again so the temp can be staged even if the directory
                // was removed.
                Directory.CreateDirectory(_runHistoryDirectory);
                WriteBytesDurably(tempPath, expectedBackup.RawBytes);
                RunHistoryFileReadResult<T> staged = read(tempPath);
                RunHistoryFileReadResult<T> backup = read(backupPath);
                RunHistoryFileReadResult<T> current = read(mainPath);
                if (staged.Status != RunHistoryFileReadStatus.ValidSupported
                    || current.Status != RunHistoryFileReadStatus.Missing
                    || backup.Status != RunHistoryFileReadStatus.ValidSupported
                    || !string.Equals(backup.FileSha256, expectedBackup.FileSha256, StringComparison.Ordinal)
                    || !string.Equals(staged.FileSha256, expectedBackup.FileSha256, StringComparison.Ordinal))
                {
                    throw new RunHistoryConflictException(
                        "Run history backup changed during recovery. Main="
                        + mainPath
                        + ", Backup="
                        + backupPath);
                }

                // The move fails if main appeared since the check, so recovery never overwrites a
                // main file.
                File.Move(tempPath, mainPath);
                RunHistoryFileReadResult<T> committed = read(mainPath);
                if (committed.Status != RunHistoryFileReadStatus.ValidSupported
                    || !string.Equals(committed.FileSha256, expectedBackup.FileSha256, StringComparison.Ordinal))
                {
                    throw new RunHistoryStorageException(
                        "Restored Run history verification failed. Path=" + mainPath);
                }
                return committed;
            }
            catch (RunHistoryException)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException("Failed to restore Run history. Path=" + mainPath, exception);
            }
            finally
            {
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// Reports existence only. A successful open counts as ValidSupported without reading any
        /// content, and a missing file or directory is Missing. Other I/O or access errors are
        /// IoFailure, and anything else is UnexpectedFailure.
        /// </summary>
        private static RunHistoryFileReadStatus ProbeFile(string path)
        {
            try
            {
                using (new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1,
                    FileOptions.SequentialScan))
                {
                    return RunHistoryFileReadStatus.ValidSupported;
                }
            }
            catch (FileNotFoundException)
            {
                return RunHistoryFileReadStatus.Missing;
            }
            catch (DirectoryNotFoundException)
            {
                return RunHistoryFileReadStatus.Missing;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return RunHistoryFileReadStatus.IoFailure;
            }
            catch
            {
                return RunHistoryFileReadStatus.UnexpectedFailure;
            }
        }

        /// <summary>
        /// CreateNew fails rather than overwrite an existing path. WriteThrough together with
        /// Flush(true) asks the OS to push the bytes to disk before the caller verifies or renames
        /// the file.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileBufferSize,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// File.Delete treats a missing file as success. Other I/O or access failures become
        /// RunHistoryStorageException.
        /// </summary>
        private static void DeleteIfPresent(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException("Failed to retire a Run history file. Path=" + path, exception);
            }
        }

        /// <summary>
        /// Behaves like DeleteIfPresent, with a message that names pruning.
        /// </summary>
        private static void DeleteCompletedFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Failed to prune a completed Run file. Path=" + path,
                    exception);
            }
        }

        /// <summary>
        /// Deletes every file in mainPath's directory whose name is the main file name followed by
        /// .tmp. and any tail. A missing directory means there is nothing to clean.
        /// </summary>
        private static void DeleteOwnedTemps(string mainPath)
        {
            string directory = Path.GetDirectoryName(mainPath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }
            try
            {
                foreach (string path in Directory.EnumerateFiles(
                             directory,
                             Path.GetFileName(mainPath) + ".tmp.*",
                             SearchOption.TopDirectoryOnly))
                {
                    File.Delete(path);
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new RunHistoryStorageException(
                    "Failed to retire Run history temporary files. MainPath=" + mainPath,
                    exception);
            }
        }

        /// <summary>
        /// Swallows every error, so cleanup in a finally block never hides an exception that is
        /// already being thrown.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A run id and sequence pair, used as the duplicate keys in the catalog and for matching
        /// an existing publish.
        /// </summary>
        private readonly struct CompletedIdentity
        {
            internal Guid RunId { get; }
            internal long Sequence { get; }

            internal CompletedIdentity(Guid runId, long sequence)
            {
                RunId = runId;
                Sequence = sequence;
            }
        }
    }
}
