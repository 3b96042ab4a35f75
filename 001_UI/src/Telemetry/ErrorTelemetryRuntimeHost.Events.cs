// The rest of the game's ErrorTelemetryRuntimeHost: turns one captured log into the V2 error event the outbox stores.
using System;
using System.Globalization;
using System.Text;

namespace Telemetry
{
    internal sealed partial class ErrorTelemetryRuntimeHost
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);

        /// <summary>
        /// Message and stack trace are scrubbed of local paths, made storable (control characters
        /// other than CR, LF and tab become spaces, lone surrogates become U+FFFD) and cut to their
        /// byte limits before the fingerprint is taken, so the same failure always hashes the same.
        /// Environment, context and operation come from the collector snapshot of the capture.
        /// Outcome records (kind 1) carry the fixed outcome fingerprint and never a detail.
        /// </summary>
        private ErrorTelemetryEventV2 CreateEvent(ErrorTelemetryRuntime.CapturedLog captured)
        {
            string occurredAtUtc = captured.OccurredAtUtc.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
            var error = new ErrorTelemetryEventV2
            {
                fileType = ErrorTelemetrySchema.EventFileType,
                schemaVersion = 2,
                errorId = Guid.NewGuid().ToString("D"),
                occurredAtUtc = occurredAtUtc,
                firstOccurredAtUtc = occurredAtUtc,
                lastOccurredAtUtc = occurredAtUtc,
                logType = captured.LogType,
                message = Storable(_sanitizer.Sanitize(captured.Message), ErrorTelemetrySchema.MaximumMessageBytes),
                stackTrace = Storable(_sanitizer.Sanitize(captured.StackTrace), ErrorTelemetrySchema.MaximumStackTraceBytes),
                occurrenceCount = 1,
                appVersion = _context.WriterAppVersion,
                unityVersion = _unityVersion,
                buildVariant = _context.BuildVariant,
                isDevelopmentBuild = _context.IsDevelopmentBuild,
                runId = null,
                sceneName = null,
                modDetected = _context.ModDetected,
                modDetectionVersion = _context.ModDetectionVersion,
                recordKind = captured.RecordKind
            };
            error.fingerprint = error.recordKind == 1
                ? new string('0', 64)
                : Fingerprint(error.logType, error.message, error.stackTrace);

            captured.Collector.Materialize(captured.Diagnostic, error);
            if (error.operation != null) error.operation.causes = captured.Causes.Materialize();
            if (error.recordKind == 1) return error;

            var detail = new DiagnosticDetail();
            ErrorDiagnosticNativeParser.Populate(detail, captured.Message);
            long incidentKey = captured.Collector.EnrichIncident(captured.Diagnostic, error, detail);
            error.detail = captured.Collector.TryDetail(captured.Diagnostic, error.fingerprint, detail, incidentKey);
            return error;
        }

        private static string Fingerprint(string logType, string message, string stackTrace)
        {
            return RunHistory.RunHistoryJsonCodec.CalculateSha256(Utf8.GetBytes(logType + "\n" + message + "\n" + stackTrace));
        }

        private static string Storable(string text, int maximumBytes)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length);
            int bytes = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                string piece;
                if (char.IsHighSurrogate(character) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    piece = text.Substring(i++, 2);
                else if (char.IsSurrogate(character))
                    piece = "\uFFFD";
                else if (char.IsControl(character) && character != '\r' && character != '\n' && character != '\t')
                    piece = " ";
                else
                    piece = character.ToString();
                int size = Utf8.GetByteCount(piece);
                if (bytes + size > maximumBytes) break;
                bytes += size;
                builder.Append(piece);
            }
            return builder.ToString();
        }
    }
}
