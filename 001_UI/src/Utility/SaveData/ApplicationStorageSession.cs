/*
 * Opens a diagnostic storage session from an operation descriptor. It checks that the descriptor
 * sits in an operation/attempt/control layout whose storage directory is disjoint from normal
 * persistent storage and free of reparse points. Open validates the request and takes a lock file
 * in the attempt directory. It then either claims the attempt by writing an owner record and
 * copying seed files, or, when the same process run reopens it, adopts the recorded session id.
 * Control files go through OperationFileProtocol.WriteAtomic; Close marks the attempt finished,
 * Dispose releases the lock, and BetaSaveDataSession separately holds one exclusive lock file for
 * Beta builds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Utility.SaveData
{
    internal sealed class ApplicationStorageSession : IDisposable
    {
        /// <summary>
        /// Lock stream on the attempt's storage.lock, held from Open until Dispose; it is opened
        /// with FileShare.Read, so a second open asking for write access fails while it is held.
        /// </summary>
        private FileStream _lease;
        /// <summary>
        /// A fresh id per instance; Open replaces it with the id recorded in storage-owner.json
        /// when an attempt is resumed, so a resumed session keeps the id of its first open.
        /// </summary>
        internal string SessionId { get; private set; } = Guid.NewGuid().ToString("N");
        internal string Root { get; }
        internal string NativeRoot { get; }
        internal string ControlRoot { get; }
        internal string DescriptorHash { get; }
        internal string OperationId { get; }
        internal string AttemptId { get; }
        internal string Nonce { get; }
        internal string SourceFingerprint { get; }
        internal string BuildFingerprint { get; }
        internal string ExecutionKind { get; }
        internal string FaultMode { get; }
        internal string NetworkProbeUrl { get; }
        internal string[] RequiredSinks { get; }
        internal bool IsIsolated { get; }
        internal bool IsClosed { get; private set; }
        internal int ProcessId { get; }
        internal string ProcessStartedAt { get; }

        /// <summary>
        /// Used by Normal: only Root and NativeRoot are set, so IsIsolated stays false and
        /// RequireIsolatedFaultProcess throws for such a session.
        /// </summary>
        private ApplicationStorageSession(string nativeRoot) { Root = NativeRoot = CanonicalPath(nativeRoot); }

        private ApplicationStorageSession(DiagnosticOperationRequest request, string descriptor, string nativeRoot, string hash)
        {
            // ControlRoot is the descriptor's directory and Root the request's storage directory;
            // ValidateRequest has already checked both against the attempt layout before this
            // runs.
            NativeRoot = CanonicalPath(nativeRoot); ControlRoot = CanonicalPath(Path.GetDirectoryName(descriptor)); Root = CanonicalPath(request.expectedRoot);
            DescriptorHash = hash; OperationId = request.operationId; AttemptId = request.attemptId; Nonce = request.nonce;
            SourceFingerprint = request.sourceFingerprint; BuildFingerprint = request.buildFingerprint; ExecutionKind = request.executionKind;
            // The sinks array is cloned so later changes to the request's array do not reach the
            // session.
            FaultMode = request.faultMode; NetworkProbeUrl = request.networkProbeUrl; RequiredSinks = (string[])request.requiredSinks.Clone(); IsIsolated = true;
            // Process id plus UTC start time in round-trip format identify this process run; Open
            // compares both with storage-owner.json, so a later process that happens to reuse the
            // pid is still told apart.
            using (var process = Process.GetCurrentProcess()) { ProcessId = process.Id; ProcessStartedAt = process.StartTime.ToUniversalTime().ToString("O"); }
        }

        internal static ApplicationStorageSession Normal(string root) => new ApplicationStorageSession(root);

        /// <summary>
        /// Passes only for a session built by Open that has not yet been closed or disposed.
        /// </summary>
        internal void RequireIsolatedFaultProcess()
        {
            if (!IsIsolated || IsClosed) throw new InvalidOperationException("Fault injection requires a fresh isolated diagnostic process; use the isolated verification runner instead of a normal Editor.");
        }

        internal static ApplicationStorageSession Open(string descriptor, string nativeRoot, bool diagnosticBuild)
        {
            if (!diagnosticBuild) throw new InvalidOperationException("Operation isolation is restricted to Editor or Development Players.");
            // Before the file is read, its directory must not overlap nativeRoot in either
            // direction and no element of its path may be a link.
            descriptor = CanonicalPath(descriptor); RejectOverlap(Path.GetDirectoryName(descriptor), nativeRoot); RejectReparsePoints(descriptor);
            // Anything over 65536 bytes is rejected before reading, bounding what is loaded into
            // memory.
            var info = new FileInfo(descriptor); if (!info.Exists || info.Length > 65536) throw new InvalidDataException("Missing or oversized operation descriptor.");
            // The BOM is trimmed only from the decoded text; the hash below is taken over the raw
            // bytes, so any byte change in the descriptor gives a different DescriptorHash.
            var bytes = File.ReadAllBytes(descriptor); var request = JsonConvert.DeserializeObject<DiagnosticOperationRequest>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            ValidateRequest(request, descriptor, nativeRoot); var session = new ApplicationStorageSession(request, descriptor, nativeRoot, Hash(bytes));
            // From here any failure disposes the session, releasing the lock before the exception
            // is rethrown; the attempt root is the parent of the control directory.
            try { var attemptRoot = Path.GetDirectoryName(session.ControlRoot); var leasePath = Path.Combine(attemptRoot, "storage.lock"); RejectReparsePoints(leasePath);
                session._lease = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // A session-closed.json left by Close blocks every later reopen of this attempt;
                // the check runs only once the lock is held.
                var ownerPath = Path.Combine(attemptRoot, "storage-owner.json"); if (File.Exists(Path.Combine(session.ControlRoot, "session-closed.json"))) throw new InvalidOperationException("A completed diagnostic process cannot reopen its session."); RejectReparsePoints(ownerPath);
                // An existing owner record means the attempt was claimed before, and only the same
                // process run with identical descriptor bytes may resume it, e.g. a new process
                // with the same pid but a different start time is rejected; otherwise the storage
                // directory must be missing or empty and the owner record is written before
                // seeding.
                var exists = File.Exists(ownerPath); if (exists) { var owner = JsonConvert.DeserializeObject<StorageOwner>(File.ReadAllText(ownerPath)); if (owner == null || owner.pid != session.ProcessId || owner.startedAt != session.ProcessStartedAt || owner.descriptorHash != session.DescriptorHash) throw new InvalidOperationException("An attempt directory cannot be reused by another process or configuration."); if (!Guid.TryParseExact(owner.sessionId, "N", out _)) throw new InvalidDataException("Missing process session identity."); session.SessionId = owner.sessionId; }
                else { if (Directory.Exists(session.Root) && Directory.GetFileSystemEntries(session.Root).Length > 0) throw new InvalidOperationException("A new operation requires an empty storage directory."); OperationFileProtocol.WriteAtomic(ownerPath, new StorageOwner { pid = session.ProcessId, startedAt = session.ProcessStartedAt, descriptorHash = session.DescriptorHash, sessionId = session.SessionId }); }
                // The seed marker is written only after seeding succeeds, so a failure mid-seed
                // leaves an owner record without a marker and the next Open refuses to resume.
                Directory.CreateDirectory(session.Root); var seedMarker = Path.Combine(session.ControlRoot, "seed-applied.json");
                if (!exists) { ApplySeed(request, attemptRoot, session.Root); OperationFileProtocol.WriteAtomic(seedMarker, new { descriptorHash = session.DescriptorHash, files = request.seedFiles ?? Array.Empty<DiagnosticSeedFile>() }); }
                else if (!File.Exists(seedMarker)) throw new InvalidOperationException("An incomplete seed cannot be resumed.");
                return session; } catch { session.Dispose(); throw; }
        }

        /// <summary>
        /// Checks the descriptor fields before any session state exists; most failures throw
        /// InvalidDataException, while path checks can also throw ArgumentException or
        /// InvalidOperationException.
        /// </summary>
        internal static void ValidateRequest(DiagnosticOperationRequest request, string descriptor, string nativeRoot)
        {
            if (request == null || request.schemaVersion != 1 || request.telemetryMode != "FaultLocalOnly" || request.networkMode != "Deny") throw new InvalidDataException("A supported isolation descriptor and non-network transport are mandatory.");
            // Ids are 3 to 80 characters, starting with a letter or digit followed by letters,
            // digits, underscores or hyphens; they are also matched against directory names below.
            foreach (var id in new[] { request.operationId, request.attemptId }) if (id == null || !Regex.IsMatch(id, "^[a-zA-Z0-9][a-zA-Z0-9_-]{2,79}$")) throw new InvalidDataException("Invalid operation identity.");
            // Format N means 32 hex digits without hyphens.
            if (!Guid.TryParseExact(request.nonce, "N", out _)) throw new InvalidDataException("A fresh nonce is required.");
            // Each fingerprint must be 64 lowercase hex characters, the same shape Hash produces.
            foreach (var value in new[] { request.sourceFingerprint, request.buildFingerprint }) if (value == null || !Regex.IsMatch(value, "^[a-f0-9]{64}$")) throw new InvalidDataException("Source and build fingerprints are required.");
            if (request.executionKind != "Editor" && request.executionKind != "Player") throw new InvalidDataException("Unsupported execution kind.");
            if (request.faultMode != "TelemetryProbe" && request.faultMode != "EditMode" && request.faultMode != "PermanentWorkerStall" && request.faultMode != "UiVerification" && request.faultMode != "SpineSoak") throw new InvalidDataException("Unsupported fault mode.");
            if (request.faultMode == "PermanentWorkerStall" && request.executionKind != "Player") throw new InvalidDataException("Permanent stalls require a disposable Player.");
            if (!Uri.TryCreate(request.networkProbeUrl, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.Port <= 0 || uri.AbsolutePath != "/" + request.nonce || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("An external observer's literal loopback probe is required.");
            if (request.requiredSinks == null || request.requiredSinks.Length == 0) throw new InvalidDataException("Required storage sinks must be declared.");
            // Required layout is <operationId>/<attemptId>/control/<descriptor>: the descriptor's
            // directory must be named control, its parent the attemptId and its grandparent the
            // operationId.
            var control = CanonicalPath(Path.GetDirectoryName(descriptor)); var attempt = Path.GetDirectoryName(control); if (Path.GetFileName(control) != "control" || Path.GetFileName(attempt) != request.attemptId || Path.GetFileName(Path.GetDirectoryName(attempt)) != request.operationId) throw new InvalidDataException("Descriptor must be in its operation/attempt/control directory.");
            // expectedRoot must equal <attempt>/storage after canonicalizing, compared
            // case-insensitively.
            var root = CanonicalPath(request.expectedRoot); if (!string.Equals(root, CanonicalPath(Path.Combine(attempt, "storage")), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Storage must be the attempt's dedicated storage directory.");
            // The whole attempt directory, not just control, must be disjoint from nativeRoot.
            RejectOverlap(attempt, nativeRoot); RejectReparsePoints(root); RejectReparsePoints(control);
        }

        /// <summary>
        /// Runs in two passes, checking every entry and its source hash first and copying second,
        /// so a bad entry stops the seed before any file is written.
        /// </summary>
        private static void ApplySeed(DiagnosticOperationRequest request, string attemptRoot, string storageRoot)
        {
            var seeds = request.seedFiles ?? Array.Empty<DiagnosticSeedFile>();
            if (seeds.Length > 0 && request.faultMode != "UiVerification") throw new InvalidDataException("Only UI verification may seed save data.");
            var allowed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Only the current build's three main save paths and their .bak siblings are accepted;
            // each entry is a relative path used under both the seed and storage roots.
            foreach (var main in new[] { BaseSystem.BuildDefinition.GetProgressSaveDataFilePath(), BaseSystem.BuildDefinition.GetUserSettingsSaveDataFilePath(), BaseSystem.BuildDefinition.GetDeviceSettingsSaveDataFilePath() }) { allowed.Add(main); allowed.Add(main + ".bak"); }
            // Duplicates are detected case-insensitively, although the allowed set itself is
            // matched ordinally.
            var groups = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in seeds)
            {
                if (item == null || item.path == null || !allowed.Contains(item.path) || !groups.Add(item.path) || item.sha256 == null || !Regex.IsMatch(item.sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Seed is restricted to the current build's Progress/User/Device main and backup files.");
                // Each source under <attempt>/seed must already hash to its declared digest.
                var source = Path.Combine(attemptRoot, "seed", item.path); RejectReparsePoints(source); if (HashFile(source) != item.sha256) throw new InvalidDataException("Seed snapshot hash mismatch.");
            }
            foreach (var item in seeds)
            {
                var target = Path.Combine(storageRoot, item.path); RejectReparsePoints(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The copy does not overwrite, so an existing target throws; the copy is hashed
                // again to catch a source that changed after the first pass.
                File.Copy(Path.Combine(attemptRoot, "seed", item.path), target, false); if (HashFile(target) != item.sha256) throw new InvalidDataException("Seed changed while copying.");
            }
        }

        /// <summary>
        /// Requires an absolute path, resolves it and strips trailing separators, e.g. C:\ops\
        /// becomes C:\ops; a bare root such as C:\ or / trims to no longer than its own root and is
        /// rejected.
        /// </summary>
        internal static string CanonicalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new ArgumentException("An absolute path is required.");
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.Length <= Path.GetPathRoot(full).TrimEnd('\\', '/').Length) throw new ArgumentException("A filesystem root is not an operation directory.");
            return full;
        }
        /// <summary>
        /// Tests containment on canonical paths, ignoring case: root C:\a contains C:\a and C:\a\b
        /// but not C:\ab, because the prefix must end with a separator.
        /// </summary>
        internal static bool IsWithin(string path, string root)
        {
            path = CanonicalPath(path); root = CanonicalPath(root);
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        internal static void RejectOverlap(string isolated, string normal) { if (IsWithin(isolated, normal) || IsWithin(normal, isolated)) throw new InvalidOperationException("Operation paths must be disjoint from normal persistent storage."); }
        /// <summary>
        /// Walks from the path up through each parent to the filesystem root and throws if any
        /// existing element carries the reparse-point attribute; missing elements are skipped, so
        /// files not yet created can be checked.
        /// </summary>
        internal static void RejectReparsePoints(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Linked operation paths are not supported.");
        }
        /// <summary>
        /// Lowercase hex SHA-256 with separators removed, 64 characters, the form the fingerprint
        /// and seed regexes expect.
        /// </summary>
        internal static string HashFile(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant(); }
        internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant(); }
        /// <summary>
        /// Writes the marker that makes Open refuse this attempt later; it does not release the
        /// lock, which only Dispose does.
        /// </summary>
        internal void Close() { IsClosed = true; OperationFileProtocol.WriteAtomic(Path.Combine(ControlRoot, "session-closed.json"), new { sessionId = SessionId }); }
        /// <summary>
        /// Repeat calls are harmless because the lease is already null.
        /// </summary>
        public void Dispose() { IsClosed = true; _lease?.Dispose(); _lease = null; }
        /// <summary>
        /// Contents of storage-owner.json: the process run, descriptor hash and session id that
        /// claimed the attempt.
        /// </summary>
        private sealed class StorageOwner { public int pid; public string startedAt; public string descriptorHash; public string sessionId; }
    }

    internal static class OperationFileProtocol
    {
        /// <summary>
        /// Serializes to indented JSON as UTF-8 without a BOM, writes it to a uniquely named temp
        /// file beside the target, flushes it to disk, then replaces or moves it onto the target.
        /// The target is swapped in one step rather than written in place, and the finally removes
        /// the temp file if a step fails before the swap.
        /// </summary>
        internal static void WriteAtomic(string path, object value)
        {
            ApplicationStorageSession.RejectReparsePoints(path); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented));
            try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal static class BetaSaveDataSession
    {
        /// <summary>
        /// _released records that a lease was held and then let go, so this domain cannot take it
        /// again.
        /// </summary>
        private static IDisposable _lease; private static bool _released;
        /// <summary>
        /// Does nothing outside Beta builds or when the lease is already held; the lock file is
        /// opened with FileShare.None, so a second holder of the same save namespace fails to open
        /// it, and Release is hooked to both domain unload and process exit.
        /// </summary>
        internal static void EnsureAcquired()
        { if (!BaseSystem.BuildDefinition.IsBeta || _lease != null) return; if (_released) throw new InvalidOperationException("Beta Play requires Domain Reload. Restart the Editor or enable Domain Reload before playing again."); _lease = Acquire(Path.Combine(ApplicationStorageContext.PersistentDataRoot, "SaveData", BaseSystem.BuildDefinition.GetSaveDataNamespace(), "Local")); AppDomain.CurrentDomain.DomainUnload += ReleaseAtDomainExit; AppDomain.CurrentDomain.ProcessExit += ReleaseAtDomainExit; }
        internal static IDisposable Acquire(string directory) { Directory.CreateDirectory(directory); return new FileStream(Path.Combine(directory, "save-session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        private static void ReleaseAtDomainExit(object sender, EventArgs args) => Release();
        /// <summary>
        /// Clears the field before disposing; _released is set only if a lease was actually held,
        /// so calling Release without one leaves later acquisition possible.
        /// </summary>
        internal static void Release() { var lease = _lease; _lease = null; if (lease != null) _released = true; lease?.Dispose(); }
    }
}
