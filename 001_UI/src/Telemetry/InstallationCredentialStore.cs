/*
 * Persists one installation credential as a small JSON file under a persistent data root. A stored
 * file is read back only when every field matches the build variant, app id and installation id
 * that the store was built with. The constructor resolves and confines the file path once.
 * TryWrite validates an exchange result, writes it to a uniquely named temporary sibling, reads
 * that back, swaps it into place and then reads the published file again. TryReadValid and
 * TryWrite both go through ReadCandidate, so the 16384-byte cap and the field rules apply the same
 * way to reading and writing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    internal sealed class InstallationCredentialStore
    {
        private const int FileBufferSize = 4096;
        /// <summary>
        /// No byte order mark is emitted, and invalid data makes encoding and decoding throw
        /// instead of being replaced; TryWrite and ReadCandidate both turn that throw into failure.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new(false, true);

        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new()
        {
            Culture = CultureInfo.InvariantCulture,
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include
        };

        private readonly string _expectedBuildVariant;
        private readonly uint _expectedAppId;
        /// <summary>
        /// Every expiry comparison goes through this clock, so a caller can inject a fixed time;
        /// without one it reads the current UTC time.
        /// </summary>
        private readonly Func<DateTimeOffset> _getUtcNow;

        internal string CredentialFilePath { get; }

        internal InstallationCredentialStore(
            string persistentDataRoot,
            string credentialRelativePath,
            string expectedBuildVariant,
            uint expectedAppId,
            Func<DateTimeOffset> getUtcNow = null)
        {
            // Throws ArgumentException or InvalidOperationException for a bad root or relative
            // path, so no store is built with an unconfined path.
            CredentialFilePath = ResolveBelowPersistentDataRoot(persistentDataRoot, credentialRelativePath);
            _expectedBuildVariant = string.IsNullOrWhiteSpace(expectedBuildVariant)
                ? throw new ArgumentException("A Build Variant is required.", nameof(expectedBuildVariant))
                : expectedBuildVariant;
            _expectedAppId = expectedAppId;
            _getUtcNow = getUtcNow ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Returns true only for a well-formed expected id whose stored file parses, matches every
        /// expected field and has not yet expired; on false, credential stays default.
        /// </summary>
        internal bool TryReadValid(string expectedInstallationId, out StoredInstallationCredential credential)
        {
            credential = default;
            // Malformed ids are rejected before the disk is touched.
            if (!SteamCredentialProtocolValidation.IsCanonicalVersion4Uuid(expectedInstallationId))
            {
                return false;
            }

            var candidate = ReadCandidate(CredentialFilePath, expectedInstallationId);
            // Expiry is exclusive: a credential expiring exactly now counts as expired.
            if (!candidate.IsValid || candidate.Credential.ExpiresAtUtc <= _getUtcNow().ToUniversalTime())
            {
                return false;
            }

            credential = candidate.Credential;
            return true;
        }

        /// <summary>
        /// A negative window always forces renewal. Otherwise renewal is due when expiry falls
        /// within the window from now: with expiry at 10:00, now at 09:50 and a 15-minute window,
        /// now plus the window is 10:05, which is not before 10:00, so this returns true.
        /// </summary>
        internal bool IsRenewalDue(StoredInstallationCredential credential, TimeSpan renewalWindow)
        {
            return renewalWindow < TimeSpan.Zero ||
                   credential.ExpiresAtUtc <= _getUtcNow().ToUniversalTime().Add(renewalWindow);
        }

        /// <summary>
        /// Returns true only when the final file holds exactly the bytes produced here and parses
        /// back; any failed check or exception returns false without throwing, and failures before
        /// the swap leave an existing file untouched.
        /// </summary>
        internal bool TryWrite(string expectedInstallationId, SteamCredentialExchangeResult exchangeResult)
        {
            // Only a successful exchange for this installation is accepted, with credential
            // version 1, a future expiry and a credential passing the opaque check, so that
            // ReadCandidate will accept what gets written.
            if (exchangeResult.Status != SteamCredentialExchangeStatus.Success ||
                !string.Equals(exchangeResult.InstallationId, expectedInstallationId, StringComparison.Ordinal) ||
                !SteamCredentialProtocolValidation.IsCanonicalVersion4Uuid(expectedInstallationId) ||
                exchangeResult.CredentialVersion != 1 ||
                exchangeResult.ExpiresAtUtc <= _getUtcNow().ToUniversalTime() ||
                !SteamCredentialProtocolValidation.IsOpaqueCredential(exchangeResult.Credential))
            {
                return false;
            }

            // Field names and values mirror the checks in ReadCandidate, and expiry is stored as a
            // UTC round-trip "O" string; changing one side without the other makes every written
            // file read back as invalid.
            var document = new InstallationCredentialFileV1
            {
                fileType = "LazyWitchFactory.InstallationCredential",
                schemaVersion = 1,
                buildVariant = _expectedBuildVariant,
                installationId = expectedInstallationId,
                appId = _expectedAppId,
                credentialVersion = exchangeResult.CredentialVersion,
                expiresAtUtc = exchangeResult.ExpiresAtUtc.ToUniversalTime()
                    .ToString("O", CultureInfo.InvariantCulture),
                credential = exchangeResult.Credential
            };

            byte[] bytes;
            try
            {
                var serialized = JsonConvert.SerializeObject(document, SERIALIZER_SETTINGS);
                // Strict encoding throws on unpaired surrogates, which the catch turns into false;
                // the trailing newline is part of the bytes that are compared later.
                bytes = STRICT_UTF8.GetBytes(serialized + Environment.NewLine);
            }
            catch
            {
                return false;
            }
            // Same cap as ReadCandidate: a larger file could be written but would never read back
            // as valid.
            if (bytes.Length == 0 || bytes.Length > 16384)
            {
                return false;
            }

            // A random 32-hex-digit suffix gives each write its own temporary file in the same
            // directory; TryDelete later sweeps these names by their ".tmp." prefix.
            var temporaryPath = CredentialFilePath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                var directory = Path.GetDirectoryName(CredentialFilePath);
                // A directory sitting at the credential path would make Replace or Move fail, so
                // it is rejected up front.
                if (string.IsNullOrEmpty(directory) || Directory.Exists(CredentialFilePath))
                {
                    return false;
                }
                Directory.CreateDirectory(directory);

                // CreateNew throws instead of overwriting if the temporary name already exists.
                WriteBytesDurably(temporaryPath, bytes);
                // Parsing the temporary file with the same reader proves that what is about to be
                // published is accepted and byte-identical to the in-memory output.
                var temporaryCandidate = ReadCandidate(temporaryPath, expectedInstallationId);
                if (!temporaryCandidate.IsValid ||
                    !string.Equals(temporaryCandidate.Credential.Credential, exchangeResult.Credential, StringComparison.Ordinal) ||
                    !ByteArraysEqual(temporaryCandidate.RawBytes, bytes))
                {
                    return false;
                }

                // File.Replace needs an existing destination and File.Move without overwrite fails
                // on one, hence the branch.
                if (File.Exists(CredentialFilePath))
                {
                    File.Replace(temporaryPath, CredentialFilePath, null);
                }
                else
                {
                    File.Move(temporaryPath, CredentialFilePath);
                }

                // The published file is re-read, so true means the final path holds exactly these
                // bytes.
                var published = ReadCandidate(CredentialFilePath, expectedInstallationId);
                return published.IsValid &&
                       string.Equals(published.Credential.Credential, exchangeResult.Credential, StringComparison.Ordinal) &&
                       ByteArraysEqual(published.RawBytes, bytes);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit. After a successful Move or Replace the temporary path is
                // gone and the delete does nothing; otherwise it removes the abandoned copy.
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// True only when neither the credential file nor any temporary sibling remains. A missing
        /// credential file counts as deleted because File.Delete does not throw for it, and
        /// exceptions become false.
        /// </summary>
        internal bool TryDelete()
        {
            try
            {
                if (Directory.Exists(CredentialFilePath))
                {
                    return false;
                }
                File.Delete(CredentialFilePath);

                var directory = Path.GetDirectoryName(CredentialFilePath);
                var anyTemporaryRemains = false;
                if (directory != null && Directory.Exists(directory))
                {
                    // Matches the names TryWrite creates, the credential file name followed by
                    // ".tmp." and 32 hex digits, including files left by an interrupted write.
                    var temporaryPrefix = Path.GetFileName(CredentialFilePath) + ".tmp.";
                    foreach (var path in Directory.EnumerateFiles(directory, temporaryPrefix + "*", SearchOption.TopDirectoryOnly))
                    {
                        TryDeleteFile(path);
                        // TryDeleteFile swallows errors, so existence is checked again to learn
                        // whether the delete worked.
                        if (File.Exists(path))
                        {
                            anyTemporaryRemains = true;
                        }
                    }
                }
                return !File.Exists(CredentialFilePath) && !anyTemporaryRemains;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns Invalid instead of throwing on any read, decode, parse or field failure. A Valid
        /// result carries the parsed credential and the exact bytes read, so TryWrite can compare
        /// them.
        /// </summary>
        private InstallationCredentialReadResult ReadCandidate(string path, string expectedInstallationId)
        {
            byte[] bytes;
            string text;
            JObject document;
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    FileBufferSize,
                    FileOptions.SequentialScan);
                var length = stream.Length;
                // Empty files and files over 16384 bytes are rejected before allocating; the cap
                // also keeps the checked int cast from overflowing.
                if (length <= 0 || length > 16384)
                {
                    return InstallationCredentialReadResult.Invalid();
                }

                bytes = new byte[checked((int)length)];
                var totalRead = 0;
                // Read may return fewer bytes than asked, so it loops; a zero return before the
                // length is reached means the file shrank, and the read is invalid.
                while (totalRead < bytes.Length)
                {
                    var readCount = stream.Read(bytes, totalRead, bytes.Length - totalRead);
                    if (readCount == 0)
                    {
                        return InstallationCredentialReadResult.Invalid();
                    }
                    totalRead += readCount;
                }
            }
            catch
            {
                return InstallationCredentialReadResult.Invalid();
            }

            try
            {
                text = STRICT_UTF8.GetString(bytes);
            }
            catch
            {
                return InstallationCredentialReadResult.Invalid();
            }

            try
            {
                using var textReader = new StringReader(text);
                // DateParseHandling.None keeps expiresAtUtc a string token; with the default,
                // Json.NET turns ISO date strings into Date tokens and the String type check below
                // would fail.
                using var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None };
                // Duplicate property names throw instead of letting the last value win, so a file
                // cannot carry two differing values for one field.
                var token = JToken.ReadFrom(reader, new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    LineInfoHandling = LineInfoHandling.Ignore
                });
                // Any token after the first value is trailing content, and the file is rejected.
                if (reader.Read())
                {
                    return InstallationCredentialReadResult.Invalid();
                }
                // A JSON array or scalar leaves document null, so every lookup below yields null
                // and validation fails.
                document = token as JObject;
            }
            catch
            {
                return InstallationCredentialReadResult.Invalid();
            }

            try
            {
                var fileType = document?["fileType"];
                var schemaVersion = document?["schemaVersion"];
                var buildVariant = document?["buildVariant"];
                var installationId = document?["installationId"];
                var appId = document?["appId"];
                var credentialVersion = document?["credentialVersion"];
                var expiresAtUtc = document?["expiresAtUtc"];
                var credential = document?["credential"];
                DateTimeOffset expiresAtResult = default;

                // Each field needs its exact JSON type and value. Conversions that do not fit,
                // such as a negative appId read as ulong, throw and end in the catch as Invalid.
                var isValid = fileType?.Type == JTokenType.String &&
                              string.Equals(fileType.Value<string>(), "LazyWitchFactory.InstallationCredential", StringComparison.Ordinal) &&
                              schemaVersion?.Type == JTokenType.Integer &&
                              schemaVersion.Value<long>() == 1L &&
                              buildVariant?.Type == JTokenType.String &&
                              string.Equals(buildVariant.Value<string>(), _expectedBuildVariant, StringComparison.Ordinal) &&
                              installationId?.Type == JTokenType.String &&
                              string.Equals(installationId.Value<string>(), expectedInstallationId, StringComparison.Ordinal) &&
                              appId?.Type == JTokenType.Integer &&
                              appId.Value<ulong>() == _expectedAppId &&
                              credentialVersion?.Type == JTokenType.Integer &&
                              credentialVersion.Value<long>() == 1L &&
                              expiresAtUtc?.Type == JTokenType.String &&
                              SteamCredentialProtocolValidation.TryParseUtcTimestamp(expiresAtUtc.Value<string>(), out expiresAtResult) &&
                              credential?.Type == JTokenType.String &&
                              SteamCredentialProtocolValidation.IsOpaqueCredential(credential.Value<string>());

                // The credential is rebuilt from the expected id, the app id and version 1; the
                // checks above have already proven the file holds these same values.
                return isValid
                    ? InstallationCredentialReadResult.Valid(
                        new StoredInstallationCredential(
                            expectedInstallationId,
                            _expectedAppId,
                            1,
                            expiresAtResult,
                            credential.Value<string>()),
                        bytes)
                    : InstallationCredentialReadResult.Invalid();
            }
            catch
            {
                return InstallationCredentialReadResult.Invalid();
            }
        }

        /// <summary>
        /// Throws unless the resolved path names a file strictly below the root. With root /data,
        /// "creds/id.json" gives /data/creds/id.json, while "../id.json" resolves to /id.json and
        /// "creds/" has no file name, so both of those throw.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(string persistentDataRoot, string credentialRelativePath)
        {
            if (string.IsNullOrWhiteSpace(persistentDataRoot))
            {
                throw new ArgumentException("A persistent data root is required.", nameof(persistentDataRoot));
            }
            if (string.IsNullOrWhiteSpace(credentialRelativePath))
            {
                throw new ArgumentException("A credential relative path is required.", nameof(credentialRelativePath));
            }
            if (Path.IsPathRooted(credentialRelativePath))
            {
                throw new InvalidOperationException("The credential path must be relative.");
            }

            var fullRoot = Path.GetFullPath(persistentDataRoot);
            var combined = Path.GetFullPath(Path.Combine(fullRoot, credentialRelativePath));
            // The trailing separator stops a sibling such as /data2 from passing as a prefix of
            // /data.
            var rootPrefix = fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                             fullRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullRoot
                : fullRoot + Path.DirectorySeparatorChar;
            // Comparison ignores case where the primary separator is a backslash, as on Windows.
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!combined.StartsWith(rootPrefix, comparison) || string.IsNullOrEmpty(Path.GetFileName(combined)))
            {
                throw new InvalidOperationException("The credential path must remain below ApplicationStorageContext.PersistentDataRoot.");
            }
            return combined;
        }

        /// <summary>
        /// WriteThrough plus Flush(true) asks the OS to push the bytes to the storage device before
        /// returning, not only into its cache.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileBufferSize,
                FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        private static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (var index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Errors are ignored here; callers that care check File.Exists afterwards.
        /// </summary>
        private static void TryDeleteFile(string path)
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
        /// A default instance has IsValid false and null RawBytes, the same as Invalid().
        /// </summary>
        private readonly struct InstallationCredentialReadResult
        {
            internal bool IsValid { get; }
            internal StoredInstallationCredential Credential { get; }
            internal byte[] RawBytes { get; }

            private InstallationCredentialReadResult(bool isValid, StoredInstallationCredential credential = default, byte[] rawBytes = null)
            {
                IsValid = isValid;
                Credential = credential;
                RawBytes = rawBytes;
            }

            internal static InstallationCredentialReadResult Valid(StoredInstallationCredential credential, byte[] rawBytes)
            {
                return new InstallationCredentialReadResult(true, credential, rawBytes);
            }

            internal static InstallationCredentialReadResult Invalid()
            {
                return new InstallationCredentialReadResult(false);
            }
        }
    }
}
