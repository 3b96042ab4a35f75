/*
 * Stores the user's telemetry opt-in as a small JSON record under a persistent-data root, and
 * reads it back only after strict checks. Every read goes through ReadCandidate, which sorts the
 * file into Missing, Valid, Invalid or IoFailure. TryGet treats Missing as "no recorded choice"
 * and fails on the other two non-valid states. TrySetEnabled builds a new record and writes it to
 * a temporary file beside the target. It reads that file back through a second store rooted in the
 * same directory, swaps it into place, then re-reads the target to confirm it holds this call's
 * record. Timestamps must be zero-offset round-trip ("O") strings that re-format to exactly the
 * same text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    /// <summary>
    /// Opt-in serialization means only the six [JsonProperty] fields are written or read.
    /// Required.Always makes deserialization throw when any of them is absent, and ReadCandidate
    /// turns that into Invalid.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class TelemetryConsentV1
    {
        [JsonProperty(Order = 0, Required = Required.Always)]
        public string fileType;
        [JsonProperty(Order = 1, Required = Required.Always)]
        public int schemaVersion;
        [JsonProperty(Order = 2, Required = Required.Always)]
        public string buildVariant;
        [JsonProperty(Order = 3, Required = Required.Always)]
        public bool enabled;
        /// <summary>
        /// The property must be present in the JSON but may be null. Validate requires null when
        /// disabled and a canonical UTC timestamp when enabled.
        /// </summary>
        [JsonProperty(Order = 4, Required = Required.AllowNull)]
        public string enabledAtUtc;
        [JsonProperty(Order = 5, Required = Required.Always)]
        public string updatedAtUtc;
    }

    internal sealed class TelemetryConsentStore
    {
        /// <summary>
        /// No byte-order mark on write, and throwOnInvalidBytes means malformed UTF-8 in the file
        /// raises an exception (read as Invalid) instead of becoming replacement characters.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Used for both writing and reading. DateParseHandling.None keeps timestamps as raw
        /// strings, so TryParseCanonicalUtc sees the exact stored text. MissingMemberHandling.Error
        /// rejects unknown properties. Including nulls writes enabledAtUtc as an explicit null,
        /// which Required.AllowNull demands on read.
        /// </summary>
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Include,
        };
        private const int FileBufferSize = 4 * 1024;
        /// <summary>
        /// A file of zero bytes or more than 8192 bytes is rejected as Invalid before any bytes are
        /// read.
        /// </summary>
        private const int MaximumFileSize = 8 * 1024;

        private readonly string _expectedBuildVariant;
        /// <summary>
        /// Clock used for both timestamps. It defaults to DateTimeOffset.UtcNow when the caller
        /// passes null.
        /// </summary>
        private readonly Func<DateTimeOffset> _utcNow;

        internal string ConsentFilePath { get; }

        /// <summary>
        /// Throws ArgumentException for a blank root or blank build variant. Throws
        /// InvalidOperationException when the relative path is blank, rooted, or resolves outside
        /// the root.
        /// </summary>
        internal TelemetryConsentStore(
            string persistentDataRoot, string consentRelativePath,
            string expectedBuildVariant, Func<DateTimeOffset> utcNow = null)
        {
            ConsentFilePath = ResolveBelowPersistentDataRoot(
                persistentDataRoot, consentRelativePath);
            _expectedBuildVariant = string.IsNullOrWhiteSpace(expectedBuildVariant)
                ? throw new ArgumentException("A Build Variant is required.", nameof(expectedBuildVariant))
                : expectedBuildVariant;
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Returns false only when a file exists but cannot be read or fails validation; snapshot
        /// is then default.
        /// </summary>
        internal bool TryGet(out TelemetryConsentSnapshot snapshot)
        {
            var existing = ReadCandidate();
            if (existing.Status == TelemetryConsentReadStatus.Missing)
            {
                // No file and no directory both mean no recorded choice. The first argument is
                // false (no stored record), telemetry reads as disabled, and the call still
                // succeeds.
                snapshot = new TelemetryConsentSnapshot(false, false, null);
                return true;
            }
            if (existing.Status != TelemetryConsentReadStatus.Valid)
            {
                snapshot = default;
                return false;
            }
            snapshot = CreateSnapshot(existing.Value);
            return true;
        }

        internal bool TrySetEnabled(bool enabled, out TelemetryConsentSnapshot snapshot,
            bool forceNewConsentWindow = false)
        {
            snapshot = default;
            var existing = ReadCandidate();
            // ToUniversalTime brings an injected clock with a non-zero offset to offset zero, so
            // the "O" strings written below pass TryParseCanonicalUtc on read-back.
            var now = _utcNow().ToUniversalTime();
            // Re-enabling keeps the earlier consent time. If the stored record is valid and was
            // enabled at 10:00, enabling again at 12:00 keeps enabledAtUtc at 10:00 and sets
            // updatedAtUtc to 12:00. With forceNewConsentWindow, both become 12:00. A missing,
            // invalid or disabled record also yields 12:00, and disabling writes null.
            var enabledAt = enabled
                ? (forceNewConsentWindow ? now : GetExistingEnabledAtUtc(existing) ?? now)
                : (DateTimeOffset?)null;
            var value = new TelemetryConsentV1
            {
                fileType = "DorneNix.TelemetryConsent",
                schemaVersion = 1,
                buildVariant = _expectedBuildVariant,
                enabled = enabled,
                enabledAtUtc = enabledAt?.ToString("O", CultureInfo.InvariantCulture),
                updatedAtUtc = now.ToString("O", CultureInfo.InvariantCulture),
            };
            // Each call gets its own temporary name next to the target, so the later Replace or
            // Move stays within one directory.
            var temporaryPath = ConsentFilePath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                var bytes = STRICT_UTF8.GetBytes(
                    JsonConvert.SerializeObject(value, SERIALIZER_SETTINGS) + Environment.NewLine);
                var directory = Path.GetDirectoryName(ConsentFilePath);
                // Path.GetDirectoryName yields null for a root path; the call then fails, and the
                // finally block still runs.
                if (string.IsNullOrWhiteSpace(directory)) return false;
                Directory.CreateDirectory(directory);
                WriteBytesDurably(temporaryPath, bytes);
                // A second store rooted at the target directory reads the temp file through the
                // same ReadCandidate and Validate path. A record that would not read back as valid
                // with the same enabled flag is never promoted.
                var reader = new TelemetryConsentStore(
                    directory, Path.GetFileName(temporaryPath), _expectedBuildVariant, _utcNow);
                var temporary = reader.ReadCandidate();
                if (temporary.Status != TelemetryConsentReadStatus.Valid || temporary.Value.enabled != enabled)
                {
                    return false;
                }
                // The writer owns the opaque temporary primary until this single promotion.
                if (File.Exists(ConsentFilePath)) File.Replace(temporaryPath, ConsentFilePath, null);
                else File.Move(temporaryPath, ConsentFilePath);
                // File.Replace needs an existing destination, so File.Move is used for the first
                // write. After promotion, the target must read back valid, with this call's
                // enabled flag and exact updatedAtUtc string. A record written by another call in
                // between therefore makes this call return false.
                var promoted = ReadCandidate();
                if (promoted.Status != TelemetryConsentReadStatus.Valid
                    || promoted.Value.enabled != enabled
                    || !string.Equals(promoted.Value.updatedAtUtc, value.updatedAtUtc,
                        StringComparison.Ordinal))
                {
                    return false;
                }
                snapshot = CreateSnapshot(promoted.Value);
                return true;
            }
            catch
            {
                // Any exception from serializing, creating the directory, writing or promoting
                // becomes false, with snapshot left at default.
                return false;
            }
            finally
            {
                // Runs on every exit. After a successful promotion the temp path no longer exists,
                // so only leftovers from failed attempts are removed; errors here are swallowed.
                TryDeleteOwnedTemp(temporaryPath);
            }
        }

        private TelemetryConsentReadResult ReadCandidate()
        {
            byte[] bytes;
            try
            {
                using (var stream = new FileStream(
                    ConsentFilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    FileBufferSize, FileOptions.SequentialScan))
                {
                    if (stream.Length <= 0 || stream.Length > MaximumFileSize)
                    {
                        return TelemetryConsentReadResult.Invalid();
                    }
                    // The size check above keeps Length at 8192 or less, so the checked cast
                    // cannot overflow.
                    bytes = new byte[checked((int)stream.Length)];
                    var offset = 0;
                    while (offset < bytes.Length)
                    {
                        var read = stream.Read(bytes, offset, bytes.Length - offset);
                        // A zero-byte read before the buffer is full means the file ended early.
                        // That counts as IoFailure rather than Invalid.
                        if (read == 0) return TelemetryConsentReadResult.IoFailure();
                        offset += read;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing file or directory maps to Missing. Any other open or read error
                // becomes IoFailure, so TryGet fails instead of reporting that no choice was made.
                return TelemetryConsentReadResult.Missing();
            }
            catch (DirectoryNotFoundException)
            {
                return TelemetryConsentReadResult.Missing();
            }
            catch
            {
                return TelemetryConsentReadResult.IoFailure();
            }

            TelemetryConsentV1 value;
            try
            {
                // The strict encoding throws here on invalid UTF-8, which the catch below reports
                // as Invalid.
                using (var reader = new StringReader(STRICT_UTF8.GetString(bytes)))
                using (var json = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None })
                {
                    // Comments are skipped, but a repeated property name throws instead of letting
                    // a later value silently win.
                    var parsed = JToken.ReadFrom(json, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    });
                    // A successful further Read means tokens follow the first value, as in two
                    // concatenated objects, so the file is Invalid. A root that is not an object
                    // is Invalid too.
                    if (json.Read() || !(parsed is JObject document))
                    {
                        return TelemetryConsentReadResult.Invalid();
                    }
                    // Deserializing with the shared settings enforces the Required rules and
                    // unknown-member rejection; any type mismatch throws into the catch below.
                    value = document.ToObject<TelemetryConsentV1>(
                        JsonSerializer.Create(SERIALIZER_SETTINGS));
                }
            }
            catch
            {
                return TelemetryConsentReadResult.Invalid();
            }
            return Validate(value)
                ? TelemetryConsentReadResult.Valid(value)
                : TelemetryConsentReadResult.Invalid();
        }

        /// <summary>
        /// A record is valid only when the file type, schema version 1, this store's build variant
        /// (ordinal) and a canonical updatedAtUtc all match. An enabled record must also carry a
        /// canonical enabledAtUtc, and a disabled one must carry null. A file written for another
        /// build variant therefore reads as Invalid.
        /// </summary>
        private bool Validate(TelemetryConsentV1 value)
        {
            if (value == null
                || !string.Equals(value.fileType,
                    "DorneNix.TelemetryConsent", StringComparison.Ordinal)
                || value.schemaVersion != 1
                || !string.Equals(value.buildVariant, _expectedBuildVariant, StringComparison.Ordinal)
                || !TryParseCanonicalUtc(value.updatedAtUtc, out _))
            {
                return false;
            }
            return value.enabled
                ? TryParseCanonicalUtc(value.enabledAtUtc, out _)
                : value.enabledAtUtc == null;
        }

        /// <summary>
        /// The first argument is true because a record exists. The enable time is parsed only for
        /// enabled records, and Validate has already ensured that parse succeeds.
        /// </summary>
        private static TelemetryConsentSnapshot CreateSnapshot(TelemetryConsentV1 value)
        {
            DateTimeOffset? enabledAt = null;
            if (value.enabled && TryParseCanonicalUtc(value.enabledAtUtc, out var parsed))
            {
                enabledAt = parsed;
            }
            return new TelemetryConsentSnapshot(true, value.enabled, enabledAt);
        }

        /// <summary>
        /// Returns the stored enable time only for a valid, enabled record; otherwise null, and the
        /// caller falls back to the current time.
        /// </summary>
        private static DateTimeOffset? GetExistingEnabledAtUtc(TelemetryConsentReadResult existing)
        {
            if (existing.Status != TelemetryConsentReadStatus.Valid || !existing.Value.enabled)
            {
                return null;
            }
            return TryParseCanonicalUtc(existing.Value.enabledAtUtc, out var enabledAt)
                ? enabledAt : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Accepts a string only if it parses with the "O" pattern, has zero offset, and formats
        /// back to exactly the same text. A well-formed value ending in +02:00 parses but fails the
        /// offset check.
        /// </summary>
        private static bool TryParseCanonicalUtc(string value, out DateTimeOffset parsed)
        {
            parsed = default;
            return !string.IsNullOrWhiteSpace(value)
                && DateTimeOffset.TryParseExact(
                    value, "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out parsed)
                && parsed.Offset == TimeSpan.Zero
                && string.Equals(parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares the fully resolved path with the trimmed root plus one separator,
        /// case-insensitively where the separator is a backslash. With root /data, the relative
        /// path "../other/c.json" resolves to /other/c.json, which lacks the "/data/" prefix and
        /// throws. A path resolving to the root itself also lacks the prefix and throws.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(
            string persistentDataRoot, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(persistentDataRoot))
                throw new ArgumentException("A persistent data root is required.", nameof(persistentDataRoot));
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
                throw new InvalidOperationException("Telemetry paths must be relative to persistent data.");
            var root = Path.GetFullPath(persistentDataRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(root, relativePath));
            var prefix = root + Path.DirectorySeparatorChar;
            var comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!path.StartsWith(prefix, comparison))
                throw new InvalidOperationException("The telemetry path escaped persistent data.");
            return path;
        }

        /// <summary>
        /// CreateNew throws if the file already exists. WriteThrough and Flush(true) push the bytes
        /// to disk before the caller renames the file into place.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                FileBufferSize, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        private static void TryDeleteOwnedTemp(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Value is non-null only when Status is Valid; the other three factories carry null.
        /// </summary>
        private readonly struct TelemetryConsentReadResult
        {
            internal TelemetryConsentReadStatus Status { get; }
            internal TelemetryConsentV1 Value { get; }
            private TelemetryConsentReadResult(TelemetryConsentReadStatus status, TelemetryConsentV1 value)
            { Status = status; Value = value; }
            internal static TelemetryConsentReadResult Missing()
                => new TelemetryConsentReadResult(TelemetryConsentReadStatus.Missing, null);
            internal static TelemetryConsentReadResult Valid(TelemetryConsentV1 value)
                => new TelemetryConsentReadResult(TelemetryConsentReadStatus.Valid, value);
            internal static TelemetryConsentReadResult Invalid()
                => new TelemetryConsentReadResult(TelemetryConsentReadStatus.Invalid, null);
            internal static TelemetryConsentReadResult IoFailure()
                => new TelemetryConsentReadResult(TelemetryConsentReadStatus.IoFailure, null);
        }
    }
}
