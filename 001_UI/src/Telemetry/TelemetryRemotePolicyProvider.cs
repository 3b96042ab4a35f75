/*
 * Holds the remote telemetry policy that controls run-upload sampling, batch limits, refresh
 * timing and error-upload intervals, and falls back to a built-in policy when no valid one is
 * available. Initialize must succeed before refreshing does anything. It builds the policy URL
 * from an HTTPS base, places the cache file under the persistent data root and loads any cached
 * policy. RefreshAsync downloads the policy and checks it through the same strict TryReadPolicy
 * and Validate path used for the cache file. It then stores the result in the shared static
 * _cachedPolicy and rewrites the cache atomically. The run and error query methods read through
 * GetActivePolicy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Telemetry;

/// <summary>
/// Opt-in serialization with Required.Always on all sixteen properties makes a document missing any
/// field fail deserialization, and MissingMemberHandling.Error in the serializer settings makes
/// extra fields fail too.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
internal sealed class TelemetryRemotePolicyV1 {
    /// <summary>
    /// Must equal, ordinally, the fixed string that Validate checks.
    /// </summary>
    [JsonProperty("fileType", Order = 0, Required = Required.Always)]
    public string fileType;
    [JsonProperty("schemaVersion", Order = 1, Required = Required.Always)]
    public int schemaVersion;
    [JsonProperty("policyVersion", Order = 2, Required = Required.Always)]
    public int policyVersion;
    /// <summary>
    /// Timestamps stay strings and are parsed later by TryParseUtc.
    /// </summary>
    [JsonProperty("effectiveFromUtc", Order = 3, Required = Required.Always)]
    public string effectiveFromUtc;
    [JsonProperty("expiresAtUtc", Order = 4, Required = Required.Always)]
    public string expiresAtUtc;
    [JsonProperty("runUploadEnabled", Order = 5, Required = Required.Always)]
    public bool runUploadEnabled;
    [JsonProperty("runSampleSeed", Order = 6, Required = Required.Always)]
    public string runSampleSeed;
    /// <summary>
    /// Parts per thousand of installations selected for run upload, from 0 to 1000; see IsSelected.
    /// </summary>
    [JsonProperty("runSamplePermille", Order = 7, Required = Required.Always)]
    public int runSamplePermille;
    [JsonProperty("maxRunsPerBatch", Order = 8, Required = Required.Always)]
    public int maxRunsPerBatch;
    [JsonProperty("maxBatchPayloadBytes", Order = 9, Required = Required.Always)]
    public int maxBatchPayloadBytes;
    [JsonProperty("policyRefreshHours", Order = 10, Required = Required.Always)]
    public int policyRefreshHours;
    [JsonProperty("errorUploadEnabled", Order = 11, Required = Required.Always)]
    public bool errorUploadEnabled;
    /// <summary>
    /// Start of the half-open window [errorHotFromUtc, errorHotUntilUtc) in which
    /// errorHotIntervalMinutes replaces errorNormalIntervalMinutes.
    /// </summary>
    [JsonProperty("errorHotFromUtc", Order = 12, Required = Required.Always)]
    public string errorHotFromUtc;
    [JsonProperty("errorHotUntilUtc", Order = 13, Required = Required.Always)]
    public string errorHotUntilUtc;
    [JsonProperty("errorHotIntervalMinutes", Order = 14, Required = Required.Always)]
    public int errorHotIntervalMinutes;
    [JsonProperty("errorNormalIntervalMinutes", Order = 15, Required = Required.Always)]
    public int errorNormalIntervalMinutes;
}

/// <summary>
/// Immutable snapshot of the active policy's run-upload settings, plus whether this installation
/// falls in the sample, built by GetRunSamplingDecision.
/// </summary>
internal readonly struct RunTelemetrySamplingDecision {
    internal RunTelemetrySamplingDecision(
        bool uploadEnabled,
        bool isSelected,
        int policyVersion,
        int samplePermille,
        int maximumRunsPerBatch,
        int maximumBatchPayloadBytes) {
        UploadEnabled = uploadEnabled;
        IsSelected = isSelected;
        PolicyVersion = policyVersion;
        SamplePermille = samplePermille;
        MaximumRunsPerBatch = maximumRunsPerBatch;
        MaximumBatchPayloadBytes = maximumBatchPayloadBytes;
    }

    internal bool UploadEnabled { get; }
    internal bool IsSelected { get; }
    internal int PolicyVersion { get; }
    internal int SamplePermille { get; }
    internal int MaximumRunsPerBatch { get; }
    internal int MaximumBatchPayloadBytes { get; }
}

internal static class TelemetryRemotePolicyProvider {
    /// <summary>
    /// In seconds, as UnityWebRequest.timeout expects.
    /// </summary>
    private const int RequestTimeoutSeconds = 15;
    private const int FileBufferSize = 4096;
    private const string CacheFileName = "TelemetryPolicyCache.json";
    /// <summary>
    /// Emits no BOM and throws on invalid byte sequences, so malformed UTF-8 makes TryReadPolicy
    /// fail instead of decoding to replacement characters.
    /// </summary>
    private static readonly UTF8Encoding STRICT_UTF8 = new(false, true);
    /// <summary>
    /// DateParseHandling.None keeps timestamp strings untouched for TryParseUtc, and
    /// MissingMemberHandling.Error rejects any property the policy type doesn't declare.
    /// </summary>
    private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new() {
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        DefaultValueHandling = DefaultValueHandling.Include,
        Formatting = Formatting.None,
        MissingMemberHandling = MissingMemberHandling.Error,
        NullValueHandling = NullValueHandling.Include
    };
    /// <summary>
    /// Used when nothing valid is cached or the cached policy is not yet effective. It samples
    /// every installation (1000 permille), and its batch limits sit at the maxima Validate allows.
    /// </summary>
    private static readonly TelemetryRemotePolicyV1 FALLBACK = new() {
        fileType = "LazyWitchFactory.TelemetryPolicy",
        schemaVersion = 1,
        policyVersion = 1,
        effectiveFromUtc = "2026-08-16T00:00:00Z",
        expiresAtUtc = "2026-09-16T00:00:00Z",
        runUploadEnabled = true,
        runSampleSeed = "stable-installation-panel-v1",
        runSamplePermille = 1000,
        maxRunsPerBatch = 8,
        maxBatchPayloadBytes = 524288,
        policyRefreshHours = 24,
        errorUploadEnabled = true,
        errorHotFromUtc = "2026-08-19T03:00:00Z",
        errorHotUntilUtc = "2026-08-21T03:00:00Z",
        errorHotIntervalMinutes = 10,
        errorNormalIntervalMinutes = 1440
    };
    private static TelemetryRemotePolicyV1 _cachedPolicy;
    private static string _cachePath;
    private static string _policyUrl;
    private static bool _initialized;
    private static bool _refreshInFlight;
    /// <summary>
    /// Recorded when a refresh starts, not when it succeeds. The default value means no attempt has
    /// been made yet.
    /// </summary>
    private static DateTimeOffset _lastRefreshAttemptAtUtc;

    /// <summary>
    /// Unity calls this at subsystem registration, so each play session starts uninitialized even
    /// when static fields survive between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() {
        _cachedPolicy = null;
        _cachePath = null;
        _policyUrl = null;
        _initialized = false;
        _refreshInFlight = false;
        _lastRefreshAttemptAtUtc = default;
    }

    /// <summary>
    /// Takes effect once per reset. An unusable base URL returns before _initialized is set, so a
    /// later call can retry. A path error clears every field back to the uninitialized state.
    /// </summary>
    internal static void Initialize(
        string persistentDataRoot,
        string telemetryRelativePath,
        string workerBaseUrl) {
        if (_initialized) {
            return;
        }

        if (!TryCreatePolicyUrl(workerBaseUrl, out _policyUrl)) {
            return;
        }

        try {
            string directory = ResolveBelowPersistentDataRoot(
                persistentDataRoot,
                telemetryRelativePath);
            _cachePath = Path.Combine(directory, CacheFileName);
            // A missing, oversized or invalid cache file leaves _cachedPolicy null, so FALLBACK
            // applies until a refresh succeeds.
            if (TryReadPolicy(_cachePath, out TelemetryRemotePolicyV1 cachedPolicy)) {
                _cachedPolicy = cachedPolicy;
            }
            _initialized = true;
        }
        catch {
            _cachedPolicy = null;
            _cachePath = null;
            _policyUrl = null;
            _initialized = false;
        }
    }

    /// <summary>
    /// Returns false before initialization and while a refresh is running. Example: with
    /// policyRefreshHours 24 and the last attempt at 10:00 UTC, 09:59 the next day returns false
    /// and 10:00 returns true.
    /// </summary>
    internal static bool ShouldRefresh(DateTimeOffset utcNow) {
        if (!_initialized || _refreshInFlight) {
            return false;
        }

        TelemetryRemotePolicyV1 activePolicy = GetActivePolicy(utcNow);
        return _lastRefreshAttemptAtUtc == default ||
               utcNow.ToUniversalTime() - _lastRefreshAttemptAtUtc >=
               TimeSpan.FromHours(activePolicy.policyRefreshHours);
    }

    /// <summary>
    /// Non-200 responses, empty or invalid bodies and other errors keep the current policy; only
    /// cancellation reaches the caller.
    /// </summary>
    internal static async UniTask RefreshAsync(CancellationToken cancellationToken) {
        if (!_initialized || _refreshInFlight || string.IsNullOrWhiteSpace(_policyUrl)) {
            return;
        }

        _refreshInFlight = true;
        // Set before sending, so ShouldRefresh counts the interval from this attempt whatever its
        // outcome, and a failed download waits a full interval.
        _lastRefreshAttemptAtUtc = DateTimeOffset.UtcNow;

        try {
            using UnityWebRequest request = UnityWebRequest.Get(_policyUrl);
            request.timeout = RequestTimeoutSeconds;
            request.SetRequestHeader("Accept", "application/json");
            await TelemetryUnityWebRequestSender.SendAsync(request, cancellationToken);
            if (request.responseCode != 200) {
                return;
            }

            byte[] body = request.downloadHandler?.data ?? Array.Empty<byte>();
            if (!TryReadPolicy(body, out TelemetryRemotePolicyV1 policy)) {
                return;
            }

            // The in-memory policy changes before the cache write, so a failed write still leaves
            // this session on the new policy.
            _cachedPolicy = policy;
            // The raw response bytes are cached, so the file holds exactly what was downloaded and
            // validated.
            TryWritePolicyCache(body, policy);
        }
        catch (OperationCanceledException) {
            throw;
        }
        catch {
        }
        finally {
            // Cleared on every exit path, including cancellation, so later refreshes are not
            // blocked.
            _refreshInFlight = false;
        }
    }

    /// <summary>
    /// Selection is deterministic: the same installation id, seed and permille always give the same
    /// answer. Upload-enabled and selected are reported separately for the caller to combine.
    /// </summary>
    internal static RunTelemetrySamplingDecision GetRunSamplingDecision(
        string installationId,
        DateTimeOffset utcNow) {
        TelemetryRemotePolicyV1 policy = GetActivePolicy(utcNow);
        bool isSelected = policy.runSamplePermille > 0 && IsSelected(
            installationId,
            policy.runSampleSeed,
            policy.runSamplePermille);
        return new RunTelemetrySamplingDecision(
            policy.runUploadEnabled,
            isSelected,
            policy.policyVersion,
            policy.runSamplePermille,
            policy.maxRunsPerBatch,
            policy.maxBatchPayloadBytes);
    }

    internal static bool IsErrorUploadEnabled(DateTimeOffset utcNow) {
        return GetActivePolicy(utcNow).errorUploadEnabled;
    }

    /// <summary>
    /// Uses the hot interval while now lies in [errorHotFromUtc, errorHotUntilUtc), else the normal
    /// one. With FALLBACK that is 10 minutes inside its window and 1440 minutes, one day, outside
    /// it.
    /// </summary>
    internal static TimeSpan GetErrorUploadInterval(DateTimeOffset utcNow) {
        TelemetryRemotePolicyV1 policy = GetActivePolicy(utcNow);
        // Results are discarded because the active policy has either passed Validate or is
        // FALLBACK, whose timestamps match the format.
        _ = TryParseUtc(policy.errorHotFromUtc, out DateTimeOffset hotFrom);
        _ = TryParseUtc(policy.errorHotUntilUtc, out DateTimeOffset hotUntil);
        DateTimeOffset now = utcNow.ToUniversalTime();
        int minutes = now >= hotFrom && now < hotUntil
            ? policy.errorHotIntervalMinutes
            : policy.errorNormalIntervalMinutes;
        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Hashes the seed, a newline and the installation id with SHA-256, and reads the first four
    /// digest bytes as a little-endian uint. The installation is selected when that value mod 1000
    /// is below samplePermille. Example: leading bytes 01 02 00 00 give 513, which is selected at
    /// 600 permille but not at 500.
    /// </summary>
    internal static bool IsSelected(string installationId, string sampleSeed, int samplePermille) {
        // 0 and 1000 return without hashing, so no-sampling and full sampling don't depend on the
        // id or seed.
        if (samplePermille <= 0) {
            return false;
        }
        if (samplePermille >= 1000) {
            return true;
        }
        if (string.IsNullOrWhiteSpace(installationId) || string.IsNullOrWhiteSpace(sampleSeed)) {
            return false;
        }

        using SHA256 sha = SHA256.Create();
        byte[] digest = sha.ComputeHash(STRICT_UTF8.GetBytes(sampleSeed + "\n" + installationId));
        uint prefix = unchecked(
            (uint)digest[0] |
            ((uint)digest[1] << 8) |
            ((uint)digest[2] << 16) |
            ((uint)digest[3] << 24));
        return prefix % 1000 < samplePermille;
    }

    /// <summary>
    /// Accepts at most 65536 bytes of strict UTF-8 holding one JSON object, with no repeated
    /// property names, nothing after the root, every field present and none unknown, and then
    /// requires Validate to pass. Any exception yields false with a null policy.
    /// </summary>
    internal static bool TryReadPolicy(byte[] bytes, out TelemetryRemotePolicyV1 policy) {
        policy = null;
        if (bytes == null || bytes.Length <= 0 || bytes.Length > 65536) {
            return false;
        }

        try {
            using StringReader textReader = new(STRICT_UTF8.GetString(bytes));
            using JsonTextReader reader = new(textReader) {
                DateParseHandling = DateParseHandling.None
            };
            JToken root = JToken.ReadFrom(reader, new JsonLoadSettings {
                CommentHandling = CommentHandling.Ignore,
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // A further token after the root, or a root that is an array or scalar, rejects the
            // input.
            if (reader.Read() || !(root is JObject rootObject)) {
                return false;
            }
            policy = rootObject.ToObject<TelemetryRemotePolicyV1>(
                JsonSerializer.Create(SERIALIZER_SETTINGS));
            return Validate(policy);
        }
        catch {
            policy = null;
            return false;
        }
    }

    /// <summary>
    /// Requires schema version 1, the expected fileType, policyVersion of at least 1, and UTC
    /// timestamps that parse, with expiry after effect and hot end after hot start. The seed must
    /// pass IsSafeSeed. Inclusive ranges are permille 0–1000, runs per batch 1–8, payload
    /// 1024–524288 bytes, refresh 1–168 hours, hot interval 1–1440 minutes and normal interval
    /// 1–10080 minutes.
    /// </summary>
    internal static bool Validate(TelemetryRemotePolicyV1 policy) {
        if (policy == null ||
            !string.Equals(
                policy.fileType,
                "LazyWitchFactory.TelemetryPolicy",
                StringComparison.Ordinal) ||
            policy.schemaVersion != 1 ||
            policy.policyVersion < 1 ||
            !TryParseUtc(policy.effectiveFromUtc, out DateTimeOffset effective) ||
            !TryParseUtc(policy.expiresAtUtc, out DateTimeOffset expires) ||
            expires <= effective ||
            !IsSafeSeed(policy.runSampleSeed) ||
            policy.runSamplePermille is < 0 or > 1000 ||
            policy.maxRunsPerBatch is < 1 or > 8 ||
            policy.maxBatchPayloadBytes is < 1024 or > 524288 ||
            policy.policyRefreshHours is < 1 or > 168 ||
            !TryParseUtc(policy.errorHotFromUtc, out DateTimeOffset hotFrom) ||
            !TryParseUtc(policy.errorHotUntilUtc, out DateTimeOffset hotUntil) ||
            hotUntil <= hotFrom ||
            policy.errorHotIntervalMinutes is < 1 or > 1440 ||
            policy.errorNormalIntervalMinutes is < 1 or > 10080) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The cached policy applies only once utcNow reaches its effectiveFromUtc; before that, or
    /// when nothing is cached, FALLBACK applies.
    /// </summary>
    private static TelemetryRemotePolicyV1 GetActivePolicy(DateTimeOffset utcNow) {
        TelemetryRemotePolicyV1 policy = _cachedPolicy ?? FALLBACK;
        return TryParseUtc(policy.effectiveFromUtc, out DateTimeOffset effective) &&
               utcNow.ToUniversalTime() >= effective
            ? policy
            : FALLBACK;
    }

    /// <summary>
    /// Requires an absolute HTTPS URL with a host and no user info, query or fragment. The path is
    /// kept, trailing slashes are trimmed and the fixed file name is appended, so a base path of
    /// /api or /api/ both give /api/telemetry-policy.json.
    /// </summary>
    private static bool TryCreatePolicyUrl(string baseUrl, out string policyUrl) {
        policyUrl = string.Empty;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            string.IsNullOrEmpty(uri.Host)) {
            return false;
        }

        policyUrl = $"{uri.GetLeftPart(UriPartial.Path).TrimEnd('/')}/telemetry-policy.json";
        return true;
    }

    /// <summary>
    /// Rejects empty files and files over 65536 bytes before allocating, then hands the whole
    /// content to the byte-array overload; any I/O error returns false.
    /// </summary>
    private static bool TryReadPolicy(string path, out TelemetryRemotePolicyV1 policy) {
        policy = null;
        try {
            if (!File.Exists(path)) {
                return false;
            }
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileBufferSize,
                FileOptions.SequentialScan);
            long length = stream.Length;
            if (length <= 0 || length > 65536) {
                return false;
            }
            byte[] bytes = new byte[checked((int)stream.Length)];
            int offset = 0;
            // Read may return fewer bytes than asked, so this loops until the buffer is full; a
            // zero read means the file shrank, and the data is rejected.
            while (offset < bytes.Length) {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) {
                    return false;
                }
                offset += read;
            }
            return TryReadPolicy(bytes, out policy);
        }
        catch {
            policy = null;
            return false;
        }
    }

    /// <summary>
    /// Writes the bytes to a uniquely named temporary file flushed through to disk and reads it
    /// back through TryReadPolicy. Only if it parses to the same policyVersion does it take the
    /// cache's place, through File.Replace when a cache exists or File.Move otherwise. Errors are
    /// swallowed.
    /// </summary>
    private static void TryWritePolicyCache(byte[] bytes, TelemetryRemotePolicyV1 expected) {
        if (string.IsNullOrWhiteSpace(_cachePath)) {
            return;
        }

        // Fresh GUID suffixes keep temporary and backup names from colliding, which matters
        // because FileMode.CreateNew throws on an existing file.
        string temporaryPath = $"{_cachePath}.tmp.{Guid.NewGuid():N}";
        string backupPath = $"{_cachePath}.backup.{Guid.NewGuid():N}";
        try {
            string directory = Path.GetDirectoryName(_cachePath);
            if (string.IsNullOrWhiteSpace(directory)) {
                return;
            }
            Directory.CreateDirectory(directory);
            using (FileStream stream = new(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       FileBufferSize,
                       FileOptions.WriteThrough)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            if (TryReadPolicy(temporaryPath, out TelemetryRemotePolicyV1 candidate) &&
                candidate.policyVersion == expected.policyVersion) {
                if (File.Exists(_cachePath)) {
                    File.Replace(temporaryPath, _cachePath, backupPath);
                }
                else {
                    File.Move(temporaryPath, _cachePath);
                }
            }
        }
        catch {
        }
        finally {
            // After a successful replace or move the temporary file is gone. This removes it when
            // validation failed or an error occurred, and removes the backup File.Replace leaves
            // behind.
            TryDelete(temporaryPath);
            TryDelete(backupPath);
        }
    }

    /// <summary>
    /// Accepts only yyyy-MM-ddTHH:mm:ss followed by a literal Z. Fractional seconds or numeric
    /// offsets such as +09:00 fail, and a successful result has offset zero.
    /// </summary>
    private static bool TryParseUtc(string value, out DateTimeOffset parsed) {
        parsed = default;
        return !string.IsNullOrWhiteSpace(value) &&
               DateTimeOffset.TryParseExact(
                   value,
                   "yyyy-MM-dd'T'HH:mm:ss'Z'",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                   out parsed) &&
               parsed.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// A seed is 1 to 64 ASCII letters, digits, '-', '_' or '.'; anything else, including non-ASCII
    /// letters, fails.
    /// </summary>
    private static bool IsSafeSeed(string value) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64) {
            return false;
        }
        foreach (char character in value) {
            if (!((character >= 'A' && character <= 'Z') ||
                  (character >= 'a' && character <= 'z') ||
                  (character >= '0' && character <= '9') ||
                  character == '-' || character == '_' || character == '.')) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Throws unless the normalized result lies strictly inside the root. For example, ../outside
    /// resolves beside the root, and . resolves to the root itself, which lacks the trailing
    /// separator; both are rejected. Case is ignored only where the directory separator is a
    /// backslash.
    /// </summary>
    private static string ResolveBelowPersistentDataRoot(string persistentDataRoot, string relativePath) {
        if (string.IsNullOrWhiteSpace(persistentDataRoot) ||
            string.IsNullOrWhiteSpace(relativePath) ||
            Path.IsPathRooted(relativePath)) {
            throw new InvalidOperationException("A local Telemetry path is required.");
        }

        // Trimming separators first keeps root plus separator a correct prefix when the root is
        // given with a trailing slash.
        string root = Path.GetFullPath(persistentDataRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, relativePath));
        StringComparison comparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, comparison)) {
            throw new InvalidOperationException("The Telemetry path escaped persistent data.");
        }
        return full;
    }

    private static void TryDelete(string path) {
        try {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }
        catch {
        }
    }
}
