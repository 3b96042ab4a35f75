/*
 * Reads and, when absent, creates a per-installation UUID kept in a small JSON file below a
 * persistent data root. Every read goes through ReadCandidate, which sorts the file into Missing,
 * Valid, Invalid, IoFailure or UnexpectedFailure. Only Valid yields an id, and only Missing allows
 * a new one to be created, so an unreadable or mismatched file is never replaced. Creation
 * serializes a version 1 record and writes it to a per-attempt temp file. It reads that file back
 * to compare bytes, moves it into place and reads the result again. The target is rechecked before
 * each step, so an identity that another writer commits in between is adopted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// OptIn limits serialization to the four JsonProperty fields, and Order fixes their key order
    /// in the written file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class InstallationIdentityV1
    {
        [JsonProperty(Order = 0)]
        public string fileType;

        [JsonProperty(Order = 1)]
        public int schemaVersion;

        [JsonProperty(Order = 2)]
        public string buildVariant;

        [JsonProperty(Order = 3)]
        public string installationId;
    }

    internal sealed class InstallationIdentityStore
    {
        /// <summary>
        /// The read buffer size and the size limit are both 4096 bytes. A file that is empty or
        /// larger than the limit is classed Invalid without being read.
        /// </summary>
        private const int FileBufferSize = 4096;
        private const int MaximumIdentityFileSize = 4096;

        /// <summary>
        /// No BOM is emitted when writing, and invalid byte sequences throw instead of being
        /// replaced, so ReadCandidate can report malformed UTF-8 as Invalid.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Whatever these settings produce is the exact byte sequence the freshly written file must
        /// match on read-back.
        /// </summary>
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include
        };

        private readonly string _expectedBuildVariant;
        /// <summary>
        /// Defaults to Guid.NewGuid. Its output is still checked by IsCanonicalVersion4Uuid before
        /// use.
        /// </summary>
        private readonly Func<Guid> _createInstallationId;
        /// <summary>
        /// Optional hook, called at two points in TryInitializeInstallationId with the path just
        /// written, so a caller can act between writing and verification; null skips both calls.
        /// </summary>
        private readonly IInstallationIdentityFaultInjector _faultInjector;

        internal string IdentityFilePath { get; }

        /// <summary>
        /// Throws ArgumentException or InvalidOperationException for a missing or escaping path or
        /// a blank build variant. TryCreateStore in the provider catches these and reports false.
        /// </summary>
        internal InstallationIdentityStore(
            string persistentDataRoot,
            string identityRelativePath,
            string expectedBuildVariant,
            Func<Guid> createInstallationId = null,
            IInstallationIdentityFaultInjector faultInjector = null)
        {
            IdentityFilePath = ResolveBelowPersistentDataRoot(persistentDataRoot, identityRelativePath);
            _expectedBuildVariant = string.IsNullOrWhiteSpace(expectedBuildVariant)
                ? throw new ArgumentException("A Build Variant is required.", nameof(expectedBuildVariant))
                : expectedBuildVariant;
            _createInstallationId = createInstallationId ?? Guid.NewGuid;
            _faultInjector = faultInjector;
        }

        /// <summary>
        /// Read-only lookup that never creates a file. Every status other than Valid, including an
        /// I/O failure, yields false and an empty string.
        /// </summary>
        internal bool TryGetInstallationId(out string installationId)
        {
            installationId = string.Empty;

            InstallationIdentityReadResult result = ReadCandidate(IdentityFilePath);
            if (result.Status != InstallationIdentityReadStatus.Valid)
                return false;

            installationId = result.InstallationId;
            return true;
        }

        internal bool TryInitializeInstallationId(out string installationId)
        {
            installationId = string.Empty;

            InstallationIdentityReadResult existingResult = ReadCandidate(IdentityFilePath);
            if (existingResult.Status == InstallationIdentityReadStatus.Valid)
            {
                installationId = existingResult.InstallationId;
                return true;
            }

            // Invalid, IoFailure and UnexpectedFailure all stop here, so an existing but unusable
            // file is left untouched rather than overwritten.
            if (existingResult.Status != InstallationIdentityReadStatus.Missing)
                return false;

            string newInstallationId;
            try
            {
                // "D" formatting gives 36 lowercase characters in 8-4-4-4-12 hyphenated groups.
                newInstallationId = _createInstallationId().ToString("D");
            }
            catch
            {
                return false;
            }

            // Also rejects ids from an injected factory that are not version 4, or that do not
            // round-trip to the same text.
            if (!IsCanonicalVersion4Uuid(newInstallationId))
                return false;

            InstallationIdentityV1 identity = new InstallationIdentityV1
            {
                fileType = "LazyWitchFactory.InstallationIdentity",
                schemaVersion = 1,
                buildVariant = _expectedBuildVariant,
                installationId = newInstallationId
            };

            byte[] expectedBytes;
            try
            {
                expectedBytes = Serialize(identity);
            }
            catch
            {
                return false;
            }

            // The random "N" suffix gives each attempt its own temp name, and WriteBytesDurably
            // opens it with CreateNew, so two attempts cannot write into the same temp file.
            string temporaryPath = IdentityFilePath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                string directory = Path.GetDirectoryName(IdentityFilePath);
                if (string.IsNullOrEmpty(directory))
                    return false;

                Directory.CreateDirectory(directory);

                // Rechecked after creating the directory because another writer may have committed
                // an identity since the first read; an existing valid id wins.
                existingResult = ReadCandidate(IdentityFilePath);
                if (existingResult.Status == InstallationIdentityReadStatus.Valid)
                {
                    installationId = existingResult.InstallationId;
                    return true;
                }

                if (existingResult.Status != InstallationIdentityReadStatus.Missing)
                    return false;

                WriteBytesDurably(temporaryPath, expectedBytes);
                _faultInjector?.Inject(
                    InstallationIdentityFaultPoint.AfterTempWriteBeforeVerification,
                    temporaryPath);

                // The temp file must parse as Valid, carry this attempt's id, and match the
                // serialized bytes exactly before it may be moved into place.
                InstallationIdentityReadResult temporaryResult = ReadCandidate(temporaryPath);
                if (temporaryResult.Status != InstallationIdentityReadStatus.Valid
                    || !string.Equals(temporaryResult.InstallationId, newInstallationId, StringComparison.Ordinal)
                    || !ByteArraysEqual(temporaryResult.RawBytes, expectedBytes))
                {
                    return false;
                }

                // Last check before the move. A file that appeared meanwhile is adopted if valid;
                // otherwise the attempt stops without replacing it.
                existingResult = ReadCandidate(IdentityFilePath);
                if (existingResult.Status == InstallationIdentityReadStatus.Valid)
                {
                    installationId = existingResult.InstallationId;
                    return true;
                }

                if (existingResult.Status != InstallationIdentityReadStatus.Missing)
                    return false;

                try
                {
                    // File.Move does not overwrite, so losing a race to another writer raises
                    // IOException. The catch below then adopts that writer's identity if it reads
                    // as Valid.
                    File.Move(temporaryPath, IdentityFilePath);
                }
                catch (IOException)
                {
                    existingResult = ReadCandidate(IdentityFilePath);
                    if (existingResult.Status != InstallationIdentityReadStatus.Valid)
                        return false;

                    installationId = existingResult.InstallationId;
                    return true;
                }

                _faultInjector?.Inject(
                    InstallationIdentityFaultPoint.AfterAtomicCommitBeforeVerification,
                    IdentityFilePath);

                // The committed file is verified against this attempt's id and bytes. A mismatch
                // returns false and leaves the file in place.
                InstallationIdentityReadResult committedResult = ReadCandidate(IdentityFilePath);
                if (committedResult.Status != InstallationIdentityReadStatus.Valid
                    || !string.Equals(committedResult.InstallationId, newInstallationId, StringComparison.Ordinal)
                    || !ByteArraysEqual(committedResult.RawBytes, expectedBytes))
                {
                    return false;
                }

                installationId = committedResult.InstallationId;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit path. After a successful move the temp path no longer exists,
                // and File.Delete does not throw for a missing file.
                TryDeleteOwnedTemp(temporaryPath);
            }
        }

        /// <summary>
        /// Works in four stages: read at most 4096 bytes, strictly decode UTF-8, parse exactly one
        /// JSON object, then check all four fields. Each stage maps its failures onto a status
        /// rather than throwing.
        /// </summary>
        private InstallationIdentityReadResult ReadCandidate(string path)
        {
            byte[] bytes;
            try
            {
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    FileBufferSize,
                    FileOptions.SequentialScan))
                {
                    // A zero-length file is Invalid, not Missing, so it blocks creation instead of
                    // being silently replaced.
                    if (stream.Length <= 0 || stream.Length > MaximumIdentityFileSize)
                        return InstallationIdentityReadResult.Invalid();

                    bytes = new byte[checked((int)stream.Length)];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        // Read may return fewer bytes than requested, hence the loop. A zero count
                        // before the buffer is full means the file ended early, which is reported
                        // as IoFailure.
                        int count = stream.Read(bytes, offset, bytes.Length - offset);
                        if (count == 0)
                            return InstallationIdentityReadResult.IoFailure();
                        offset += count;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file or a missing parent directory both count as Missing, which is the
                // only status that permits creation.
                return InstallationIdentityReadResult.Missing();
            }
            catch (DirectoryNotFoundException)
            {
                return InstallationIdentityReadResult.Missing();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return InstallationIdentityReadResult.IoFailure();
            }
            catch
            {
                return InstallationIdentityReadResult.UnexpectedFailure();
            }

            string json;
            try
            {
                json = STRICT_UTF8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return InstallationIdentityReadResult.Invalid();
            }

            JObject root;
            try
            {
                using (StringReader reader = new StringReader(json))
                using (JsonTextReader jsonReader = new JsonTextReader(reader)
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    // Duplicate keys raise an error instead of last-wins, comments are skipped,
                    // and DateParseHandling.None keeps date-like text as strings so the type
                    // checks below see String.
                    JToken token = JToken.ReadFrom(jsonReader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        LineInfoHandling = LineInfoHandling.Ignore
                    });

                    // Any content after the first value, such as a second object, makes the file
                    // Invalid.
                    if (jsonReader.Read())
                        return InstallationIdentityReadResult.Invalid();

                    root = token as JObject;
                    if (root == null)
                        return InstallationIdentityReadResult.Invalid();
                }
            }
            catch (JsonReaderException)
            {
                return InstallationIdentityReadResult.Invalid();
            }
            catch
            {
                return InstallationIdentityReadResult.UnexpectedFailure();
            }

            JToken fileType = root["fileType"];
            JToken schemaVersion = root["schemaVersion"];
            JToken buildVariant = root["buildVariant"];
            JToken installationId = root["installationId"];

            // The file must carry the fixed file-type string, an integer schemaVersion of exactly
            // 1 (a value written as 1.0 is a Float and fails), this store's build variant, and a
            // canonical v4 UUID. Other properties are not rejected.
            if (fileType == null || fileType.Type != JTokenType.String
                || !string.Equals(fileType.Value<string>(), "LazyWitchFactory.InstallationIdentity", StringComparison.Ordinal)
                || schemaVersion == null || schemaVersion.Type != JTokenType.Integer
                || schemaVersion.Value<long>() != 1L
                || buildVariant == null || buildVariant.Type != JTokenType.String
                || !string.Equals(buildVariant.Value<string>(), _expectedBuildVariant, StringComparison.Ordinal)
                || installationId == null || installationId.Type != JTokenType.String
                || !IsCanonicalVersion4Uuid(installationId.Value<string>()))
            {
                return InstallationIdentityReadResult.Invalid();
            }

            // The raw bytes are returned so that TryInitializeInstallationId can compare them byte
            // for byte with what it wrote.
            return InstallationIdentityReadResult.Valid(installationId.Value<string>(), bytes);
        }

        private static byte[] Serialize(InstallationIdentityV1 value)
        {
            // The trailing newline is part of the expected bytes that verification compares
            // against.
            string json = JsonConvert.SerializeObject(value, SERIALIZER_SETTINGS)
                + Environment.NewLine;
            return STRICT_UTF8.GetBytes(json);
        }

        /// <summary>
        /// Index 14 is the version digit and index 19 the variant digit of the 8-4-4-4-12 layout.
        /// Only lowercase 8, 9, a or b pass at index 19, so an uppercase "A" there fails.
        /// </summary>
        private static bool IsCanonicalVersion4Uuid(string value)
        {
            if (value == null || value.Length != 36 || value[14] != '4')
                return false;

            char variant = value[19];
            if (variant != '8' && variant != '9' && variant != 'a' && variant != 'b')
                return false;

            if (!Guid.TryParseExact(value, "D", out Guid parsed))
                return false;

            // The round trip through ToString("D") rejects uppercase letters anywhere in the
            // string, since formatting always emits lowercase.
            return parsed != Guid.Empty && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        private static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            // Two nulls also compare unequal, so a result without raw bytes never matches.
            if (left == null || right == null || left.Length != right.Length)
                return false;

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the full path and requires it to stay strictly below the root. For example, root
        /// "/data" with "../x" resolves to "/x", which fails the "/data/" prefix test and throws.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(string persistentDataRoot, string identityRelativePath)
        {
            if (string.IsNullOrWhiteSpace(persistentDataRoot))
                throw new ArgumentException("A persistent data root is required.", nameof(persistentDataRoot));

            if (string.IsNullOrWhiteSpace(identityRelativePath))
                throw new ArgumentException("An identity relative path is required.", nameof(identityRelativePath));

            if (Path.IsPathRooted(identityRelativePath))
                throw new InvalidOperationException("The installation identity path must be relative.");

            string root = Path.GetFullPath(persistentDataRoot);
            string candidate = Path.GetFullPath(Path.Combine(root, identityRelativePath));
            // Appending a separator keeps a sibling such as "/data2/id" from matching the root
            // "/data".
            string rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                || root.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root
                : root + Path.DirectorySeparatorChar;

            // Comparison ignores case only where the separator is a backslash.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // An empty file name, as with a relative path ending in a separator, is rejected as
            // well.
            if (!candidate.StartsWith(rootPrefix, comparison) || string.IsNullOrEmpty(Path.GetFileName(candidate)))
            {
                throw new InvalidOperationException(
                    "Installation identity path must remain below ApplicationStorageContext.PersistentDataRoot. Root="
                    + root
                    + ", Candidate="
                    + candidate);
            }

            return candidate;
        }

        /// <summary>
        /// CreateNew throws if the file already exists, FileShare.None blocks other openers while
        /// writing, and WriteThrough plus Flush(true) push the bytes to disk before they are read
        /// back.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(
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

        private static void TryDeleteOwnedTemp(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // The temporary file is private to this attempt and is never a trusted identity.
            }
        }

        /// <summary>
        /// Only Missing leads to creating a new identity; Valid is adopted, and every other status
        /// makes creation stop.
        /// </summary>
        private enum InstallationIdentityReadStatus
        {
            Missing,
            Valid,
            Invalid,
            IoFailure,
            UnexpectedFailure
        }

        /// <summary>
        /// InstallationId and RawBytes are set only by Valid and are null for every other status.
        /// </summary>
        private readonly struct InstallationIdentityReadResult
        {
            internal InstallationIdentityReadStatus Status { get; }
            internal string InstallationId { get; }
            internal byte[] RawBytes { get; }

            private InstallationIdentityReadResult(
                InstallationIdentityReadStatus status,
                string installationId = null,
                byte[] rawBytes = null)
            {
                Status = status;
                InstallationId = installationId;
                RawBytes = rawBytes;
            }

            internal static InstallationIdentityReadResult Missing()
            {
                return new InstallationIdentityReadResult(InstallationIdentityReadStatus.Missing);
            }

            internal static InstallationIdentityReadResult Valid(string installationId, byte[] rawBytes)
            {
                return new InstallationIdentityReadResult(
                    InstallationIdentityReadStatus.Valid,
                    installationId,
                    rawBytes);
            }

            internal static InstallationIdentityReadResult Invalid()
            {
                return new InstallationIdentityReadResult(InstallationIdentityReadStatus.Invalid);
            }

            internal static InstallationIdentityReadResult IoFailure()
            {
                return new InstallationIdentityReadResult(InstallationIdentityReadStatus.IoFailure);
            }

            internal static InstallationIdentityReadResult UnexpectedFailure()
            {
                return new InstallationIdentityReadResult(InstallationIdentityReadStatus.UnexpectedFailure);
            }
        }
    }
}
