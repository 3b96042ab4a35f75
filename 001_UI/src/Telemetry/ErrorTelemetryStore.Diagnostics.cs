/*
 * Defines the JSON sections that a version-2 error event adds on top of the version-1 event:
 * environment, context, operation and detail records. It also defines a separate diagnostics
 * record and a readonly graphics incident value. Each section class uses opt-in serialization, so
 * only fields marked JsonProperty are written. Clone methods chain: the V2 event's override clones
 * each section, and each section copies its own arrays so the copy shares no array with its
 * source. Marker arrays on both context and detail go through one shared helper.
 */
using Newtonsoft.Json;

namespace Telemetry
{
    /// <summary>
    /// Immutable value: its fields are readonly, so the constructor is the only place they can be
    /// set, and a copy of the struct can never diverge from the original.
    /// </summary>
    internal readonly struct DiagnosticGraphicsIncident
    {
        internal readonly DiagnosticProviderStatus status;
        internal readonly int epoch;
        internal readonly int sequence;
        internal readonly int removedReason;
        internal readonly DiagnosticProviderStatus memoryStatus;
        internal readonly int budgetBand;
        internal readonly int usageBand;
        internal readonly int availableBand;

        internal DiagnosticGraphicsIncident(DiagnosticProviderStatus status, int epoch, int sequence,
            int removedReason, DiagnosticProviderStatus memoryStatus, int budgetBand,
            int usageBand, int availableBand)
        {
            this.status = status;
            this.epoch = epoch;
            this.sequence = sequence;
            this.removedReason = removedReason;
            this.memoryStatus = memoryStatus;
            this.budgetBand = budgetBand;
            this.usageBand = usageBand;
            this.availableBand = availableBand;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class DiagnosticEnvironment
    {
        [JsonProperty] public int collector = 1;
        [JsonProperty] public int steamBuildId;
        [JsonProperty] public string manifestId;
        [JsonProperty] public int platform;
        [JsonProperty] public DiagnosticProviderStatus osStatus;
        /// <summary>
        /// Fields initialized to -1 here and below (osMajor, ramBand, featureLevel, vendorId and
        /// others) serialize as -1 when never assigned. Fields with no initializer serialize as 0
        /// or null.
        /// </summary>
        [JsonProperty] public int osMajor = -1;
        [JsonProperty] public int osMinor = -1;
        [JsonProperty] public int osBuild = -1;
        [JsonProperty] public int architecture;
        [JsonProperty] public int backend;
        [JsonProperty] public int ramBand = -1;
        [JsonProperty] public DiagnosticProviderStatus graphicsStatus;
        [JsonProperty] public int graphicsApi;
        [JsonProperty] public int deviceEpoch;
        [JsonProperty] public int graphicsMemoryBand = -1;
        [JsonProperty] public int featureLevel = -1;
        [JsonProperty] public int vendorId = -1;
        [JsonProperty] public int deviceId = -1;
        [JsonProperty] public DiagnosticProviderStatus driverStatus;
        [JsonProperty] public int driverSource;
        [JsonProperty] public int[] driverVersion;

        internal DiagnosticEnvironment Clone()
        {
            // MemberwiseClone copies value fields and string references; strings are immutable, so
            // only the array needs a separate copy.
            DiagnosticEnvironment copy = (DiagnosticEnvironment)MemberwiseClone();
            // A null driverVersion stays null; a non-null one becomes a new array with the same
            // elements, so edits to the copy's array leave the source unchanged.
            copy.driverVersion = (int[])driverVersion?.Clone();
            return copy;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class DiagnosticContext
    {
        [JsonProperty] public string launchId;
        [JsonProperty] public long firstSequence;
        [JsonProperty] public long lastSequence;
        [JsonProperty] public long uptimeMs;
        [JsonProperty] public long observedMs;
        [JsonProperty] public int phase;
        [JsonProperty] public int locale;
        [JsonProperty] public int focus;
        [JsonProperty] public int pause;
        [JsonProperty] public int[] screen;
        [JsonProperty] public int[] audio;
        [JsonProperty] public int[] video;
        [JsonProperty] public int[] memory;
        [JsonProperty] public int[] font;
        [JsonProperty] public long memoryObservedMs;
        [JsonProperty] public int coverage;
        [JsonProperty] public int dropped;
        [JsonProperty] public long[][] markers;

        internal DiagnosticContext Clone()
        {
            DiagnosticContext copy = (DiagnosticContext)MemberwiseClone();
            copy.screen = (int[])screen?.Clone();
            copy.audio = (int[])audio?.Clone();
            copy.video = (int[])video?.Clone();
            copy.memory = (int[])memory?.Clone();
            copy.font = (int[])font?.Clone();
            // markers is jagged, so Array.Clone alone would copy only the outer array and leave
            // each row shared; CloneMarkers copies the rows too.
            copy.markers = CloneMarkers(markers);
            return copy;
        }

        /// <summary>
        /// Two-level copy that returns null for null input; otherwise it builds a new outer array
        /// of the same length and clones each row, keeping null rows null. Example: {{1,2}, null}
        /// yields a new outer array holding a fresh {1,2} and a null.
        /// </summary>
        internal static long[][] CloneMarkers(long[][] source)
        {
            if (source == null)
                return null;
            long[][] copy = new long[source.Length][];
            for (int index = 0; index < source.Length; index++)
                copy[index] = (long[])source[index]?.Clone();
            return copy;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class DiagnosticOperation
    {
        [JsonProperty] public DiagnosticDomain domain;
        [JsonProperty] public DiagnosticOperationKind kind;
        [JsonProperty] public DiagnosticStage stage;
        [JsonProperty] public long id;
        [JsonProperty] public long parentId;
        [JsonProperty] public int generation;
        [JsonProperty] public int attempt;
        [JsonProperty] public int threadRole;
        [JsonProperty] public int resourceId;
        [JsonProperty] public int flags;
        /// <summary>
        /// count and status start at -1, so they serialize as -1 unless assigned.
        /// </summary>
        [JsonProperty] public int count = -1;
        [JsonProperty] public int[][] causes;
        [JsonProperty] public int status = -1;

        internal DiagnosticOperation Clone()
        {
            DiagnosticOperation copy = (DiagnosticOperation)MemberwiseClone();
            // With no causes, the shallow copy already holds null and can be returned as is.
            if (causes == null)
                return copy;
            // Same two-level copy as CloneMarkers, written inline for int rows, so no cause row is
            // shared with the source.
            copy.causes = new int[causes.Length][];
            for (int index = 0; index < causes.Length; index++)
                copy.causes[index] = (int[])causes[index]?.Clone();
            return copy;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class DiagnosticDetail
    {
        [JsonProperty] public long[][] markers;
        [JsonProperty] public int parserVersion;
        [JsonProperty] public int nativeKind;
        [JsonProperty] public long[] nativeValues;
        [JsonProperty] public int probeId;
        [JsonProperty] public DiagnosticProviderStatus probeStatus;
        [JsonProperty] public long[] probeValues;

        internal DiagnosticDetail Clone()
        {
            DiagnosticDetail copy = (DiagnosticDetail)MemberwiseClone();
            // Reuses the context helper so that marker rows are not shared with the source detail.
            copy.markers = DiagnosticContext.CloneMarkers(markers);
            copy.nativeValues = (long[])nativeValues?.Clone();
            copy.probeValues = (long[])probeValues?.Clone();
            return copy;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class ErrorTelemetryEventV2 : ErrorTelemetryEventV1
    {
        /// <summary>
        /// Orders 19 to 23 follow the base class's 0 to 18, so these sections are written after
        /// every version-1 field.
        /// </summary>
        [JsonProperty("recordKind", Order = 19)] public int recordKind;
        [JsonProperty("environment", Order = 20)] public DiagnosticEnvironment environment;
        [JsonProperty("context", Order = 21)] public DiagnosticContext context;
        [JsonProperty("operation", Order = 22)] public DiagnosticOperation operation;
        [JsonProperty("detail", Order = 23)] public DiagnosticDetail detail;

        internal override ErrorTelemetryEventV1 Clone()
        {
            // MemberwiseClone returns an object of the runtime type, so the cast holds and all
            // base fields come along. Each section is then replaced by its own deep copy, and null
            // sections stay null.
            ErrorTelemetryEventV2 copy = (ErrorTelemetryEventV2)MemberwiseClone();
            copy.environment = environment?.Clone();
            copy.context = context?.Clone();
            copy.operation = operation?.Clone();
            copy.detail = detail?.Clone();
            return copy;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class ErrorTelemetryDiagnosticsV1
    {
        /// <summary>
        /// Starts with the same fileType and schemaVersion keys, at Orders 0 and 1, as the event
        /// and batch records.
        /// </summary>
        [JsonProperty("fileType", Order = 0)] public string fileType;
        [JsonProperty("schemaVersion", Order = 1)] public int schemaVersion;
        [JsonProperty("totalPrunedEvents", Order = 2)] public long totalPrunedEvents;
        [JsonProperty("updatedAtUtc", Order = 3)] public string updatedAtUtc;
    }
}
