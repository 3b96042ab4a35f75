/*
 * Tracks one startup run: the planned steps and their status, the resources that loaded or failed,
 * the bundle files named by failures, and the count of outstanding asset requests. One session can
 * be published through Current, which hides it once Complete has succeeded. A single lock guards
 * all mutable state, and Revision rises on each change, so a rising Revision shows that
 * BuildReport output may have changed. The first failure stops later work through ThrowIfStopped,
 * and Complete rethrows it wrapped. Complete also refuses while requests are outstanding, so their
 * claims must be disposed first, which DrainStartedRequestsAsync lets a caller await.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.ResourceManagement.Exceptions;

namespace Scene.Initializer {
    internal sealed partial class BootLoadSession {
        /// <summary>
        /// Caps the loaded, failed and file sets and the exception walk at 64 entries; overflow
        /// sets _detailsIncomplete, so the report shows counts as lower bounds with a trailing
        /// plus.
        /// </summary>
        private const int DetailLimit = 64;
        /// <summary>
        /// Maximum number of characters kept from any resource name or file name placed in the
        /// report.
        /// </summary>
        private const int TextLimit = 240;
        private static BootLoadSession _current;

        internal static BootLoadSession Current {
            get {
                var session = Volatile.Read(ref _current);
                // A completed session reads as null, so callers stop attaching work to it without
                // needing Detach.
                return session is { IsCompleted: false } ? session : null;
            }
        }
        internal static void Activate(BootLoadSession session) => Volatile.Write(ref _current, session);
        /// <summary>
        /// Clears the published session only while it is still this one, so detaching an older
        /// session cannot remove a newer one.
        /// </summary>
        internal static void Detach(BootLoadSession session) => Interlocked.CompareExchange(ref _current, null, session);

        private readonly object _gate = new();
        private readonly HashSet<string> _loaded = new(StringComparer.Ordinal);
        private readonly HashSet<string> _failedResources = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _steps = new(StringComparer.Ordinal);
        private readonly CancellationToken _lifetime;
        private Exception _firstFailure;
        private bool _completed, _detailsIncomplete, _drained;
        private int _revision, _activeRequests;
        private UniTaskCompletionSource _requestDrain;

        internal BootLoadSession(CancellationToken lifetime = default) => _lifetime = lifetime;
        internal bool IsStopped { get { lock (_gate) return _firstFailure != null; } }
        internal bool IsCompleted { get { lock (_gate) return _completed; } }
        internal int ObservedFileCount { get { lock (_gate) return _files.Count; } }
        internal int Revision { get { lock (_gate) return _revision; } }
        internal Exception FirstFailure { get { lock (_gate) return _firstFailure; } }
        /// <summary>
        /// Once a failure is recorded, or the session's lifetime has ended, further startup work
        /// stops with BootLoadAbortedException, which RecordFailure does not report as a failure.
        /// </summary>
        internal void ThrowIfStopped() {
            if (IsStopped || _lifetime.IsCancellationRequested) throw new BootLoadAbortedException();
        }

        internal void Plan(params string[] names) {
            // TryAdd keeps the status of a step that was already planned or has already run.
            lock (_gate) foreach (var name in names) _steps.TryAdd(name, "not started");
        }

        internal IDisposable TrackRequest() {
            lock (_gate) {
                ThrowIfStopped();
                if (_completed) throw new InvalidOperationException("Startup is already complete.");
                var lease = new RequestClaim(this);
                // checked throws OverflowException instead of wrapping past int.MaxValue
                // outstanding requests.
                _activeRequests = checked(_activeRequests + 1);
                return lease;
            }
        }
        private void EndRequest() {
            UniTaskCompletionSource waiter = null;
            lock (_gate) {
                _activeRequests--;
                // The waiter is taken under the lock but completed outside it, so continuations
                // started by TrySetResult do not run while _gate is held.
                if (_activeRequests == 0) { waiter = _requestDrain; _requestDrain = null; }
            }
            waiter?.TrySetResult();
        }
        internal UniTask DrainStartedRequestsAsync() {
            // All waiters during one busy period share one completion source, which EndRequest
            // resolves and clears when the count reaches zero.
            lock (_gate) return _activeRequests == 0 ? UniTask.CompletedTask : (_requestDrain ??= new UniTaskCompletionSource()).Task;
        }
        internal async UniTask RunStepAsync(string name, Func<UniTask> action, CancellationToken ct) {
            try {
                ct.ThrowIfCancellationRequested();
                ThrowIfStopped();
                SetStep(name, "running");
                await action();
                ct.ThrowIfCancellationRequested();
                ThrowIfStopped();
                SetStep(name, "loaded");
            } catch (OperationCanceledException) when (ct.IsCancellationRequested || IsStopped) {
                // If both apply, the token's cancellation takes priority over the stop.
                SetStep(name, ct.IsCancellationRequested ? "cancelled" : "stopped");
            } catch (Exception ex) {
                RecordFailure(name, ex);
                SetStep(name, "failed");
            }
        }
        private void SetStep(string name, string status) { lock (_gate) { _steps[name] = status; _revision++; } }

        internal void RecordLoaded(string resource) {
            lock (_gate) {
                // At 64 held names new names are dropped and details are flagged incomplete, and
                // so is a repeat of a name that is already held.
                if (_loaded.Count < DetailLimit) _loaded.Add(SafeText(resource)); else _detailsIncomplete = true;
                _revision++;
            }
        }
        internal void RecordFailure(string resource, Exception exception) {
            // Aborts caused by an earlier failure are not recorded as failures of their own.
            if (exception is BootLoadAbortedException) return;
            lock (_gate) {
                // Failures that arrive after a successful Complete are ignored.
                if (_completed) return;
                // Only the first exception is kept as the cause, and a null exception still stops
                // the session through a placeholder.
                _firstFailure ??= exception ?? new InvalidOperationException("Unknown startup failure.");
                if (_failedResources.Count < DetailLimit) _failedResources.Add(SafeText(resource));
                else _detailsIncomplete = true;
                // A fault while walking the exception tree only marks details incomplete, so
                // collecting file names cannot turn a failure record into a new exception.
                try { CollectFiles(exception); } catch { _detailsIncomplete = true; }
                _revision++;
            }
        }
        private void CollectFiles(Exception exception) {
            var stack = new Stack<Exception>();
            var seen = new HashSet<Exception>();
            if (exception != null) stack.Push(exception);
            // Depth-first walk over inner and aggregate exceptions that visits at most 64 distinct
            // exceptions; the seen set skips repeats and breaks cycles.
            while (stack.Count > 0 && seen.Count < DetailLimit) {
                var current = stack.Pop();
                if (!seen.Add(current)) continue;
                if (current is ProviderException provider) {
                    var id = provider.Location?.InternalId;
                    if (!string.IsNullOrEmpty(id)) {
                        var path = id.Replace('\\', '/');
                        var query = path.IndexOfAny(new[] { '?', '#' });
                        if (query >= 0) path = path[..query];
                        path = path[(path.LastIndexOf('/') + 1)..];
                        if (path.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)) {
                            // Files are keyed by the full internal id, so two locations ending in
                            // the same bundle name are listed twice.
                            if (_files.Count < DetailLimit) _files.TryAdd(id, SafeText(path));
                            else _detailsIncomplete = true;
                        }
                    }
                }
                if (current.InnerException != null) stack.Push(current.InnerException);
                if (current is AggregateException aggregate) {
                    foreach (var inner in aggregate.InnerExceptions) {
                        // Aggregate children stop being pushed once the stack holds 64 entries.
                        if (stack.Count >= DetailLimit) { _detailsIncomplete = true; break; }
                        stack.Push(inner);
                    }
                }
            }
            // Entries left on the stack were never visited, so the file list may be missing some.
            if (stack.Count > 0) _detailsIncomplete = true;
        }
        /// <summary>
        /// Records whether all requests had ended at the moment of the call; a later EndRequest
        /// does not update it.
        /// </summary>
        internal void MarkDrained() { lock (_gate) { _drained = _activeRequests == 0; _revision++; } }
        internal void Complete() {
            lock (_gate) {
                // A recorded failure takes priority over pending requests, and _completed stays
                // false, so Current keeps returning the session.
                if (_firstFailure != null) throw new BootInitializationException(_firstFailure);
                if (_activeRequests != 0) throw new InvalidOperationException("Startup still owns pending asset requests.");
                _completed = true;
            }
        }

        internal string BuildReport() {
            lock (_gate) {
                var sb = new StringBuilder();
                sb.AppendLine("Startup could not finish. Normal initialization has been stopped.");
                sb.AppendLine("This error screen does not modify save files or repair installed game files.");
                sb.AppendLine();
                // The trailing plus means some limit dropped a detail somewhere in the session,
                // not necessarily in this list.
                sb.AppendLine(_files.Count == 0
                    ? "Failed file scope: UNKNOWN (no bundle file identified)."
                    : $"Observed failed bundle files: {_files.Count}{(_detailsIncomplete ? "+" : "")}");
                foreach (var file in _files.Values) sb.AppendLine("  " + file);
                sb.AppendLine("One observed file does NOT mean only one file is damaged.");
                sb.AppendLine("A load failure does NOT by itself prove file corruption.");
                sb.AppendLine("The rest of the installation has NOT been integrity-checked.");
                sb.AppendLine();
                sb.AppendLine($"Successful asset/table requests observed: {_loaded.Count}{(_detailsIncomplete ? "+" : "")}");
                sb.AppendLine("Failed requests/stages (dependency failures can share the same file):");
                foreach (var resource in _failedResources) sb.AppendLine("  " + resource);
                sb.AppendLine();
                sb.AppendLine("Startup stage coverage:");
                foreach (var step in _steps) sb.AppendLine($"  {step.Key}: {step.Value}");
                sb.AppendLine(_drained
                    ? "Started startup tasks have settled."
                    : "Waiting for already-started startup tasks to settle. You may quit.");
                if (_detailsIncomplete) sb.AppendLine("Details are incomplete; counts are observed lower bounds.");
                sb.AppendLine();
                sb.AppendLine("Copy these details before repair. Quit, then use your distribution platform's file verification.");
                sb.AppendLine("Restart the game after verification. Do not delete your save files.");
                return sb.ToString();
            }
        }
        private sealed class RequestClaim : IDisposable {
            private BootLoadSession _owner;
            internal RequestClaim(BootLoadSession owner) => _owner = owner;
            /// <summary>
            /// Interlocked.Exchange lets only the first Dispose, from any thread, reach EndRequest,
            /// so the count is decremented once per claim.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndRequest();
        }
        private static string SafeText(string value) {
            if (string.IsNullOrEmpty(value)) return "unknown";
            var text = value.Length > TextLimit ? value[..TextLimit] : value;
            // Line breaks and tabs become spaces, so each entry stays on one indented report line.
            return text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }
    }
}
