/*
 * Stores one value, the time of the last upload attempt, in a small JSON file in the outbox
 * directory. Every read and write first takes an exclusive handle on a separate lock file, and
 * fails at once instead of waiting if another handle holds it. A write goes to a uniquely named
 * temp file, which is read back and checked, then swapped in with replace or move, and the stored
 * file is checked once more. All parsing goes through one strict validator that accepts only the
 * exact three-property document this class writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    internal sealed class ErrorTelemetryUploadStateStore
    {
        /// <summary>
        /// No byte order mark is written, and invalid byte sequences throw, so a malformed file
        /// fails through the reader's catch instead of decoding to replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 =
            new UTF8Encoding(false, true);

        private static readonly JsonSerializerSettings SerializerSettings =
            new JsonSerializerSettings
            {
                Culture = CultureInfo.InvariantCulture,
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Include
            };

        private const string FileType = "LazyWitchFactory.ErrorUploadState";
        private const int SchemaVersion = 1;
        /// <summary>
        /// One limit covers both the snapshot a write produces and the file a read accepts, so
        /// anything written can always be read back.
        /// </summary>
        private const int MaximumFileBytes = 4096;

        private readonly string _statePath;
        /// <summary>
        /// The lock is a separate file so that the state file can be replaced while the lease stays
        /// open.
        /// </summary>
        private readonly string _lockPath;

        internal ErrorTelemetryUploadStateStore(ErrorTelemetryOutbox outbox)
        {
            if (outbox == null)
            {
                throw new ArgumentNullException(nameof(outbox));
            }

            _statePath = Path.Combine(
                outbox.OutboxDirectory,
                "ErrorTelemetry.upload-state.json");
            _lockPath = Path.Combine(
                outbox.OutboxDirectory,
                "ErrorTelemetry.upload-state.lock");
        }

        /// <summary>
        /// Returns false only when the lease is busy or an existing file fails validation; true
        /// with null means no state file exists yet, which keeps "never attempted" apart from
        /// "unreadable".
        /// </summary>
        internal bool TryRead(out DateTimeOffset? lastAttemptAtUtc)
        {
            lastAttemptAtUtc = null;
            using (FileStream lease = TryAcquireLease())
            {
                if (lease == null)
                {
                    return false;
                }

                if (!File.Exists(_statePath))
                {
                    return true;
                }

                return TryReadCandidate(_statePath, out lastAttemptAtUtc);
            }
        }

        /// <summary>
        /// Returns true only after the new value has been read back from the final file and
        /// compared.
        /// </summary>
        internal bool TryRecordAttempt(DateTimeOffset attemptedAtUtc)
        {
            using (FileStream lease = TryAcquireLease())
            {
                if (lease == null)
                {
                    return false;
                }

                // An existing file that fails validation is left untouched and the call reports
                // false, so an unrecognised file is never overwritten.
                if (File.Exists(_statePath) &&
                    !TryReadCandidate(_statePath, out _))
                {
                    return false;
                }

                // The attempt time is stored in UTC; 14:00 at +02:00 is written as 12:00 with a
                // "+00:00" offset, the only form the reader accepts.
                var state = new ErrorTelemetryUploadStateV1
                {
                    fileType = FileType,
                    schemaVersion = SchemaVersion,
                    lastAttemptAtUtc = attemptedAtUtc.ToUniversalTime()
                        .ToString("O", CultureInfo.InvariantCulture)
                };
                byte[] snapshot = StrictUtf8.GetBytes(
                    JsonConvert.SerializeObject(state, SerializerSettings) +
                    Environment.NewLine);
                if (snapshot.Length > MaximumFileBytes)
                {
                    return false;
                }

                // A fresh name ensures that CreateNew below does not collide with a leftover temp
                // file from an earlier failed run.
                string tempPath = _statePath + ".tmp." + Guid.NewGuid()
                    .ToString("N");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_statePath));
                    // WriteThrough together with Flush(true) puts the bytes on disk before the
                    // swap, so the swap never exposes a partly written file.
                    using (var output = new FileStream(
                               tempPath,
                               FileMode.CreateNew,
                               FileAccess.Write,
                               FileShare.None,
                               MaximumFileBytes,
                               FileOptions.WriteThrough))
                    {
                        output.Write(snapshot, 0, snapshot.Length);
                        output.Flush(true);
                    }

                    // DateTimeOffset equality compares instants, and the "O" format keeps full
                    // tick precision, so a correct round trip compares equal.
                    if (!TryReadCandidate(
                            tempPath,
                            out DateTimeOffset? candidate) ||
                        candidate != attemptedAtUtc.ToUniversalTime())
                    {
                        return false;
                    }

                    // File.Replace needs an existing destination, so the first write uses Move
                    // instead.
                    if (File.Exists(_statePath))
                    {
                        File.Replace(tempPath, _statePath, null);
                    }
                    else
                    {
                        File.Move(tempPath, _statePath);
                    }

                    return TryReadCandidate(
                               _statePath,
                               out candidate) &&
                           candidate == attemptedAtUtc.ToUniversalTime();
                }
                catch
                {
                    // Any I/O, encoding or JSON exception is turned into a false result.
                    return false;
                }
                finally
                {
                    // After a successful swap the temp file is already gone; this only cleans up
                    // after failures, and delete errors are swallowed so they cannot change the
                    // return value.
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// FileShare.None makes the open fail while any other handle holds the lock file, and null
        /// then tells the caller to give up.
        /// </summary>
        private FileStream TryAcquireLease()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_lockPath));
                return new FileStream(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch
            {
                return null;
            }
        }

        private static bool TryReadCandidate(
            string path,
            out DateTimeOffset? lastAttemptAtUtc)
        {
            lastAttemptAtUtc = null;
            try
            {
                byte[] snapshot = File.ReadAllBytes(path);
                if (snapshot.Length <= 0 ||
                    snapshot.Length > MaximumFileBytes)
                {
                    return false;
                }

                string json = StrictUtf8.GetString(snapshot);
                // With DateParseHandling.None the timestamp stays a raw string, so its exact text
                // can be checked below.
                using (var stringReader = new StringReader(json))
                using (var jsonReader = new JsonTextReader(stringReader)
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    // A repeated property name throws and is caught as invalid.
                    JToken token = JToken.ReadFrom(
                        jsonReader,
                        new JsonLoadSettings
                        {
                            CommentHandling = CommentHandling.Ignore,
                            DuplicatePropertyNameHandling =
                                DuplicatePropertyNameHandling.Error,
                            LineInfoHandling = LineInfoHandling.Ignore
                        });
                    // A successful further Read means content follows the first value. Requiring
                    // exactly three properties rejects extra fields, and the type checks reject,
                    // for example, a schemaVersion written as a string or a decimal.
                    if (jsonReader.Read() ||
                        !(token is JObject document) ||
                        document.Count != 3 ||
                        document["fileType"] is not JValue
                        {
                            Type: JTokenType.String
                        } ||
                        document.Value<string>("fileType") != FileType ||
                        document["schemaVersion"] is not JValue
                        {
                            Type: JTokenType.Integer
                        } ||
                        document.Value<int>("schemaVersion") !=
                        SchemaVersion ||
                        document["lastAttemptAtUtc"] is not JValue
                        {
                            Type: JTokenType.String
                        })
                    {
                        return false;
                    }

                    string rawTimestamp = document.Value<string>(
                        "lastAttemptAtUtc");
                    // The reformatting comparison rejects equivalent but different spellings: a
                    // value ending in "Z" parses with a zero offset, but it formats back with
                    // "+00:00" and so fails.
                    if (!DateTimeOffset.TryParseExact(
                            rawTimestamp,
                            "O",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind,
                            out DateTimeOffset parsed) ||
                        parsed.Offset != TimeSpan.Zero ||
                        parsed.ToUniversalTime().ToString(
                            "O",
                            CultureInfo.InvariantCulture) !=
                        rawTimestamp)
                    {
                        return false;
                    }

                    // The out value is set only after every check has passed, so a false result
                    // always leaves it null.
                    lastAttemptAtUtc = parsed;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
