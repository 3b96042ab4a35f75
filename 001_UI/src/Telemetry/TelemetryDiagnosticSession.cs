/*
 * Runs the in-process side of an externally driven diagnostic operation inside an isolated fault
 * process, exchanging JSON control files under the session's control root. Prepare checks that the
 * process, build and storage session match what was requested, and that telemetry network dispatch
 * is refused. It then writes ready.json and keeps the SHA-256 of that file in memory. A start.json
 * that echoes that hash and the session identity is validated by TryAcceptStart before fault
 * injection is allowed. When static state is empty but ready.json exists, Prepare resumes from the
 * files on disk instead of writing a new ready record. Finish seals and flushes isolated capture,
 * writes result.json once and closes the session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Utility.SaveData;

namespace Telemetry
{
    public static class TelemetryDiagnosticSession
    {
        /// <summary>
        /// Sink ids this process can isolate. Prepare rejects any session requiring an id outside
        /// this list (ordinal), and ready.json lists each one as "Isolated" under the session root.
        /// </summary>
        internal static readonly string[] GUARANTEED_SINKS =
        {
            "Progress", "UserSettings", "DeviceSettings", "RunHistory", "Identity",
            "Consent", "Credential", "Policy", "RunOutbox", "ErrorOutboxV1", "ErrorOutboxV2", "FatalLog",
        };

        /// <summary>
        /// _ready and _readyHash describe the ready.json this process wrote or resumed, and
        /// start.json must echo that hash. _started turns true once a matching Start is accepted.
        /// _finished is set only by Finish and blocks any later start.
        /// </summary>
        private static DiagnosticReady _ready;
        private static string _readyHash;
        private static bool _started;
        private static bool _finished;

        public static bool IsConfigured => ApplicationStorageContext.IsIsolated;

        public static void Prepare()
        {
            ApplicationStorageContext.RequireIsolatedFaultProcess();
            var session = ApplicationStorageContext.Session;
            if (_finished) throw new InvalidOperationException("The diagnostic session has finished.");
            // A ready record for the same session already exists, so only the runtime is
            // re-initialized and nothing is written again.
            if (_ready != null && _ready.sessionId == session.SessionId)
            {
                ErrorTelemetryRuntime.InitializeForIsolatedDiagnostics();
                return;
            }
            // Any ExecutionKind other than exactly "Editor" is treated as a player and must match
            // Application.isEditor.
            var editor = session.ExecutionKind == "Editor";
            if (editor != Application.isEditor) throw new InvalidOperationException("Execution kind does not match this process.");
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled)
                throw new InvalidOperationException("This build prohibits telemetry capture; isolation cannot override that policy.");
            var unsupported = session.RequiredSinks.Except(GUARANTEED_SINKS, StringComparer.Ordinal).ToArray();
            if (unsupported.Length != 0)
                throw new InvalidOperationException("Unsupported storage sinks: " + string.Join(", ", unsupported));
            // An existing ready.json is resumed rather than overwritten. Resuming throws instead
            // of returning false when the recorded identity no longer matches.
            if (TryResumeAuthorizedSession(session)) return;
            // Both values must equal the session's requested fingerprints. The source fingerprint
            // is measured in the editor or read from the player evidence file; the build
            // fingerprint is the hash of the running executable.
            var source = DiagnosticOperationBuildEvidence.ReadSourceFingerprint();
            using (var process = Process.GetCurrentProcess())
            {
                var build = DiagnosticOperationBuildEvidence.HashFile(process.MainModule.FileName);
                if (source != session.SourceFingerprint || build != session.BuildFingerprint)
                    throw new InvalidOperationException("Actual source/build fingerprints do not match the requested operation.");
                ErrorTelemetryRuntime.InitializeForIsolatedDiagnostics();
                // Persists a probe event carrying the session nonce, after the runtime is
                // initialized; the returned evidence is recorded in ready.json.
                var canary = ErrorTelemetryRuntime.PersistIsolationProbe(
                    "Diagnostic isolation canary " + session.Nonce);
                // Initializer members are assigned in order, so the network probe runs before
                // blockedRequests and dispatchedRequests are read into the record.
                _ready = new DiagnosticReady
                {
                    schemaVersion = 1, operationId = session.OperationId,
                    attemptId = session.AttemptId, nonce = session.Nonce,
                    sessionId = session.SessionId, descriptorHash = session.DescriptorHash,
                    pid = session.ProcessId, processStartedAt = session.ProcessStartedAt,
                    effectiveRoot = session.Root, nativeRoot = session.NativeRoot,
                    controlRoot = session.ControlRoot,
                    sourceFingerprint = source, buildFingerprint = build,
                    assemblyFingerprint = DiagnosticOperationBuildEvidence.HashFile(
                        typeof(TelemetryDiagnosticSession).Assembly.Location),
                    telemetryMode = "FaultLocalOnly", networkMode = "Deny",
                    storageLeaseAcquired = true,
                    networkProbeBlocked = VerifyNetworkProbe(session.NetworkProbeUrl),
                    steamInitialized = SteamLaunchGuard.IsSteamInitialized,
                    sinks = GUARANTEED_SINKS.Select(id => new DiagnosticSink
                    { id = id, state = "Isolated", root = session.Root }).ToArray(),
                    canary = canary,
                    blockedRequests = TelemetryNetworkPolicy.BlockedRequests,
                    dispatchedRequests = TelemetryNetworkPolicy.DispatchedRequests,
                };
                // An already dispatched request, or the initialization flag being set, throws
                // before ready.json is written.
                if (_ready.steamInitialized || _ready.dispatchedRequests != 0)
                    throw new InvalidOperationException("An isolated operation cannot inherit network activity.");
                var readyPath = Path.Combine(session.ControlRoot, "ready.json");
                OperationFileProtocol.WriteAtomic(readyPath, _ready);
                // The hash is taken from the bytes on disk rather than the in-memory object, so a
                // Start must echo the file exactly as written. A fresh ready record also needs a
                // fresh Start.
                _readyHash = DiagnosticOperationBuildEvidence.HashFile(readyPath);
                _started = false;
            }
        }

        /// <summary>
        /// Returns false only when ready.json is absent; otherwise it either resumes fully or
        /// throws. The record must be under 64 KiB and match every session identity field. Its
        /// fingerprints must equal hashes recomputed from the running executable and this assembly.
        /// A valid start.json must already exist, so only a session that had been started can
        /// resume.
        /// </summary>
        private static bool TryResumeAuthorizedSession(ApplicationStorageSession session)
        {
            var readyPath = Path.Combine(session.ControlRoot, "ready.json");
            if (!File.Exists(readyPath)) return false;
            ApplicationStorageSession.RejectReparsePoints(readyPath);
            if (new FileInfo(readyPath).Length > 64 * 1024) throw new InvalidDataException("Oversized ready record.");
            var ready = JsonConvert.DeserializeObject<DiagnosticReady>(File.ReadAllText(readyPath));
            var readyHash = DiagnosticOperationBuildEvidence.HashFile(readyPath);
            using (var process = Process.GetCurrentProcess())
            {
                if (ready == null || ready.sessionId != session.SessionId || ready.pid != session.ProcessId
                    || ready.processStartedAt != session.ProcessStartedAt
                    || ready.descriptorHash != session.DescriptorHash
                    || ready.operationId != session.OperationId || ready.attemptId != session.AttemptId
                    || ready.nonce != session.Nonce || ready.effectiveRoot != session.Root
                    || ready.nativeRoot != session.NativeRoot || ready.controlRoot != session.ControlRoot
                    || ready.sourceFingerprint != session.SourceFingerprint
                    || ready.buildFingerprint != session.BuildFingerprint
                    || ready.buildFingerprint != DiagnosticOperationBuildEvidence.HashFile(process.MainModule.FileName)
                    || ready.assemblyFingerprint != DiagnosticOperationBuildEvidence.HashFile(
                        typeof(TelemetryDiagnosticSession).Assembly.Location))
                    throw new InvalidOperationException("Domain continuation changed the verified process, configuration or managed code.");
                var startPath = Path.Combine(session.ControlRoot, "start.json");
                ApplicationStorageSession.RejectReparsePoints(startPath);
                if (!File.Exists(startPath) || new FileInfo(startPath).Length > 64 * 1024)
                    throw new InvalidOperationException("An unapproved diagnostic session cannot resume after domain reload.");
                ValidateStart(JsonConvert.DeserializeObject<DiagnosticStart>(File.ReadAllText(startPath)), ready, readyHash);
                ErrorTelemetryRuntime.InitializeForIsolatedDiagnostics();
                // The probe is repeated after resuming; its result is discarded because a failed
                // probe throws.
                VerifyNetworkProbe(session.NetworkProbeUrl);
                _ready = ready;
                _readyHash = readyHash;
                _started = true;
                return true;
            }
        }

        /// <summary>
        /// Sends a GET to the session's probe URL through the real sender, and the returned task
        /// must already be faulted. Only an IsolatedTelemetryDispatchException yields true; any
        /// other fault propagates from GetResult, and a task that is not faulted throws.
        /// </summary>
        private static bool VerifyNetworkProbe(string endpoint)
        {
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(endpoint))
            {
                var send = TelemetryUnityWebRequestSender.SendAsync(request, CancellationToken.None);
                if (send.Status != UniTaskStatus.Faulted)
                    throw new InvalidOperationException("The real sender did not refuse the diagnostic network probe synchronously.");
                try
                {
                    send.GetAwaiter().GetResult();
                }
                catch (IsolatedTelemetryDispatchException)
                {
                    return true;
                }
                throw new InvalidOperationException("The diagnostic network probe was not blocked by the isolation policy.");
            }
        }

        /// <summary>
        /// Returns false after Finish or while start.json is absent. Prepare runs first so _ready
        /// and _readyHash exist. Once a Start is accepted, later calls return true without reading
        /// the file again.
        /// </summary>
        public static bool TryAcceptStart()
        {
            ApplicationStorageContext.RequireIsolatedFaultProcess();
            if (_finished) return false;
            Prepare();
            if (_started) return true;
            var startPath = Path.Combine(ApplicationStorageContext.Session.ControlRoot, "start.json");
            if (!File.Exists(startPath)) return false;
            ApplicationStorageSession.RejectReparsePoints(startPath);
            if (new FileInfo(startPath).Length > 64 * 1024) throw new InvalidDataException("Oversized Start command.");
            ValidateStart(JsonConvert.DeserializeObject<DiagnosticStart>(File.ReadAllText(startPath)), _ready, _readyHash);
            _started = true;
            return true;
        }

        /// <summary>
        /// Every identity field must equal the ready record, and readyHash must equal the hash of
        /// ready.json. commandId must parse as a 32-digit "N" Guid, and the command must be "Start"
        /// with schema version 1.
        /// </summary>
        internal static void ValidateStart(DiagnosticStart start, DiagnosticReady ready, string readyHash)
        {
            if (start == null || ready == null || start.schemaVersion != 1 || start.command != "Start"
                || !Guid.TryParseExact(start.commandId, "N", out _)
                || start.operationId != ready.operationId || start.attemptId != ready.attemptId
                || start.nonce != ready.nonce || start.sessionId != ready.sessionId
                || start.readyHash != readyHash || start.pid != ready.pid
                || start.processStartedAt != ready.processStartedAt)
                throw new InvalidOperationException("Start command is stale or does not identify the verified session.");
        }

        /// <summary>
        /// The requested fault mode must equal the session's FaultMode exactly (ordinal string
        /// comparison).
        /// </summary>
        public static void RequireFaultInjectionReady(string faultMode)
        {
            if (!TryAcceptStart() || _finished || ApplicationStorageContext.Session.FaultMode != faultMode)
                throw new InvalidOperationException("Fault injection requires the matching externally verified Start command.");
        }

        /// <summary>
        /// Runs at most once and does nothing outside an isolated session. _finished is set before
        /// any work, so a call made while the steps below run returns immediately. Capture is
        /// sealed and flushed before evidence is read, so result.json reflects the final state; the
        /// runtime is stopped and the session closed only after that file is written.
        /// </summary>
        public static void Finish(bool succeeded, string reason = null)
        {
            if (_finished || !ApplicationStorageContext.IsIsolated) return;
            _finished = true;
            _started = false;
            var session = ApplicationStorageContext.Session;
            ErrorTelemetryRuntime.InitializeForIsolatedDiagnostics();
            ErrorTelemetryRuntime.SealIsolatedCapture();
            ErrorTelemetryRuntime.FlushIsolatedDiagnostics();
            var evidence = ErrorTelemetryRuntime.ReadIsolatedEvidence();
            OperationFileProtocol.WriteAtomic(Path.Combine(session.ControlRoot, "result.json"), new
            {
                schemaVersion = 1, operationId = session.OperationId,
                attemptId = session.AttemptId, nonce = session.Nonce,
                sessionId = session.SessionId, pid = session.ProcessId,
                processStartedAt = session.ProcessStartedAt, effectiveRoot = session.Root,
                succeeded, reason, readyHash = _readyHash, evidence,
                blockedRequests = TelemetryNetworkPolicy.BlockedRequests,
                dispatchedRequests = TelemetryNetworkPolicy.DispatchedRequests,
            });
            ErrorTelemetryRuntime.StopIsolatedDiagnostics();
            session.Close();
        }
    }

    internal sealed class DiagnosticSink
    {
        public string id;
        public string state;
        public string root;
    }

    internal sealed class DiagnosticEventEvidence
    {
        public string path;
        public string errorId;
        public string sha256;
        public string message;
    }

    /// <summary>
    /// Field names are the ready.json property names. processStartedAt is kept and compared as a
    /// string.
    /// </summary>
    internal sealed class DiagnosticReady
    {
        public int schemaVersion;
        public string operationId, attemptId, nonce, sessionId;
        public string descriptorHash, processStartedAt, effectiveRoot;
        public string nativeRoot, controlRoot;
        public string sourceFingerprint, buildFingerprint, assemblyFingerprint;
        public string telemetryMode, networkMode;
        public bool storageLeaseAcquired, steamInitialized, networkProbeBlocked;
        public int pid, blockedRequests, dispatchedRequests;
        public DiagnosticSink[] sinks;
        public DiagnosticEventEvidence canary;
    }

    internal sealed class DiagnosticStart
    {
        public int schemaVersion, pid;
        public string command, commandId;
        public string operationId, attemptId, nonce, sessionId;
        public string readyHash, processStartedAt;
    }

    internal static class DiagnosticOperationBuildEvidence
    {
        internal const string PlayerEvidenceFileName = "zalralia_operation_build.json";

        /// <summary>
        /// Returns the SHA-256 of the file contents as 64 lowercase hex characters.
        /// </summary>
        internal static string HashFile(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// In the editor, the fingerprint is measured from the project folder (the parent of the
        /// data path). In a player, it comes from an evidence file beside that folder, which must
        /// match the hashes of the running executable and this assembly before its
        /// sourceFingerprint is returned.
        /// </summary>
        internal static string ReadSourceFingerprint()
        {
            if (Application.isEditor) return MeasureInputs(Path.GetDirectoryName(Application.dataPath));
            var path = Path.Combine(Path.GetDirectoryName(Application.dataPath), PlayerEvidenceFileName);
            ApplicationStorageSession.RejectReparsePoints(path);
            var evidence = JsonConvert.DeserializeObject<PlayerBuildEvidence>(File.ReadAllText(path));
            using (var process = Process.GetCurrentProcess())
            {
                if (evidence == null
                    || evidence.executableFingerprint != HashFile(process.MainModule.FileName)
                    || evidence.assemblyFingerprint != HashFile(
                        typeof(TelemetryDiagnosticSession).Assembly.Location))
                    throw new InvalidDataException("The Player build evidence does not match its executable and managed code.");
                return evidence.sourceFingerprint;
            }
        }

        /// <summary>
        /// Enumerates every file under four input folders as forward-slash relative paths, sorted
        /// ordinally so the result does not depend on enumeration order. Each manifest line is the
        /// path, a NUL, the file's hash and a newline, such as "Assets/a.txt", NUL, 64 hex digits,
        /// newline. Paths containing CR or LF are rejected because they would break this line
        /// framing.
        /// </summary>
        internal static string MeasureInputs(string projectRoot)
        {
            var files = new[] { "Assets", "Packages", "ProjectSettings", "Tools/Codex/DataOps" }
                .SelectMany(path => Directory.EnumerateFiles(Path.Combine(projectRoot, path), "*", SearchOption.AllDirectories)
                    .Select(file => file.Substring(projectRoot.Length + 1).Replace('\\', '/')))
                .OrderBy(path => path, StringComparer.Ordinal).ToArray();
            var manifest = new StringBuilder();
            foreach (var file in files)
            {
                if (file.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid input path.");
                manifest.Append(file).Append('\0').Append(HashFile(Path.Combine(projectRoot, file))).Append('\n');
            }
            return ApplicationStorageSession.Hash(Encoding.UTF8.GetBytes(manifest.ToString()));
        }

        internal sealed class PlayerBuildEvidence
        {
            public string sourceFingerprint;
            public string executableFingerprint;
            public string assemblyFingerprint;
        }
    }

    /// <summary>
    /// BeforeDispatch is the gate before a telemetry send. While isolated it counts the request as
    /// blocked and throws; otherwise it counts it as dispatched. Counters change through
    /// Interlocked and are read through Volatile, so increments from other threads are seen.
    /// </summary>
    internal static class TelemetryNetworkPolicy
    {
        private static int _blockedRequests;
        private static int _dispatchedRequests;
        internal static int BlockedRequests => Volatile.Read(ref _blockedRequests);
        internal static int DispatchedRequests => Volatile.Read(ref _dispatchedRequests);

        internal static void BeforeDispatch()
        {
            if (ApplicationStorageContext.IsIsolated)
            {
                Interlocked.Increment(ref _blockedRequests);
                throw new IsolatedTelemetryDispatchException();
            }
            Interlocked.Increment(ref _dispatchedRequests);
        }
    }

    /// <summary>
    /// A distinct type lets VerifyNetworkProbe tell the isolation refusal apart from any other
    /// InvalidOperationException.
    /// </summary>
    internal sealed class IsolatedTelemetryDispatchException : InvalidOperationException
    {
        internal IsolatedTelemetryDispatchException()
            : base("Telemetry networking is prohibited in an isolated fault process.") { }
    }

    /// <summary>
    /// Never sends anything. It throws if cancellation was already requested, and otherwise reports
    /// every batch as Suppressed with reason "isolated_fault_capture", ignoring the batch, context
    /// and credential.
    /// </summary>
    internal sealed class LocalOnlyErrorTelemetryTransport : IErrorTelemetryTransport
    {
        public UniTask<ErrorTelemetryUploadResult> UploadAsync(
            ErrorTelemetryBatchFile batchFile,
            TelemetryClientContext currentContext,
            string authorizationCredential,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return UniTask.FromResult(new ErrorTelemetryUploadResult(
                ErrorTelemetryUploadStatus.Suppressed, "isolated_fault_capture"));
        }
    }
}
