/*
 * Tracks diagnostic operations and links exceptions back to the operation they belong to. Begin
 * and BeginContent open operations through ErrorTelemetryRuntime.Collector, Mark reports progress,
 * and Complete or RememberException close them. Each of these returns quietly when the token id is
 * 0, which is what Begin yields when capture is off or fails. RememberException keeps up to 64
 * exceptions in a lock-guarded ring of weak references, and ResolveException later maps an
 * exception, or one of its inner exceptions, back to its operation. Scope holds a per-thread
 * current operation and packed exception codes, which ErrorDiagnosticLogHandler installs around
 * each logged exception, and calls into the collector, runtime and publisher swallow their own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Telemetry
{
    internal static class ErrorDiagnostics
    {
        /// <summary>
        /// One lock guards both slot arrays and _nextException, so an exception and its operation
        /// are written and read together.
        /// </summary>
        private static readonly object ExceptionGate = new object();
        /// <summary>
        /// Weak references let remembered exceptions be garbage collected; a collected slot's
        /// Target reads null and can no longer match a live exception. The WeakReference objects
        /// are created once and reused, and only their Target changes.
        /// </summary>
        private static readonly WeakReference[] Exceptions = CreateExceptionSlots();
        /// <summary>
        /// Parallel to Exceptions: index i holds the operation for the exception in slot i. Both
        /// arrays have 64 entries and RememberException wraps using Exceptions.Length, so the two
        /// sizes must stay equal.
        /// </summary>
        private static readonly DiagnosticOperationToken[] ExceptionOperations = new DiagnosticOperationToken[64];
        /// <summary>
        /// Next slot to overwrite; it wraps, so the 65th remembered exception replaces the first.
        /// </summary>
        private static int _nextException;
        /// <summary>
        /// Per-thread values set by Scope; a thread that never entered a scope sees the default
        /// token and all-zero codes.
        /// </summary>
        [ThreadStatic] private static DiagnosticOperationToken _current;
        [ThreadStatic] private static DiagnosticExceptionCodes _causes;
        internal static DiagnosticOperationToken Current { get { return _current; } }
        internal static DiagnosticExceptionCodes Causes { get { return _causes; } }
        /// <summary>
        /// Prefills every slot with an empty WeakReference so ResolveException can read Target
        /// without null checks.
        /// </summary>
        private static WeakReference[] CreateExceptionSlots()
        {
            WeakReference[] slots = new WeakReference[64];
            for (int index = 0; index < slots.Length; index++)
                slots[index] = new WeakReference(null);
            return slots;
        }
        /// <summary>
        /// Clears targets instead of replacing the references, keeping every slot prefilled, and
        /// restarts writing at slot 0.
        /// </summary>
        internal static void ResetExceptions()
        {
            lock (ExceptionGate)
            {
                foreach (WeakReference slot in Exceptions)
                    slot.Target = null;
                Array.Clear(ExceptionOperations, 0, ExceptionOperations.Length);
                _nextException = 0;
            }
        }
        /// <summary>
        /// Marks the operation as failed, then stores the exception unless it or one of its inner
        /// exceptions is already mapped, so an exception rethrown through several handlers keeps
        /// the first operation that claimed it. A null exception or an id 0 token returns before
        /// anything else; otherwise FinishContent runs in the finally even when the exception was
        /// already known or recording threw.
        /// </summary>
        internal static void RememberException(DiagnosticOperationToken operation, Exception exception)
        {
            if (exception == null || operation.id == 0L) return;
            try
            {
                Mark(operation.At(DiagnosticStage.Failed, 0, -1, -1));
                lock (ExceptionGate)
                {
                    // ResolveException takes the same lock again, which C# allows on the same
                    // thread because lock is reentrant.
                    if (ResolveException(exception).id != 0L) return;
                    Exceptions[_nextException].Target = exception;
                    ExceptionOperations[_nextException] = operation;
                    // Example: with _nextException at 63, the write goes to slot 63 and the index
                    // wraps to 0.
                    _nextException = (_nextException + 1) % Exceptions.Length;
                }
            }
            catch { return; }
            finally
            {
                try { ErrorTelemetryRuntime.Collector.FinishContent(operation); }
                catch { }
            }
        }
        /// <summary>
        /// Compares the exception and at most three inner exceptions (depth 0 to 3) by reference
        /// against all 64 slots and returns the first match's operation. A null exception or no
        /// match yields fallback, which defaults to a token with id 0.
        /// </summary>
        internal static DiagnosticOperationToken ResolveException(Exception exception, DiagnosticOperationToken fallback = default)
        {
            lock (ExceptionGate)
            {
                for (int depth = 0; exception != null && depth < 4; depth++, exception = exception.InnerException)
                {
                    for (int index = 0; index < Exceptions.Length; index++)
                    {
                        if (Exceptions[index].Target == (object)exception)
                            return ExceptionOperations[index];
                    }
                }
            }
            return fallback;
        }
        internal static DiagnosticOperationToken Begin(DiagnosticDomain domain,
            DiagnosticOperationKind kind,
            long parentId = 0L,
            int generation = 0,
            int resourceId = 0)
        {
            // With public capture off, the default token (id 0) is returned, which turns later
            // Mark, Complete and RememberException calls on it into no-ops.
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return default(DiagnosticOperationToken);
            try
            {
                // The last argument is 1 when called on the main thread and 2 otherwise.
                DiagnosticOperationToken operation = ErrorTelemetryRuntime.Collector.Begin(domain,
                    kind,
                    parentId,
                    generation,
                    resourceId,
                    ErrorTelemetryRuntime.IsMainThread ? 1 : 2);
                // Reports the new operation immediately, so its start is observed even if nothing
                // else marks it.
                Mark(operation);
                return operation;
            }
            catch { return default(DiagnosticOperationToken); }
        }
        internal static DiagnosticOperationToken BeginContent(DiagnosticOperationKind kind, long parentId = 0, int generation = 0, int resourceId = 0)
        {
            // TrackContent runs even when Begin returned the id 0 token; its exceptions are
            // swallowed like the rest.
            DiagnosticOperationToken operation = Begin(DiagnosticDomain.Content, kind, parentId, generation, resourceId);
            try { ErrorTelemetryRuntime.Collector.TrackContent(operation); }
            catch { }
            return operation;
        }
        /// <summary>
        /// Forwards to the collector and then the runtime observer; a throw from UpdateContent
        /// skips ObserveOperation.
        /// </summary>
        internal static void Mark(DiagnosticOperationToken operation)
        {
            if (operation.id == 0L) return;
            try
            {
                ErrorTelemetryRuntime.Collector.UpdateContent(operation);
                ErrorTelemetryRuntime.ObserveOperation(operation);
            }
            catch { }
        }
        /// <summary>
        /// Saves the thread's current operation and causes, installs new ones, and restores the
        /// saved pair on Dispose. Because the fields are thread-static, a scope must be disposed on
        /// the thread that created it, and nested scopes must be disposed innermost first for the
        /// restore to be right.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            private readonly DiagnosticOperationToken _previous;
            private readonly DiagnosticExceptionCodes _previousCauses;

            internal Scope(DiagnosticOperationToken operation, Exception exception)
            {
                _previous = _current;
                _previousCauses = _causes;
                _current = operation;
                // A null exception gives all-zero codes.
                _causes = DiagnosticExceptionCodes.From(exception);
                Mark(operation);
            }

            public void Dispose()
            {
                _current = _previous;
                _causes = _previousCauses;
            }
        }

        internal static Scope Enter(DiagnosticOperationToken operation, Exception exception = null)
            => new Scope(operation, exception);

        /// <summary>
        /// Marks the operation at the given stage (Complete by default) and captures the outcome
        /// when the collector reports the completion as a finished failure. FinishContent always
        /// receives the original token, not the staged copy, and runs even if the earlier steps
        /// throw.
        /// </summary>
        internal static void Complete(DiagnosticOperationToken operation, DiagnosticStage stage = DiagnosticStage.Complete)
        {
            if (operation.id == 0L) return;
            try
            {
                DiagnosticOperationToken completion = operation.At(stage, 0, -1, -1);
                Mark(completion);
                if (ErrorTelemetryRuntime.Collector.TryFinishFailure(completion))
                    ErrorTelemetryRuntime.CaptureOutcome(completion);
            }
            catch { }
            finally
            {
                try { ErrorTelemetryRuntime.Collector.FinishContent(operation); }
                catch { }
            }
        }
        /// <summary>
        /// Calls the publisher only when one is set, and any exception is swallowed.
        /// </summary>
        internal static void ScreenRequested(int mode, int width, int height)
        {
            try { ErrorTelemetryRuntime.Publisher?.ScreenRequested(mode, width, height); }
            catch { }
        }
        /// <summary>
        /// Same forwarding pattern as ScreenRequested.
        /// </summary>
        internal static void VideoState(int activeCount, int generation, DiagnosticStage stage)
        {
            try { ErrorTelemetryRuntime.Publisher?.VideoState(activeCount, generation, stage); }
            catch { }
        }
    }
    /// <summary>
    /// Wraps another Unity log handler: messages pass through unchanged, while exceptions are
    /// logged inside a scope, so code running in Inner.LogException on this thread can read the
    /// operation and codes through ErrorDiagnostics.Current and Causes.
    /// </summary>
    internal sealed class ErrorDiagnosticLogHandler : ILogHandler
    {
        internal ILogHandler Inner { get; }
        internal ErrorDiagnosticLogHandler(ILogHandler inner) { Inner = inner; }
        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        { Inner.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception, UnityEngine.Object context)
        {
            // Prefers the operation remembered for this exception or its inner chain and falls
            // back to the thread's current operation; the using restores the previous scope even
            // if the inner handler throws.
            using (ErrorDiagnostics.Enter(ErrorDiagnostics.ResolveException(exception, ErrorDiagnostics.Current), exception))
                Inner.LogException(exception, context);
        }
    }

    /// <summary>
    /// Packs up to four levels of an exception chain, outermost first, into longs: the high 32 bits
    /// hold the kind plus one and the low 32 bits the HResult, so 0 means no exception at that
    /// level.
    /// </summary>
    internal readonly struct DiagnosticExceptionCodes
    {
        private readonly long _first;
        private readonly long _second;
        private readonly long _third;
        private readonly long _fourth;

        private DiagnosticExceptionCodes(long first, long second, long third, long fourth)
        {
            _first = first;
            _second = second;
            _third = third;
            _fourth = fourth;
        }

        /// <summary>
        /// Missing inner levels pack as 0; any exception while packing yields all zeros, which
        /// Materialize turns into null.
        /// </summary>
        internal static DiagnosticExceptionCodes From(Exception exception)
        {
            try
            {
                return new DiagnosticExceptionCodes(
                    Code(exception),
                    Code(exception?.InnerException),
                    Code(exception?.InnerException?.InnerException),
                    Code(exception?.InnerException?.InnerException?.InnerException));
            }
            catch { return default(DiagnosticExceptionCodes); }
        }

        private static long Code(Exception exception)
        {
            if (exception == null) return 0;
            DiagnosticExceptionKind kind;
            // The first matching case wins, so derived types take their base entry; for example
            // ArgumentNullException maps to Argument and FileNotFoundException to Io. Putting a
            // broader type above a narrower one would hide the narrower one.
            switch (exception)
            {
                case IOException _: kind = DiagnosticExceptionKind.Io; break;
                case UnauthorizedAccessException _: kind = DiagnosticExceptionKind.Unauthorized; break;
                case InvalidOperationException _: kind = DiagnosticExceptionKind.InvalidOperation; break;
                case IndexOutOfRangeException _: kind = DiagnosticExceptionKind.IndexOutOfRange; break;
                case KeyNotFoundException _: kind = DiagnosticExceptionKind.KeyNotFound; break;
                case OperationCanceledException _: kind = DiagnosticExceptionKind.Cancelled; break;
                case OutOfMemoryException _: kind = DiagnosticExceptionKind.OutOfMemory; break;
                case ArgumentException _: kind = DiagnosticExceptionKind.Argument; break;
                case NullReferenceException _: kind = DiagnosticExceptionKind.NullReference; break;
                default: kind = DiagnosticExceptionKind.Unknown; break;
            }
            // Adding 1 keeps a kind whose value is 0 distinct from an absent level, and the uint
            // cast stops a negative HResult from sign-extending into the high half. Example:
            // HResult -2147467259 (0x80004005) with a kind value of 2 packs as 3 << 32 |
            // 0x80004005.
            return ((long)(kind + 1) << 32) | (uint)exception.HResult;
        }

        internal int[][] Materialize()
        {
            // Count is the position of the last non-zero level, so trailing absent levels are
            // dropped; when all four are zero the result is null, not an empty array.
            int count = _fourth != 0 ? 4 : _third != 0 ? 3 : _second != 0 ? 2 : _first != 0 ? 1 : 0;
            if (count == 0) return null;
            int[][] codes = new int[count][];
            for (int index = 0; index < count; index++)
            {
                long code = index == 0 ? _first : index == 1 ? _second : index == 2 ? _third : _fourth;
                // Reverses Code: subtracting 1 restores the kind value and the unchecked cast
                // restores the signed HResult. Example: 3 << 32 | 0x80004005 becomes [2,
                // -2147467259].
                codes[index] = new[] { unchecked((int)(code >> 32)) - 1, unchecked((int)code) };
            }
            return codes;
        }
    }
}
