/*
 * Keeps one small JSON sidecar per run id in a RunContexts folder, holding the client context seen
 * for the run and, later, the time the run was finalized. TryCapture writes a schema 2 record with
 * a null finalization time. TryFinalizeContext swaps in a finalized record only if the stored one
 * is unchanged and the new context may follow it; TryCaptureFinalized chains the two calls. Every
 * write goes to a uniquely named temporary file, which is read back and compared, then moved or
 * replaced into place and read back again. Reads accept schema 1 or 2 records and refuse anything
 * that fails the strict parsing in TryReadRecord and the field checks in Validate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    /// <summary>
    /// An instance holds only the resolved directory path, so every call goes back to disk and
    /// nothing is cached between calls.
    /// </summary>
    internal sealed class RunTelemetryContextStore
    {
        private const int FileBufferSize = 4096;
        /// <summary>
        /// Writes and reads share this cap: a serialized record larger than 16384 bytes is never
        /// written, and a larger file is treated as unreadable.
        /// </summary>
        private const int MaximumFileBytes = 16384;
        /// <summary>
        /// A committed file name is the lowercase run id plus this suffix; DeleteAll also matches
        /// temporary copies by appending .tmp.* to it.
        /// </summary>
        private const string FileSuffix = ".run.telemetry-context.json";
        /// <summary>
        /// Writes carry no byte-order mark, and decoding invalid byte sequences throws, which
        /// TryReadRecord turns into a failed read.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// MissingMemberHandling.Error makes any unexpected property fail deserialization, and
        /// DateParseHandling.None keeps timestamp strings as raw text so the canonical-format check
        /// sees them unchanged.
        /// </summary>
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Include,
        };

        internal string ContextDirectoryPath { get; }

        /// <summary>
        /// Throws if the root is blank or if the relative path is blank, rooted or resolves outside
        /// the root; see ResolveBelowPersistentDataRoot.
        /// </summary>
        internal RunTelemetryContextStore(
            string persistentDataRoot,
            string telemetryRelativePath)
        {
            string telemetryDirectoryPath = ResolveBelowPersistentDataRoot(
                persistentDataRoot,
                telemetryRelativePath);
            ContextDirectoryPath = Path.Combine(telemetryDirectoryPath, "RunContexts");
        }

        /// <summary>
        /// Returns true when a matching record ends up on disk, whether it is written now or was
        /// already there. An existing record matches when its run id and all eight context fields
        /// agree, whatever its capture time or finalization state, so a repeated capture succeeds
        /// without rewriting. A differing existing record gives false and is left untouched.
        /// </summary>
        internal bool TryCapture(
            string runId,
            TelemetryClientContext context,
            DateTimeOffset capturedAtUtc)
        {
            // The run id and the context are both checked before anything touches disk, so a
            // malformed id never reaches GetPath.
            if (!TryNormalizeRunId(runId, out string normalizedRunId) ||
                !TryValidateContext(ToRecord(context)))
            {
                return false;
            }

            var candidate = new RunTelemetryContextV2
            {
                fileType = "LazyWitchFactory.RunTelemetryContext",
                schemaVersion = 2,
                runId = normalizedRunId,
                capturedAtUtc = FormatUtc(capturedAtUtc),
                clientContext = ToRecord(context),
                finalizedAtUtc = null
            };
            string contextPath = GetPath(normalizedRunId);
            // An unreadable or invalid file at this path counts as absent. The later move then
            // fails because the destination exists, and the catch below rereads that same invalid
            // file and returns false.
            if (TryReadRecord(contextPath, out RunTelemetryContextV1 existing))
            {
                return HasSameContext(existing, candidate);
            }

            // A fresh GUID suffix gives each writer its own temporary file. WriteBytesDurably uses
            // CreateNew, so a name clash would throw rather than overwrite.
            string temporaryPath = contextPath + ".tmp." +
                Guid.NewGuid().ToString("N");
            try
            {
                string parentDirectory = Path.GetDirectoryName(contextPath);
                if (string.IsNullOrWhiteSpace(parentDirectory))
                {
                    return false;
                }
                Directory.CreateDirectory(parentDirectory);
                string json = JsonConvert.SerializeObject(
                    candidate,
                    SERIALIZER_SETTINGS);
                byte[] bytes = STRICT_UTF8.GetBytes(json);
                if (bytes.Length > MaximumFileBytes)
                {
                    return false;
                }
                // Reading the staged file back through the same strict reader confirms that the
                // bytes parse and validate before they can appear under the real name.
                WriteBytesDurably(temporaryPath, bytes);
                if (!TryReadRecord(temporaryPath, out RunTelemetryContextV1 staged) ||
                    !HasSameRecord(staged, candidate))
                {
                    return false;
                }

                try
                {
                    // File.Move throws IOException when the destination already exists. That is
                    // how a record written by another caller between the first check and this
                    // point is detected.
                    File.Move(temporaryPath, contextPath);
                    return TryReadRecord(contextPath, out staged) &&
                        HasSameRecord(staged, candidate);
                }
                catch (IOException)
                {
                    // Another writer got there first. The call succeeds only if that record equals
                    // this candidate exactly, including its capture time text and null
                    // finalization time.
                    return TryReadRecord(contextPath, out existing) &&
                        HasSameRecord(existing, candidate);
                }
            }
            catch
            {
                // Any other failure, such as a denied directory or a failed write, reports false
                // instead of throwing.
                return false;
            }
            finally
            {
                // Runs on every path. After a successful move the temporary name no longer exists,
                // so nothing is deleted.
                TryDeleteExactFile(temporaryPath);
            }
        }

        /// <summary>
        /// Captures first, then finalizes. If a different record already exists, TryCapture fails
        /// and no finalization happens; if both times are equal, the rule that finalization may not
        /// come before capture is met.
        /// </summary>
        internal bool TryCaptureFinalized(
            string runId,
            TelemetryClientContext context,
            DateTimeOffset capturedAtUtc,
            DateTimeOffset finalizedAtUtc)
        {
            return TryCapture(runId, context, capturedAtUtc) &&
                TryFinalizeContext(runId, context, finalizedAtUtc);
        }

        /// <summary>
        /// Needs an existing valid record; without one it returns false and creates nothing.
        /// </summary>
        internal bool TryFinalizeContext(
            string runId,
            TelemetryClientContext context,
            DateTimeOffset finalizedAtUtc)
        {
            RunTelemetryClientContextV1 replacement = ToRecord(context);
            if (!TryNormalizeRunId(runId, out string normalizedRunId) ||
                !TryValidateContext(replacement))
            {
                return false;
            }
            string contextPath = GetPath(normalizedRunId);
            if (!TryReadRecord(contextPath, out RunTelemetryContextV1 existing))
            {
                return false;
            }
            // A record stored with build id 0 keeps 0. A replacement carrying, for example, 17 is
            // written as 0, so it still passes the equality check in CanFinalizeContext.
            if (existing.clientContext.steamBuildId == 0)
            {
                replacement.steamBuildId = 0;
            }
            if (!CanFinalizeContext(existing.clientContext, replacement))
            {
                return false;
            }
            // A finalized record is never rewritten. The call succeeds only when the replacement
            // equals the stored context, so repeating the same finalization returns true and a
            // conflicting one returns false.
            if (IsFinalized(existing))
            {
                return ContextsEqual(existing.clientContext, replacement);
            }
            // The stored capture time must parse canonically, and the finalization instant may not
            // come before it. Validate enforces the same rule on read, so a record that broke it
            // could never be read back.
            if (!TryParseCanonicalUtc(
                    existing.capturedAtUtc,
                    out DateTimeOffset captured) ||
                finalizedAtUtc.ToUniversalTime() < captured)
            {
                return false;
            }

            // The capture time text is copied from the stored record unchanged, so HasSameRecord
            // can compare it with an exact string match.
            var candidate = new RunTelemetryContextV2
            {
                fileType = "LazyWitchFactory.RunTelemetryContext",
                schemaVersion = 2,
                runId = normalizedRunId,
                capturedAtUtc = existing.capturedAtUtc,
                clientContext = replacement,
                finalizedAtUtc = FormatUtc(finalizedAtUtc)
            };
            string temporaryPath = contextPath + ".tmp." +
                Guid.NewGuid().ToString("N");
            try
            {
                string json = JsonConvert.SerializeObject(
                    candidate,
                    SERIALIZER_SETTINGS);
                byte[] bytes = STRICT_UTF8.GetBytes(json);
                if (bytes.Length > MaximumFileBytes)
                {
                    return false;
                }
                WriteBytesDurably(temporaryPath, bytes);
                if (!TryReadRecord(temporaryPath, out RunTelemetryContextV1 staged) ||
                    !HasSameRecord(staged, candidate))
                {
                    return false;
                }
                // The file is reread just before the replace and must still equal the record this
                // decision was based on. A rewrite made in the meantime by someone else therefore
                // makes the call fail instead of being overwritten.
                if (!TryReadRecord(contextPath, out RunTelemetryContextV1 beforeReplace) ||
                    !HasSameRecord(beforeReplace, existing))
                {
                    return false;
                }
                // File.Replace swaps the staged file into the existing name without keeping a
                // backup. It requires the destination to exist, which the read just above
                // established.
                File.Replace(
                    temporaryPath,
                    contextPath,
                    destinationBackupFileName: null);
                return TryReadRecord(contextPath, out staged) &&
                    HasSameRecord(staged, candidate);
            }
            catch
            {
                return false;
            }
            finally
            {
                TryDeleteExactFile(temporaryPath);
            }
        }

        /// <summary>
        /// Returns the stored context whether or not the record is finalized; context is default on
        /// every false return.
        /// </summary>
        internal bool TryRead(
            string runId,
            out TelemetryClientContext context)
        {
            context = default;
            if (!TryNormalizeRunId(runId, out string normalizedRunId) ||
                !TryReadRecord(
                    GetPath(normalizedRunId),
                    out RunTelemetryContextV1 record))
            {
                return false;
            }
            context = ToContext(record.clientContext);
            return true;
        }

        /// <summary>
        /// Like TryRead, but returns false for schema 1 records and for schema 2 records whose
        /// finalization time is null.
        /// </summary>
        internal bool TryReadFinalized(
            string runId,
            out TelemetryClientContext context)
        {
            context = default;
            if (!TryNormalizeRunId(runId, out string normalizedRunId) ||
                !TryReadRecord(
                    GetPath(normalizedRunId),
                    out RunTelemetryContextV1 record) ||
                !IsFinalized(record))
            {
                return false;
            }
            context = ToContext(record.clientContext);
            return true;
        }

        /// <summary>
        /// Invalid ids are ignored, and TryDeleteExactFile swallows deletion errors, so the caller
        /// gets no signal either way.
        /// </summary>
        internal void Delete(string runId)
        {
            if (TryNormalizeRunId(runId, out string normalizedRunId))
            {
                TryDeleteExactFile(GetPath(normalizedRunId));
            }
        }

        /// <summary>
        /// Removes committed records and leftover temporary files from the top folder only. Files
        /// matching neither pattern stay, and an enumeration error ends the sweep without reporting
        /// it.
        /// </summary>
        internal void DeleteAll()
        {
            try
            {
                if (!Directory.Exists(ContextDirectoryPath))
                {
                    return;
                }

                // The list is built in full and sorted with ordinal order before any file is
                // deleted, so deleting does not disturb the enumeration.
                string[] files = Directory
                    .EnumerateFiles(
                        ContextDirectoryPath,
                        "*" + FileSuffix,
                        SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(
                        ContextDirectoryPath,
                        "*" + FileSuffix + ".tmp.*",
                        SearchOption.TopDirectoryOnly))
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToArray();
                foreach (string path in files)
                {
                    TryDeleteExactFile(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works in two stages: a bounded raw read, then strict JSON parsing and a switch on schema
        /// version, with Validate giving the final answer. When Validate rejects a record, value
        /// stays set even though the result is false, so callers must use it only after a true
        /// result.
        /// </summary>
        private bool TryReadRecord(
            string path,
            out RunTelemetryContextV1 value)
        {
            value = null;
            byte[] bytes;
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    FileBufferSize,
                    FileOptions.SequentialScan);
                long byteCount = stream.Length;
                // Empty files and files over 16384 bytes fail before any buffer is allocated.
                // After this check the length fits an int, so the checked cast below cannot
                // overflow.
                if (byteCount <= 0 || byteCount > MaximumFileBytes)
                {
                    return false;
                }
                bytes = new byte[checked((int)stream.Length)];
                int offset = 0;
                // Read may return fewer bytes than requested, so it loops. A zero-byte read before
                // the buffer is full means the file got shorter while open, and the read fails.
                while (offset < bytes.Length)
                {
                    int bytesRead = stream.Read(
                        bytes,
                        offset,
                        bytes.Length - offset);
                    if (bytesRead == 0)
                    {
                        return false;
                    }
                    offset += bytesRead;
                }
            }
            catch
            {
                return false;
            }

            try
            {
                // Strict decoding throws on malformed UTF-8, and the catch below turns that into
                // false.
                using var stringReader = new StringReader(STRICT_UTF8.GetString(bytes));
                using var jsonReader = new JsonTextReader(stringReader)
                {
                    DateParseHandling = DateParseHandling.None
                };
                // Comments are skipped, but a repeated property name throws, so a file cannot
                // carry two different values for one field.
                JToken document = JToken.ReadFrom(jsonReader, new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // If another Read succeeds, content follows the root value and the file is
                // refused. The root must also be an object whose schemaVersion is a JSON integer,
                // so 2.0 or "2" is rejected.
                if (jsonReader.Read() || !(document is JObject root) ||
                    !root.TryGetValue(
                        "schemaVersion",
                        StringComparison.Ordinal,
                        out JToken schemaToken) ||
                    schemaToken.Type != JTokenType.Integer)
                {
                    return false;
                }
                var serializer = JsonSerializer.Create(SERIALIZER_SETTINGS);
                // Version 1 maps to the base record type and version 2 to the derived one. Any
                // other number yields null, which Validate rejects.
                value = schemaToken.Value<int>() switch
                {
                    1 => root.ToObject<RunTelemetryContextV1>(serializer),
                    2 => root.ToObject<RunTelemetryContextV2>(serializer),
                    _ => null
                };
            }
            catch
            {
                value = null;
                return false;
            }
            return Validate(value);
        }

        /// <summary>
        /// These checks apply to both schemas: the fixed file type, a run id already in normalized
        /// lowercase form, a canonical UTC capture time and a valid context.
        /// </summary>
        private static bool Validate(RunTelemetryContextV1 value)
        {
            if (value == null ||
                !string.Equals(
                    value.fileType,
                    "LazyWitchFactory.RunTelemetryContext",
                    StringComparison.Ordinal) ||
                !TryNormalizeRunId(value.runId, out string normalizedRunId) ||
                !string.Equals(value.runId, normalizedRunId, StringComparison.Ordinal) ||
                !TryParseCanonicalUtc(value.capturedAtUtc, out DateTimeOffset captured) ||
                !TryValidateContext(value.clientContext))
            {
                return false;
            }
            // A schema 1 record must be exactly the base type, so a derived instance claiming
            // version 1 fails.
            if (value.schemaVersion == 1)
            {
                return value.GetType() == typeof(RunTelemetryContextV1);
            }
            if (value.schemaVersion != 2 ||
                !(value is RunTelemetryContextV2 finalized))
            {
                return false;
            }
            // A null finalization time means captured but not yet finalized. A present one must be
            // canonical and no earlier than the capture time.
            return finalized.finalizedAtUtc == null ||
                (TryParseCanonicalUtc(finalized.finalizedAtUtc, out DateTimeOffset finalizedAt) &&
                 finalizedAt >= captured);
        }

        /// <summary>
        /// Ignores schema version and both timestamps. TryCapture uses this to decide whether an
        /// existing record already covers a new capture.
        /// </summary>
        private static bool HasSameContext(
            RunTelemetryContextV1 left,
            RunTelemetryContextV1 right)
        {
            return left != null &&
                right != null &&
                string.Equals(left.runId, right.runId, StringComparison.Ordinal) &&
                ContextsEqual(left.clientContext, right.clientContext);
        }

        /// <summary>
        /// Adds schema version and exact timestamp text to the context check. A schema 1 record has
        /// no finalization field and compares as null here, but its schema version still differs
        /// from a version 2 candidate.
        /// </summary>
        private static bool HasSameRecord(
            RunTelemetryContextV1 left,
            RunTelemetryContextV1 right)
        {
            return HasSameContext(left, right) &&
                left.schemaVersion == right.schemaVersion &&
                string.Equals(left.capturedAtUtc, right.capturedAtUtc, StringComparison.Ordinal) &&
                string.Equals(
                    (left as RunTelemetryContextV2)?.finalizedAtUtc,
                    (right as RunTelemetryContextV2)?.finalizedAtUtc,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// A schema 2 record with a null finalization time counts as not finalized, because
        /// TryParseCanonicalUtc returns false for blank input.
        /// </summary>
        private static bool IsFinalized(RunTelemetryContextV1 value)
        {
            return value is RunTelemetryContextV2 finalized &&
                TryParseCanonicalUtc(finalized.finalizedAtUtc, out _);
        }

        /// <summary>
        /// Mod evidence may only move up: the detection version must not drop, and a detected flag
        /// cannot be cleared. Every other field must match exactly. Example: stored version 2 not
        /// detected, replacement version 3 detected passes; replacement version 1, or detected
        /// false after true, fails.
        /// </summary>
        private static bool CanFinalizeContext(
            RunTelemetryClientContextV1 existing,
            RunTelemetryClientContextV1 replacement)
        {
            return existing != null &&
                replacement != null &&
                string.Equals(
                    existing.installationId,
                    replacement.installationId,
                    StringComparison.Ordinal) &&
                replacement.modDetectionVersion >= existing.modDetectionVersion &&
                (!existing.modDetected || replacement.modDetected) &&
                string.Equals(
                    existing.buildVariant,
                    replacement.buildVariant,
                    StringComparison.Ordinal) &&
                string.Equals(
                    existing.appVersion,
                    replacement.appVersion,
                    StringComparison.Ordinal) &&
                existing.steamAppId == replacement.steamAppId &&
                existing.developmentBuild == replacement.developmentBuild &&
                existing.steamBuildId == replacement.steamBuildId;
        }

        /// <summary>
        /// All eight fields must match exactly, with strings compared ordinally; null on either
        /// side gives false.
        /// </summary>
        private static bool ContextsEqual(
            RunTelemetryClientContextV1 left,
            RunTelemetryClientContextV1 right)
        {
            return left != null &&
                right != null &&
                string.Equals(left.installationId, right.installationId, StringComparison.Ordinal) &&
                left.modDetected == right.modDetected &&
                left.modDetectionVersion == right.modDetectionVersion &&
                string.Equals(left.buildVariant, right.buildVariant, StringComparison.Ordinal) &&
                string.Equals(left.appVersion, right.appVersion, StringComparison.Ordinal) &&
                left.steamAppId == right.steamAppId &&
                left.developmentBuild == right.developmentBuild &&
                left.steamBuildId == right.steamBuildId;
        }

        /// <summary>
        /// Maps WriterAppVersion to appVersion and IsDevelopmentBuild to developmentBuild. Each
        /// call builds a new object, so the two calls in TryCapture produce equal but separate
        /// records.
        /// </summary>
        private static RunTelemetryClientContextV1 ToRecord(
            TelemetryClientContext context)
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

        private static TelemetryClientContext ToContext(
            RunTelemetryClientContextV1 value)
        {
            return new TelemetryClientContext(
                value.installationId,
                value.modDetected,
                value.modDetectionVersion,
                value.buildVariant,
                value.appVersion,
                value.steamAppId,
                value.developmentBuild,
                value.steamBuildId);
        }

        /// <summary>
        /// The installation id must be a lowercase canonical version 4 UUID. The build variant must
        /// be non-blank and at most 64 characters, and the app version must pass the payload
        /// validation. The app id must be non-zero and the build id non-negative; the two boolean
        /// flags are not restricted.
        /// </summary>
        private static bool TryValidateContext(RunTelemetryClientContextV1 value)
        {
            return value != null &&
                IsCanonicalVersion4Uuid(value.installationId) &&
                value.modDetectionVersion >= 1 &&
                !string.IsNullOrWhiteSpace(value.buildVariant) &&
                value.buildVariant.Length <= 64 &&
                RunAnalyticsPayloadV2Validation.IsValidAppVersion(value.appVersion) &&
                value.steamAppId != 0u &&
                value.steamBuildId >= 0;
        }

        /// <summary>
        /// Callers pass a normalized id, which is already lowercase, so lowercasing here only keeps
        /// file names uniform.
        /// </summary>
        private string GetPath(string runId)
        {
            return Path.Combine(
                ContextDirectoryPath,
                runId.ToLowerInvariant() + FileSuffix);
        }

        /// <summary>
        /// Accepts only the 36-character hyphenated form, so braces, parentheses or 32 plain hex
        /// digits fail. Uppercase hex input normalizes to the lowercase form.
        /// </summary>
        private static bool TryNormalizeRunId(string value, out string normalized)
        {
            normalized = null;
            if (!Guid.TryParseExact(value, "D", out Guid parsed))
            {
                return false;
            }
            normalized = parsed.ToString("D");
            return true;
        }

        /// <summary>
        /// The input must already be in normalized lowercase form. The version digit at index 14
        /// must be 4, and the variant digit at index 19 must be one of 8, 9, a or b.
        /// </summary>
        private static bool IsCanonicalVersion4Uuid(string value)
        {
            return TryNormalizeRunId(value, out string normalized) &&
                string.Equals(value, normalized, StringComparison.Ordinal) &&
                normalized[14] == '4' &&
                "89ab".IndexOf(normalized[19]) >= 0;
        }

        /// <summary>
        /// Converts to UTC before formatting, so two offsets naming the same instant give identical
        /// text.
        /// </summary>
        private static string FormatUtc(DateTimeOffset value)
        {
            return value.ToUniversalTime().ToString(
                "O",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only text that FormatUtc would produce for the parsed value passes, so a shortened
        /// fraction or a non-zero offset fails.
        /// </summary>
        private static bool TryParseCanonicalUtc(string value, out DateTimeOffset parsed)
        {
            parsed = default;
            return !string.IsNullOrWhiteSpace(value) &&
                DateTimeOffset.TryParseExact(
                    value,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out parsed) &&
                parsed.Offset == TimeSpan.Zero &&
                string.Equals(FormatUtc(parsed), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Throws ArgumentException for a blank root and InvalidOperationException for a blank,
        /// rooted or escaping relative path.
        /// </summary>
        private static string ResolveBelowPersistentDataRoot(
            string persistentDataRoot,
            string relativePath)
        {
            if (string.IsNullOrWhiteSpace(persistentDataRoot))
            {
                throw new ArgumentException(
                    "A persistent data root is required.",
                    nameof(persistentDataRoot));
            }
            if (string.IsNullOrWhiteSpace(relativePath) ||
                Path.IsPathRooted(relativePath))
            {
                throw new InvalidOperationException(
                    "Telemetry paths must be relative to persistent data.");
            }
            string root = Path.GetFullPath(persistentDataRoot).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            // The trailing separator stops a sibling such as root2 from passing as inside root. It
            // also makes a relative path of "." fail, because the result then equals the root
            // itself.
            string prefix = root + Path.DirectorySeparatorChar;
            // A backslash separator means Windows paths, which are compared without regard to
            // case.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!fullPath.StartsWith(prefix, comparison))
            {
                throw new InvalidOperationException(
                    "The telemetry path escaped persistent data.");
            }
            return fullPath;
        }

        /// <summary>
        /// CreateNew throws if the file exists. Write-through plus Flush(true) asks the operating
        /// system to put the bytes on disk before the caller verifies and moves the file.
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
            stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Errors are swallowed, so callers cannot tell whether the file is gone.
        /// </summary>
        private static void TryDeleteExactFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
