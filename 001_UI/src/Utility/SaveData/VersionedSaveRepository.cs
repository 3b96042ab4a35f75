/*
 * Keeps one save domain on disk as an encrypted envelope holding the domain name, schema version,
 * build variant, revision, timestamp, payload hash and payload, in a main file plus a ".bak" copy
 * below the persistent data root. Load must run first: it accepts a valid main, otherwise restores
 * a valid backup over main, or returns a default at revision 0 when neither file exists, and only
 * then does _isReadyForWrites allow Save or SealMainToBackup. Every write goes to a uniquely named
 * temp file, is read back and checked, and then takes the place of the target with File.Replace or
 * File.Move. Before writing, the main file's revision and SHA-256 must still match what this
 * instance last loaded or wrote, so a stale write is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Telemetry;

namespace Utility.SaveData
{
    internal sealed class VersionedSaveRepository<TCurrent>
    {
        /// <summary>
        /// Buffer size shared by the durable write and copy streams.
        /// </summary>
        private const int FileBufferSize = 4096;
        /// <summary>
        /// Survives failed Save calls so that a retry continues the same operation and attempt
        /// count. A successful save resets it to default.
        /// </summary>
        private DiagnosticOperationToken _diagnosticOperation;
        private readonly SaveDataDomain _domain;
        private readonly string _domainName;
        private readonly string _mainFilePath;
        private readonly string _backupFilePath;
        private readonly string _encryptionPassword;
        private readonly int _buildVariant;
        private readonly int _currentSchemaVersion;
        private readonly string _writerAppVersion;
        private readonly Func<TCurrent> _createDefault;
        private readonly Func<TCurrent, TCurrent> _canonicalizePayload;
        private readonly SaveDataMigrationRegistry _migrationRegistry;
        private readonly ES3Settings _plainSettings;
        private readonly SaveDataLoadFileProbe _loadFileProbe;
        /// <summary>
        /// Write gate: set only by a successful Load or write, and cleared when a load fails or
        /// when main verification fails with a non-recoverable error.
        /// </summary>
        private bool _isReadyForWrites;
        /// <summary>
        /// SHA-256 of the encrypted main file as last read or written. Null stands for the
        /// fresh-install state where no main file is expected.
        /// </summary>
        private string _expectedMainFileSha256;

        internal string MainFilePath =>
            _mainFilePath;

        internal string BackupFilePath =>
            _backupFilePath;

        internal VersionedSaveRepository(
            SaveDataDomain domain,
            string filePath,
            string encryptionPassword,
            int buildVariant,
            Func<TCurrent> createDefault,
            Func<TCurrent, TCurrent> canonicalizePayload = null,
            SaveDataMigrationRegistry migrationRegistry = null,
            string writerAppVersion = null,
            SaveDataLoadFileProbe loadFileProbe = null)
        {
            if (string.IsNullOrEmpty(encryptionPassword))
            {
                throw new ArgumentException(
                    "An encryption password is required.",
                    nameof(encryptionPassword));
            }

            _domain = domain;
            _domainName = SaveDataDomainNames.ToPersistentString(domain);
            // Resolved to a full path that must stay below the persistent data root. The backup is
            // that same path with ".bak" added.
            _mainFilePath = ResolvePersistentDataFilePath(filePath);
            _backupFilePath = _mainFilePath + ".bak";
            _encryptionPassword = encryptionPassword;
            _buildVariant = buildVariant;
            // Files with an older schema are migrated when read. Files with a newer one raise
            // SaveDataFutureSchemaException.
            _currentSchemaVersion = SaveDataSchemaVersions.GetCurrentVersion(domain);
            // Falls back to the running application's version when no writer version is given.
            _writerAppVersion = string.IsNullOrWhiteSpace(writerAppVersion)
                ? Application.version
                : writerAppVersion;
            _createDefault = createDefault ??
                throw new ArgumentNullException(nameof(createDefault));
            _canonicalizePayload = canonicalizePayload;
            _migrationRegistry = migrationRegistry ?? new SaveDataMigrationRegistry();
            _plainSettings = CreatePlainSettings();
            _loadFileProbe = loadFileProbe ?? new SaveDataLoadFileProbe();
        }

        /// <summary>
        /// Tries main first and then backup. An InvalidDataException on one copy is recorded and
        /// the other copy is tried. A SaveDataFutureSchemaException always propagates, so data
        /// written by a newer schema is never replaced by a default or an older copy.
        /// </summary>
        internal VersionedSaveLoadResult<TCurrent> Load()
        {
            // Cleared before any probing, so an exception anywhere in Load leaves the repository
            // closed to writes.
            _isReadyForWrites = false;
            _expectedMainFileSha256 = null;
            Exception mainFailure = null;
            bool mainFileExists = _loadFileProbe.FileExistsOrThrow(
                _mainFilePath,
                _domain,
                SaveDataLoadFileRole.Main);

            if (mainFileExists)
            {
                try
                {
                    Candidate mainCandidate = ReadCandidateWithRetry(_mainFilePath);
                    // Even with a valid main, an existing backup is read so that a future-schema
                    // backup stops the load. Other backup damage is ignored here.
                    if (_loadFileProbe.FileExistsOrThrow(
                        _backupFilePath,
                        _domain,
                        SaveDataLoadFileRole.Backup))
                    {
                        ThrowIfExistingBackupUsesFutureSchema();
                    }

                    // The main file's hash becomes the baseline that VerifyCurrentMainBeforeWrite
                    // compares against before the next write.
                    _expectedMainFileSha256 = mainCandidate.FileSha256;
                    _isReadyForWrites = true;
                    return mainCandidate.ToLoadResult();
                }
                catch (SaveDataFutureSchemaException)
                {
                    _isReadyForWrites = false;
                    throw;
                }
                catch (InvalidDataException ex)
                {
                    mainFailure = ex;
                }
            }

            Exception backupFailure = null;
            bool backupFileExists = _loadFileProbe.FileExistsOrThrow(
                _backupFilePath,
                _domain,
                SaveDataLoadFileRole.Backup);
            if (backupFileExists)
            {
                try
                {
                    // The backup is read first and main is then read a second time. If main
                    // succeeds on this attempt, it wins and the backup is left untouched.
                    Candidate backupCandidate = ReadCandidateWithRetry(_backupFilePath);
                    if (mainFileExists)
                    {
                        try
                        {
                            Candidate retriedMainCandidate = ReadCandidateWithRetry(_mainFilePath);
                            _expectedMainFileSha256 = retriedMainCandidate.FileSha256;
                            _isReadyForWrites = true;
                            return retriedMainCandidate.ToLoadResult();
                        }
                        catch (SaveDataFutureSchemaException)
                        {
                            throw;
                        }
                        catch (InvalidDataException ex)
                        {
                            mainFailure = ex;
                        }
                    }

                    // Main is still invalid or absent, so the validated backup is copied into
                    // main, and a broken main is archived first.
                    RestoreBackupToMain(mainFileExists, backupCandidate);
                    _expectedMainFileSha256 = backupCandidate.FileSha256;
                    _isReadyForWrites = true;
                    return backupCandidate.ToLoadResult();
                }
                catch (SaveDataFutureSchemaException)
                {
                    _isReadyForWrites = false;
                    throw;
                }
                catch (InvalidDataException ex)
                {
                    backupFailure = ex;
                }
            }

            // Fresh state with no files: the caller gets a canonicalized default with requiresSave
            // set, and revision 0 matches the no-file case accepted by
            // VerifyCurrentMainBeforeWrite.
            if (!mainFileExists && !backupFileExists)
            {
                TCurrent payload = CanonicalizePayload(_createDefault());
                _isReadyForWrites = true;
                return new VersionedSaveLoadResult<TCurrent>(
                    payload,
                    requiresSave: true,
                    revision: 0L);
            }

            // At least one file existed but no copy was valid, so writes stay disabled and both
            // recorded failures are thrown without touching the files.
            _isReadyForWrites = false;
            throw CreateLoadException(mainFailure, backupFailure);
        }

        /// <summary>
        /// Begins a diagnostic operation only when none is open; the attempt is then advanced by
        /// one on every call. Math.Min keeps the increment from overflowing int. For example, an
        /// (int)_domain of 2 starts at 36, and the first call records 37.
        /// </summary>
        internal VersionedSaveLoadResult<TCurrent> Save(TCurrent payload, long currentRevision)
        {
            if (_diagnosticOperation.id == 0L)
            {
                _diagnosticOperation = ErrorDiagnostics.Begin(
                    DiagnosticDomain.Storage,
                    DiagnosticOperationKind.Save)
                    .WithAttempt(34 + (int)_domain);
            }

            _diagnosticOperation = _diagnosticOperation.WithAttempt(
                Math.Min(_diagnosticOperation.attempt, int.MaxValue - 1) + 1);
            try
            {
                VersionedSaveLoadResult<TCurrent> result = SaveCore(payload, currentRevision);
                // Only success completes and clears the token. A failure records the exception and
                // keeps the token for the next attempt.
                ErrorDiagnostics.Complete(_diagnosticOperation, DiagnosticStage.Complete);
                _diagnosticOperation = default;
                return result;
            }
            catch (Exception ex)
            {
                ErrorDiagnostics.RememberException(_diagnosticOperation, ex);
                throw;
            }
        }

        /// <summary>
        /// Each stage is marked on the token as it is reached, so a failure can be tied to the last
        /// stage recorded.
        /// </summary>
        private void ObserveSaveStage(DiagnosticStage stage)
        {
            _diagnosticOperation = _diagnosticOperation.At(stage);
            ErrorDiagnostics.Mark(_diagnosticOperation);
        }

        /// <summary>
        /// currentRevision is the revision the caller last received from Load or Save, and the file
        /// is written as currentRevision + 1.
        /// </summary>
        private VersionedSaveLoadResult<TCurrent> SaveCore(
            TCurrent payload,
            long currentRevision)
        {
            ObserveSaveStage(DiagnosticStage.Begin);
            if (!_isReadyForWrites)
            {
                throw new InvalidOperationException(
                    "Load must succeed before saving, and a failed load must not be overwritten. " +
                    $"Domain={_domain}");
            }

            if (currentRevision < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(currentRevision));
            }

            payload = CanonicalizePayload(payload);

            try
            {
                ObserveSaveStage(DiagnosticStage.VerifyMain);
                // Failures that SaveDataPersistenceFailure classifies as recoverable leave writes
                // enabled for a retry. Any other failure, including a detected stale file,
                // disables writes until the next Load.
                VerifyCurrentMainBeforeWrite(currentRevision);
            }
            catch (Exception ex) when (SaveDataPersistenceFailure.IsRecoverable(ex))
            {
                throw;
            }
            catch
            {
                _isReadyForWrites = false;
                throw;
            }

            // checked raises OverflowException at long.MaxValue instead of wrapping to a negative
            // revision, which ReadCandidate would reject.
            long nextRevision = checked(currentRevision + 1L);
            // The payload is serialized as plain JSON, hashed and wrapped in the envelope, and
            // only the whole serialized envelope is encrypted.
            byte[] payloadBytes = ES3.Serialize(payload, _plainSettings);
            if (payloadBytes == null || payloadBytes.Length == 0)
            {
                throw new InvalidOperationException(
                    "ES3 produced an empty save payload. " +
                    $"Domain={_domain}");
            }

            var envelope = new SaveDataEnvelope
            {
                domain = _domainName,
                schemaVersion = _currentSchemaVersion,
                buildVariant = _buildVariant,
                revision = nextRevision,
                writerAppVersion = _writerAppVersion ?? string.Empty,
                savedAtUtcTicks = DateTime.UtcNow.Ticks,
                payloadSha256 = CalculateSha256(payloadBytes),
                payload = payloadBytes
            };

            byte[] envelopeBytes = ES3.Serialize(envelope, _plainSettings);
            byte[] encryptedEnvelopeBytes = ES3.EncryptBytes(
                envelopeBytes,
                _encryptionPassword);
            // A GUID suffix keeps temp names unique. WriteBytesDurably opens with CreateNew and
            // would fail on a name that already exists.
            string tempFilePath = CreateUniqueTempFilePath(_mainFilePath);

            try
            {
                string directoryPath = Path.GetDirectoryName(_mainFilePath);
                if (string.IsNullOrEmpty(directoryPath))
                {
                    throw new InvalidOperationException(
                        $"Save path has no directory. Path={_mainFilePath}");
                }

                ObserveSaveStage(DiagnosticStage.WriteTemp);
                Directory.CreateDirectory(directoryPath);
                WriteBytesDurably(tempFilePath, encryptedEnvelopeBytes);

                ObserveSaveStage(DiagnosticStage.VerifyTemp);
                // The temp file goes through the full read path: decrypt, validate, migrate check
                // and canonicalize. RequiresSave must come back false, which means the payload
                // re-serializes to identical bytes.
                Candidate verifiedTempCandidate = ReadCandidateWithRetry(tempFilePath);
                if (verifiedTempCandidate.Revision != nextRevision ||
                    verifiedTempCandidate.RequiresSave)
                {
                    throw new InvalidDataException(
                        "Temporary save verification did not reproduce its metadata. " +
                        $"Domain={_domain}, ExpectedRevision={nextRevision}, " +
                        $"ActualRevision={verifiedTempCandidate.Revision}");
                }

                // File.Replace moves the new file into main and the previous main into ".bak" in
                // one call. VerifyCurrentMainBeforeWrite is passed to the retry helper as its
                // second delegate.
                if (SaveDataPersistenceFailure.FileExistsOrThrow(_mainFilePath))
                {
                    ObserveSaveStage(DiagnosticStage.Replace);
                    using (ErrorDiagnostics.Enter(_diagnosticOperation))
                    {
                        SaveDataFileOperationRetry.Execute(
                            () => File.Replace(tempFilePath, _mainFilePath, _backupFilePath),
                            () => VerifyCurrentMainBeforeWrite(currentRevision));
                    }
                }
                else
                {
                    // No main exists yet, so the temp file is moved into place and no backup is
                    // produced by this save.
                    ObserveSaveStage(DiagnosticStage.Replace);
                    File.Move(tempFilePath, _mainFilePath);
                }

                // The verified temp file's hash becomes the new baseline, and the caller receives
                // the payload as it was read back from disk.
                _expectedMainFileSha256 = verifiedTempCandidate.FileSha256;
                _isReadyForWrites = true;
                return new VersionedSaveLoadResult<TCurrent>(
                    verifiedTempCandidate.Payload,
                    requiresSave: false,
                    revision: nextRevision);
            }
            finally
            {
                // Runs on success too, when the temp file has already been moved away and nothing
                // is left to delete.
                TryDeleteOwnedTempFile(tempFilePath);
            }
        }

        /// <summary>
        /// Makes ".bak" an exact byte copy of main at currentRevision. A revision of at least 1 is
        /// required, so the main must have been written at least once by Save.
        /// </summary>
        internal void SealMainToBackup(long currentRevision)
        {
            if (!_isReadyForWrites)
            {
                throw new InvalidOperationException(
                    "Load must succeed before sealing a recovery copy. " +
                    $"Domain={_domain}");
            }

            if (currentRevision < 1L)
            {
                throw new ArgumentOutOfRangeException(nameof(currentRevision));
            }

            try
            {
                VerifyCurrentMainBeforeWrite(currentRevision);
            }
            catch (Exception ex) when (SaveDataPersistenceFailure.IsRecoverable(ex))
            {
                throw;
            }
            catch
            {
                _isReadyForWrites = false;
                throw;
            }

            // Main is read again to capture the hash that the copied temp file, the backup and the
            // final main must all match.
            Candidate mainCandidate = ReadCandidateWithRetry(_mainFilePath);
            string tempFilePath = CreateUniqueTempFilePath(_backupFilePath);
            try
            {
                // The copy goes to a temp file first and then takes the place of the backup, so
                // the backup is never left half-written.
                CopyFileDurably(_mainFilePath, tempFilePath);
                Candidate tempCandidate = ReadCandidateWithRetry(tempFilePath);
                if (tempCandidate.Revision != currentRevision ||
                    !string.Equals(
                        tempCandidate.FileSha256,
                        mainCandidate.FileSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The temporary recovery seal does not match Progress main. " +
                        $"Domain={_domain}");
                }

                if (SaveDataPersistenceFailure.FileExistsOrThrow(_backupFilePath))
                {
                    // An existing backup that already matches main byte for byte is left alone. An
                    // unreadable backup counts as a mismatch and is overwritten.
                    bool existingBackupMatches = false;
                    try
                    {
                        Candidate existingBackup = ReadCandidateWithRetry(_backupFilePath);
                        existingBackupMatches = string.Equals(
                            existingBackup.FileSha256,
                            mainCandidate.FileSha256,
                            StringComparison.Ordinal);
                    }
                    catch (InvalidDataException)
                    {
                    }

                    if (!existingBackupMatches)
                    {
                        SaveDataFileOperationRetry.Execute(
                            () => File.Replace(tempFilePath, _backupFilePath, null),
                            () => VerifyCurrentMainBeforeWrite(currentRevision));
                    }
                }
                else
                {
                    File.Move(tempFilePath, _backupFilePath);
                }

                // Both files are read once more after the swap, and both must be at
                // currentRevision with the hash of the main snapshot.
                Candidate finalMain = ReadCandidateWithRetry(_mainFilePath);
                Candidate finalBackup = ReadCandidateWithRetry(_backupFilePath);
                if (finalMain.Revision != currentRevision ||
                    finalBackup.Revision != currentRevision ||
                    !string.Equals(
                        finalMain.FileSha256,
                        mainCandidate.FileSha256,
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        finalBackup.FileSha256,
                        mainCandidate.FileSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Progress recovery seal verification failed. " +
                        $"Domain={_domain}");
                }
            }
            finally
            {
                TryDeleteOwnedTempFile(tempFilePath);
            }
        }

        /// <summary>
        /// Rejects an empty file, then decrypts and deserializes the envelope. It checks domain,
        /// build variant, schema range from 1 to current, revision of zero or more, a positive
        /// timestamp, and the payload hash. Content failures surface as InvalidDataException so
        /// Load can fall back to the other copy.
        /// </summary>
        private Candidate ReadCandidate(string filePath)
        {
            byte[] encryptedBytes = File.ReadAllBytes(filePath);
            if (encryptedBytes.Length == 0)
            {
                throw new InvalidDataException($"Save file is empty. Path={filePath}");
            }

            byte[] envelopeBytes = DecryptCandidate(encryptedBytes, filePath);
            SaveDataEnvelope envelope = DeserializeCandidate<SaveDataEnvelope>(
                envelopeBytes,
                filePath,
                "envelope");

            if (envelope == null)
            {
                throw new InvalidDataException($"Save envelope is null. Path={filePath}");
            }

            if (!SaveDataDomainNames.TryParse(envelope.domain, out SaveDataDomain envelopeDomain) ||
                envelopeDomain != _domain)
            {
                throw new InvalidDataException(
                    "Save domain does not match its repository. " +
                    $"Expected={_domainName}, Actual={envelope.domain}, Path={filePath}");
            }

            if (envelope.buildVariant != _buildVariant)
            {
                throw new InvalidDataException(
                    "Save build variant does not match. " +
                    $"Expected={_buildVariant}, Actual={envelope.buildVariant}, Path={filePath}");
            }

            // The future-schema test comes before the lower-bound test. Load rethrows this
            // exception type instead of trying the other copy.
            if (envelope.schemaVersion > _currentSchemaVersion)
            {
                throw new SaveDataFutureSchemaException(
                    _domain,
                    envelope.schemaVersion,
                    _currentSchemaVersion,
                    filePath);
            }

            if (envelope.schemaVersion < 1)
            {
                throw new InvalidDataException(
                    "Save schema version is invalid. " +
                    $"Schema={envelope.schemaVersion}, Path={filePath}");
            }

            if (envelope.revision < 0L)
            {
                throw new InvalidDataException(
                    "Save revision is invalid. " +
                    $"Revision={envelope.revision}, Path={filePath}");
            }

            if (envelope.savedAtUtcTicks <= 0L)
            {
                throw new InvalidDataException(
                    "Save timestamp is invalid. " +
                    $"Ticks={envelope.savedAtUtcTicks}, Path={filePath}");
            }

            if (envelope.payload == null || envelope.payload.Length == 0)
            {
                throw new InvalidDataException($"Save payload is empty. Path={filePath}");
            }

            string actualPayloadHash = CalculateSha256(envelope.payload);
            // The stored hash is written as lowercase hex, but it is compared ignoring case.
            if (string.IsNullOrEmpty(envelope.payloadSha256) ||
                !string.Equals(
                    envelope.payloadSha256,
                    actualPayloadHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Save payload hash does not match. " +
                    $"Expected={envelope.payloadSha256}, Actual={actualPayloadHash}, Path={filePath}");
            }

            // An older schema goes through the migration registry and is always flagged for
            // rewriting.
            bool requiresSave = envelope.schemaVersion != _currentSchemaVersion;
            byte[] currentPayloadBytes = requiresSave
                ? _migrationRegistry.Migrate(
                    _domain,
                    envelope.schemaVersion,
                    _currentSchemaVersion,
                    envelope.payload,
                    _plainSettings)
                : envelope.payload;

            TCurrent payload = CanonicalizePayload(
                DeserializeCandidate<TCurrent>(currentPayloadBytes, filePath, "payload"));
            byte[] canonicalPayloadBytes = ES3.Serialize(payload, _plainSettings);

            // Also flagged when canonicalization changes the bytes. For example, a current-schema
            // file whose canonicalized payload re-serializes differently comes back with
            // requiresSave true.
            requiresSave |= !ByteArraysEqual(currentPayloadBytes, canonicalPayloadBytes);

            return new Candidate(
                payload,
                requiresSave,
                envelope.revision,
                envelope.schemaVersion,
                CalculateSha256(encryptedBytes));
        }

        private Candidate ReadCandidateWithRetry(string filePath)
        {
            return SaveDataFileOperationRetry.Execute(() => ReadCandidate(filePath));
        }

        /// <summary>
        /// Copies the backup to a temp file and re-reads it to confirm it is still the backup that
        /// was validated, with the same revision, source schema and file hash. It then archives a
        /// broken main and moves the temp file into main, leaving ".bak" as it was.
        /// </summary>
        private void RestoreBackupToMain(bool archiveInvalidMain, Candidate expectedBackup)
        {
            string tempFilePath = CreateUniqueTempFilePath(_mainFilePath);

            try
            {
                CopyFileDurably(_backupFilePath, tempFilePath);
                Candidate restoredCandidate = ReadCandidateWithRetry(tempFilePath);

                if (restoredCandidate.Revision != expectedBackup.Revision ||
                    restoredCandidate.SourceSchemaVersion !=
                    expectedBackup.SourceSchemaVersion ||
                    !string.Equals(
                        restoredCandidate.FileSha256,
                        expectedBackup.FileSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Backup changed during recovery. " +
                        $"Domain={_domain}, Path={_backupFilePath}");
                }

                if (archiveInvalidMain)
                {
                    // The broken main is kept under a ".corrupt." name instead of being deleted.
                    string corruptArchivePath = CreateUniqueCorruptArchivePath(_mainFilePath);
                    File.Move(_mainFilePath, corruptArchivePath);
                }

                File.Move(tempFilePath, _mainFilePath);
            }
            finally
            {
                TryDeleteOwnedTempFile(tempFilePath);
            }
        }

        /// <summary>
        /// With no main file, only the fresh-install state passes: revision 0, no expected hash and
        /// no backup. Otherwise main must decode at expectedRevision with exactly the hash this
        /// instance last recorded.
        /// </summary>
        private void VerifyCurrentMainBeforeWrite(long expectedRevision)
        {
            if (!SaveDataPersistenceFailure.FileExistsOrThrow(_mainFilePath))
            {
                if (expectedRevision != 0L ||
                    _expectedMainFileSha256 != null ||
                    SaveDataPersistenceFailure.FileExistsOrThrow(_backupFilePath))
                {
                    throw new InvalidOperationException(
                        "The save files changed after loading; refusing to overwrite them. " +
                        $"Domain={_domain}, ExpectedRevision={expectedRevision}");
                }

                return;
            }

            Candidate currentCandidate = ReadCandidateWithRetry(_mainFilePath);
            // A future-schema backup also blocks the write, because File.Replace would overwrite
            // that backup with the old main.
            ThrowIfBackupUsesFutureSchema();
            if (currentCandidate.Revision != expectedRevision ||
                _expectedMainFileSha256 == null ||
                !string.Equals(
                    currentCandidate.FileSha256,
                    _expectedMainFileSha256,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The save file changed after loading; refusing a stale write. " +
                    $"Domain={_domain}, ExpectedRevision={expectedRevision}, " +
                    $"ActualRevision={currentCandidate.Revision}");
            }
        }

        private void ThrowIfBackupUsesFutureSchema()
        {
            if (!SaveDataPersistenceFailure.FileExistsOrThrow(_backupFilePath))
            {
                return;
            }

            ThrowIfExistingBackupUsesFutureSchema();
        }

        /// <summary>
        /// The backup is read only for its exceptions. InvalidDataException for a corrupt backup is
        /// swallowed, so SaveDataFutureSchemaException and other failure types reach the caller.
        /// </summary>
        private void ThrowIfExistingBackupUsesFutureSchema()
        {
            try
            {
                ReadCandidateWithRetry(_backupFilePath);
            }
            catch (InvalidDataException)
            {
            }
        }

        /// <summary>
        /// Decryption errors classified as content failures become InvalidDataException. Other
        /// exceptions propagate unchanged.
        /// </summary>
        private byte[] DecryptCandidate(byte[] encryptedBytes, string filePath)
        {
            try
            {
                byte[] decryptedBytes = ES3.DecryptBytes(
                    encryptedBytes,
                    _encryptionPassword);
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    throw new InvalidDataException(
                        $"Decrypted save envelope is empty. Path={filePath}");
                }

                return decryptedBytes;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception ex) when (SaveDataSerializationFailure.IsContentFailure(ex))
            {
                throw new InvalidDataException(
                    $"Save encryption could not be decoded. Path={filePath}",
                    ex);
            }
        }

        private TPayload DeserializeCandidate<TPayload>(
            byte[] bytes,
            string filePath,
            string contentName)
        {
            try
            {
                return ES3.Deserialize<TPayload>(bytes, _plainSettings);
            }
            catch (Exception ex) when (SaveDataSerializationFailure.IsContentFailure(ex))
            {
                throw new InvalidDataException(
                    $"Save {contentName} could not be deserialized. Path={filePath}",
                    ex);
            }
        }

        /// <summary>
        /// A null payload before or after canonicalization counts as invalid data, so Load treats
        /// that copy as bad.
        /// </summary>
        private TCurrent CanonicalizePayload(TCurrent payload)
        {
            if (payload == null)
            {
                throw new InvalidDataException($"Save payload is null. Domain={_domain}");
            }

            TCurrent result = _canonicalizePayload == null
                ? payload
                : _canonicalizePayload(payload);
            if (result == null)
            {
                throw new InvalidDataException(
                    $"Canonical save payload is null. Domain={_domain}");
            }

            return result;
        }

        /// <summary>
        /// The same reference, including both arrays being null, counts as equal. Otherwise lengths
        /// and then each byte must match.
        /// </summary>
        private static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The AggregateException holds only the failures that were recorded, in the order main
        /// then backup.
        /// </summary>
        private SaveDataLoadException CreateLoadException(
            Exception mainFailure,
            Exception backupFailure)
        {
            var failures = new List<Exception>();
            if (mainFailure != null)
            {
                failures.Add(mainFailure);
            }

            if (backupFailure != null)
            {
                failures.Add(backupFailure);
            }

            return new SaveDataLoadException(
                "No valid save copy could be loaded. Existing files were left untouched. " +
                $"Domain={_domain}, Main={_mainFilePath}, Backup={_backupFilePath}",
                new AggregateException(failures));
        }

        /// <summary>
        /// Envelope and payload both use plain, uncompressed JSON with by-value references.
        /// Encryption is applied separately to the whole envelope, so ES3's default settings have
        /// no effect on the file format.
        /// </summary>
        private static ES3Settings CreatePlainSettings()
        {
            var settings = new ES3Settings(useDefaultSettings: false);
            settings.encryptionType = ES3.EncryptionType.None;
            settings.compressionType = ES3.CompressionType.None;
            settings.format = ES3.Format.JSON;
            settings.prettyPrint = false;
            settings.referenceMode = ES3.ReferenceMode.ByValue;
            settings.memberReferenceMode = ES3.ReferenceMode.ByValue;
            return settings;
        }

        /// <summary>
        /// A relative path is combined with the root, and a rooted path is accepted only if it
        /// still resolves below the root. Adding a separator to the root stops a sibling such as
        /// "/data2" from matching "/data". The comparison ignores case on platforms whose separator
        /// is a backslash. A path with no file name is rejected, for example "../x" under root "/p"
        /// resolves to "/x" and fails.
        /// </summary>
        private static string ResolvePersistentDataFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("A save file path is required.", nameof(filePath));
            }

            string rootPath = ApplicationStorageContext.PersistentDataRoot;
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                throw new InvalidOperationException(
                    "ApplicationStorageContext.PersistentDataRoot is unavailable.");
            }

            string fullRootPath = Path.GetFullPath(rootPath);
            string fullFilePath = Path.IsPathRooted(filePath)
                ? Path.GetFullPath(filePath)
                : Path.GetFullPath(Path.Combine(fullRootPath, filePath));
            string rootWithSeparator = fullRootPath.EndsWith(
                Path.DirectorySeparatorChar.ToString(),
                StringComparison.Ordinal) ||
                fullRootPath.EndsWith(
                    Path.AltDirectorySeparatorChar.ToString(),
                    StringComparison.Ordinal)
                ? fullRootPath
                : fullRootPath + Path.DirectorySeparatorChar;
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!fullFilePath.StartsWith(rootWithSeparator, comparison) ||
                string.IsNullOrEmpty(Path.GetFileName(fullFilePath)))
            {
                throw new InvalidOperationException(
                    "Save path must remain below ApplicationStorageContext.PersistentDataRoot. " +
                    $"Root={fullRootPath}, Candidate={fullFilePath}");
            }

            return fullFilePath;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two for each of the 32 hash bytes.
        /// </summary>
        private static string CalculateSha256(byte[] bytes)
        {
            using var sha256 = SHA256.Create();
            byte[] hashBytes = sha256.ComputeHash(bytes);
            var builder = new StringBuilder(hashBytes.Length * 2);
            foreach (byte value in hashBytes)
            {
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        private static string CreateUniqueTempFilePath(string mainFilePath) =>
            mainFilePath + ".tmp." + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Starts from the current UTC ticks and adds one until the name is free, for example
        /// ".corrupt.N" is taken, so ".corrupt.N+1" is used.
        /// </summary>
        private static string CreateUniqueCorruptArchivePath(string mainFilePath)
        {
            long suffixTicks = DateTime.UtcNow.Ticks;
            string path;

            do
            {
                path = mainFilePath + ".corrupt." +
                    suffixTicks.ToString(CultureInfo.InvariantCulture);
                suffixTicks = checked(suffixTicks + 1L);
            }
            while (SaveDataPersistenceFailure.FileExistsOrThrow(path));

            return path;
        }

        /// <summary>
        /// CreateNew refuses to open an existing file. WriteThrough together with Flush(true)
        /// pushes the bytes to disk before the file is verified and moved into place.
        /// </summary>
        private static void WriteBytesDurably(string filePath, byte[] bytes)
        {
            using var stream = new FileStream(
                filePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileBufferSize,
                FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// The destination is opened with CreateNew and is flushed to disk like WriteBytesDurably,
        /// so the copy is durable before verification.
        /// </summary>
        private static void CopyFileDurably(
            string sourceFilePath,
            string destinationFilePath)
        {
            using var source = new FileStream(
                sourceFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileBufferSize,
                FileOptions.SequentialScan);
            using var destination = new FileStream(
                destinationFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileBufferSize,
                FileOptions.WriteThrough);
            source.CopyTo(destination);
            destination.Flush(flushToDisk: true);
        }

        /// <summary>
        /// A failed delete is only logged, so cleanup never replaces the exception coming from the
        /// try block that called it.
        /// </summary>
        private static void TryDeleteOwnedTempFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning(
                    $"Failed to remove a save temporary file. Path={filePath}\n{ex}");
            }
        }

        /// <summary>
        /// Holds the result of one validated file read: the payload in the current schema, whether
        /// it needs rewriting, the stored revision, the schema version found in the file, and the
        /// hash of the encrypted file bytes.
        /// </summary>
        private readonly struct Candidate
        {
            internal TCurrent Payload { get; }
            internal bool RequiresSave { get; }
            internal long Revision { get; }
            internal int SourceSchemaVersion { get; }
            internal string FileSha256 { get; }

            internal Candidate(
                TCurrent payload,
                bool requiresSave,
                long revision,
                int sourceSchemaVersion,
                string fileSha256)
            {
                Payload = payload;
                RequiresSave = requiresSave;
                Revision = revision;
                SourceSchemaVersion = sourceSchemaVersion;
                FileSha256 = fileSha256;
            }

            internal VersionedSaveLoadResult<TCurrent> ToLoadResult() =>
                new VersionedSaveLoadResult<TCurrent>(
                    Payload,
                    RequiresSave,
                    Revision);
        }
    }
}
