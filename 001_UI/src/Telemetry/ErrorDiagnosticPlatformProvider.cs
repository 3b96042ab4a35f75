/*
 * Builds a picture of the platform, processor architecture, OS version, memory and graphics device
 * at startup. It then keeps the graphics part current by reading fixed-layout snapshots from a
 * native helper library. Initialize must run first: it fills Environment in place, reads the OS
 * version and, only for graphics API code 1, registers the native render event and issues plugin
 * event 1. After that, PollCachedDevice compares each snapshot with the last one it saw and, on a
 * change, publishes a cloned Environment and a new GraphicsIncident. RequestGraphicsIncident
 * issues plugin event 2 at most once per device epoch, and a failed native read turns the native
 * path off for good.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Telemetry
{
    /// <summary>
    /// Gathers platform, OS and graphics facts into a DiagnosticEnvironment, and reads graphics
    /// device and incident snapshots from the native ZalraliaDeviceDiagnostics helper. Environment is
    /// replaced with a clone on change rather than edited in place, except during Initialize.
    /// </summary>
    internal sealed class ErrorDiagnosticPlatformProvider
    {
        /// <summary>
        /// Must equal the version field the native side writes; PollCachedDevice treats any other
        /// version as a failure.
        /// </summary>
        internal const int NativeSnapshotVersion = 2;
        /// <summary>
        /// This is the size of NativeSnapshot, since 22 four-byte ints make 88 bytes.
        /// PollCachedDevice checks the managed layout against it and also passes it to the native
        /// reader as the buffer size.
        /// </summary>
        internal const int NativeSnapshotByteSize = 88;

        /// <summary>
        /// Sequential layout makes the field order the binary layout. Fields can only be reordered,
        /// added or removed together with the native writer, NativeSnapshotByteSize and
        /// NativeSnapshotVersion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSnapshot
        {
            internal int version;
            internal int status;
            internal int epoch;
            internal int api;
            internal int featureLevel;
            internal int vendorId;
            internal int deviceId;
            internal int driverStatus;
            internal int driverSource;
            internal int driver0;
            internal int driver1;
            internal int driver2;
            internal int driver3;
            internal int queryResult;
            internal int incidentStatus;
            internal int incidentEpoch;
            internal int incidentSequence;
            internal int removedReason;
            internal int memoryStatus;
            internal int budgetBand;
            internal int usageBand;
            internal int availableBand;
        }

        /// <summary>
        /// Accepts only the exact reported shape, such as "Windows 10 (10.0.19045) 64bit", which
        /// captures 10, 0 and 19045. The 10 ms timeout bounds matching time and throws on overrun,
        /// and TryParseWindowsVersion catches that throw.
        /// </summary>
        private static readonly Regex WINDOWS_VERSION = new Regex(
            @"^Windows (?:7|8|8\.1|10|11) \((\d{1,5})\.(\d{1,5})\.(\d{1,9})\) (?:32|64)bit$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(10));

        /// <summary>
        /// These five fields hold the last values PollCachedDevice saw and use for change
        /// detection. Starting at -1 makes the first snapshot count as a change unless all five
        /// come back as -1.
        /// </summary>
        private int _nativeEpoch = -1;
        private int _nativeStatus = -1;
        private int _nativeDriverStatus = -1;
        private int _nativeIncidentSequence = -1;
        private int _nativeIncidentStatus = -1;
        /// <summary>
        /// Holds the device epoch for which an incident request was last sent, or -1, so each epoch
        /// gets at most one request.
        /// </summary>
        private int _requestedIncidentEpoch = -1;
        /// <summary>
        /// Set once the native render event is registered and cleared for good by any failed read;
        /// it gates both polling and incident requests.
        /// </summary>
        private bool _nativeAvailable;
        /// <summary>
        /// Holds the native render callback, which is passed to GL.IssuePluginEvent so the native
        /// work runs on Unity's render thread.
        /// </summary>
        private IntPtr _renderEvent = IntPtr.Zero;

        [DllImport("ZalraliaDeviceDiagnostics", CallingConvention = CallingConvention.StdCall, EntryPoint = "ZalraliaDiagnosticsOsVersion")]
        private static extern int ZalraliaDiagnosticsOsVersion(out int major, out int minor, out int build);

        [DllImport("ZalraliaDeviceDiagnostics", CallingConvention = CallingConvention.StdCall, EntryPoint = "ZalraliaDiagnosticsRenderEvent")]
        private static extern IntPtr ZalraliaDiagnosticsRenderEvent();

        [DllImport("ZalraliaDeviceDiagnostics", CallingConvention = CallingConvention.StdCall, EntryPoint = "ZalraliaDiagnosticsRead")]
        private static extern int ZalraliaDiagnosticsRead(out NativeSnapshot snapshot, int byteSize);

        internal DiagnosticEnvironment Environment { get; private set; }
        internal DiagnosticGraphicsIncident GraphicsIncident { get; private set; }

        /// <summary>
        /// Replaces Environment with an edited copy, so holders of the previous instance see no
        /// change, and stores negative ids as 0. Environment must already be set by Initialize.
        /// </summary>
        internal void SetSteamBuildId(int steamBuildId)
        {
            DiagnosticEnvironment next = Environment.Clone();
            next.steamBuildId = Math.Max(0, steamBuildId);
            Environment = next;
        }

        internal void Initialize(int steamBuildId)
        {
            // Starts with a fresh environment and a Disabled incident whose band fields are -1, so
            // both properties are non-null even if every probe below fails.
            Environment = new DiagnosticEnvironment { steamBuildId = Math.Max(0, steamBuildId) };
            GraphicsIncident = new DiagnosticGraphicsIncident(DiagnosticProviderStatus.Disabled, 0, 0, 0, DiagnosticProviderStatus.Disabled, -1, -1, -1);
            Guid manifestId;
            // next aliases Environment rather than cloning it, so each assignment below edits the
            // published object directly, as ObserveOs and StartNativeObservation also do.
            DiagnosticEnvironment next = Environment;
            // Platform, architecture and build id share one try. A throw here keeps the fields
            // already set and moves on to the later probes.
            try
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        next.platform = 1;
                        break;
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        next.platform = 2;
                        break;
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                        next.platform = 3;
                        break;
                    default:
                        next.platform = 4;
                        break;
                }
                switch (RuntimeInformation.ProcessArchitecture)
                {
                    case Architecture.X86: next.architecture = 1; break;
                    case Architecture.X64: next.architecture = 2; break;
                    case Architecture.Arm: next.architecture = 3; break;
                    case Architecture.Arm64: next.architecture = 4; break;
                    default: next.architecture = 0; break;
                }
                next.backend = 1;
                // Stores the build GUID only when it parses as 32 hex digits without separators
                // (format N) and is not Guid.Empty, written back in N form; otherwise manifestId
                // is left untouched.
                if (Guid.TryParseExact(Application.buildGUID, "N", out manifestId) && manifestId != Guid.Empty)
                    next.manifestId = manifestId.ToString("N");
            }
            catch { }

            // Runs outside the try above, so the OS probe still happens when a platform check
            // throws.
            ObserveOs();

            // System memory comes in MiB, so 16384 gives band 14; a failure stores -1.
            try { next.ramBand = CapacityBand(SystemInfo.systemMemorySize); } catch { next.ramBand = -1; }
            try
            {
                next.graphicsMemoryBand = CapacityBand(SystemInfo.graphicsMemorySize);
                next.vendorId = SafePciId(SystemInfo.graphicsDeviceVendorID);
                next.deviceId = SafePciId(SystemInfo.graphicsDeviceID);
                next.graphicsApi = ApiCode(SystemInfo.graphicsDeviceType);
                // A Null device type means there is no graphics device to describe. Driver status
                // starts as Unsupported, and only the native path raises it.
                next.graphicsStatus = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                    ? DiagnosticProviderStatus.Unsupported
                    : DiagnosticProviderStatus.Ready;
                next.driverStatus = DiagnosticProviderStatus.Unsupported;
            }
            catch
            {
                next.graphicsStatus = DiagnosticProviderStatus.Failed;
                // The chained assignment puts -1 in all three fields.
                next.graphicsMemoryBand = next.vendorId = next.deviceId = -1;
                next.driverStatus = DiagnosticProviderStatus.Failed;
            }
            // Must follow the graphics block, because it reads graphicsApi, which ApiCode sets to
            // 1 only for Direct3D11.
            StartNativeObservation();
        }

        /// <summary>
        /// Runs the string through WINDOWS_VERSION and parses the three captured groups.
        /// NumberStyles.None accepts digits only, and the regex caps the groups at 5, 5 and 9
        /// digits, so each fits an int. Null input, input over 128 characters, a mismatch or a
        /// regex timeout returns false with -1 outputs.
        /// </summary>
        internal static bool TryParseWindowsVersion(string reported, out int major, out int minor, out int build)
        {
            major = minor = build = -1;
            if (reported == null || reported.Length > 128) return false;
            try
            {
                Match match = WINDOWS_VERSION.Match(reported);
                return match.Success
                    && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)
                    && int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor)
                    && int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out build);
            }
            catch { major = minor = build = -1; return false; }
        }

        /// <summary>
        /// Writes OS status and version straight into Environment, so it belongs to the Initialize
        /// build-up. A missing library or entry point is reported as Unsupported and any other
        /// exception as Failed. The version fields are written only when the native result maps to
        /// Ready.
        /// </summary>
        private void ObserveOs()
        {
            Environment.osStatus = DiagnosticProviderStatus.Unsupported;
            try
            {
                int major, minor, build;
                // The native return code goes through Status, so codes outside 0 to 6 become
                // Unknown.
                Environment.osStatus = Status(ZalraliaDiagnosticsOsVersion(out major, out minor, out build));
                if (Environment.osStatus != DiagnosticProviderStatus.Ready) return;
                Environment.osMajor = major;
                Environment.osMinor = minor;
                Environment.osBuild = build;
            }
            catch (DllNotFoundException) { Environment.osStatus = DiagnosticProviderStatus.Unsupported; }
            catch (EntryPointNotFoundException) { Environment.osStatus = DiagnosticProviderStatus.Unsupported; }
            catch { Environment.osStatus = DiagnosticProviderStatus.Failed; }
        }

        /// <summary>
        /// Registers the native render event and asks the render thread for a first device reading
        /// with plugin event 1. A zero pointer marks the driver Failed and leaves native polling
        /// off. On success the driver status is Initializing until PollCachedDevice reads a
        /// snapshot.
        /// </summary>
        private void StartNativeObservation()
        {
            if (Environment.graphicsApi != 1) return;
            try
            {
                _renderEvent = ZalraliaDiagnosticsRenderEvent();
                if (_renderEvent == IntPtr.Zero)
                {
                    Environment.driverStatus = DiagnosticProviderStatus.Failed;
                    return;
                }
                Environment.driverStatus = DiagnosticProviderStatus.Initializing;
                // Set before issuing the event, so PollCachedDevice starts reading from its next
                // call.
                _nativeAvailable = true;
                GL.IssuePluginEvent(_renderEvent, 1);
            }
            catch (DllNotFoundException) { Environment.driverStatus = DiagnosticProviderStatus.Unsupported; }
            catch (EntryPointNotFoundException) { Environment.driverStatus = DiagnosticProviderStatus.Unsupported; }
            catch { Environment.driverStatus = DiagnosticProviderStatus.Failed; }
        }

        /// <summary>
        /// Asks the native side for an incident capture with plugin event 2 and returns true only
        /// when the event was issued. Requests are deduplicated per device epoch, with negative
        /// epochs treated as 0. For example, two calls while deviceEpoch is 3 issue one event.
        /// </summary>
        internal bool RequestGraphicsIncident()
        {
            if (!_nativeAvailable || _renderEvent == IntPtr.Zero || Environment.graphicsApi != 1)
                return false;
            int epoch = Math.Max(0, Environment.deviceEpoch);
            if (_requestedIncidentEpoch == epoch) return false;
            // Recorded before issuing, so a request that throws is not retried for this epoch
            // either.
            _requestedIncidentEpoch = epoch;
            try
            {
                GL.IssuePluginEvent(_renderEvent, 2);
                return true;
            }
            catch
            {
                // A failed issue publishes a Failed incident for this epoch with zero counters and
                // -1 memory bands.
                GraphicsIncident = new DiagnosticGraphicsIncident(DiagnosticProviderStatus.Failed, epoch, 0, 0, DiagnosticProviderStatus.Failed, -1, -1, -1);
                return false;
            }
        }

        /// <summary>
        /// Reads the native snapshot and returns true when Environment or GraphicsIncident was
        /// replaced; the publisher turns that into a graphics mark. It returns false when native
        /// reading is off or none of the five tracked fields changed. Changes only in other fields,
        /// such as the memory bands, are therefore not picked up until a tracked field moves.
        /// </summary>
        internal bool PollCachedDevice()
        {
            if (!_nativeAvailable) return false;
            try
            {
                NativeSnapshot snapshot;
                // A layout size mismatch, a read result other than 1 or a different version all go
                // to the catch below, which disables native reading.
                if (Marshal.SizeOf<NativeSnapshot>() != NativeSnapshotByteSize
                    || ZalraliaDiagnosticsRead(out snapshot, NativeSnapshotByteSize) != 1
                    || snapshot.version != NativeSnapshotVersion)
                    throw new InvalidOperationException();

                if (snapshot.epoch == _nativeEpoch && snapshot.status == _nativeStatus
                    && snapshot.driverStatus == _nativeDriverStatus
                    && snapshot.incidentSequence == _nativeIncidentSequence
                    && snapshot.incidentStatus == _nativeIncidentStatus)
                    return false;
                _nativeEpoch = snapshot.epoch;
                _nativeStatus = snapshot.status;
                _nativeDriverStatus = snapshot.driverStatus;
                _nativeIncidentSequence = snapshot.incidentSequence;
                _nativeIncidentStatus = snapshot.incidentStatus;

                DiagnosticEnvironment next = Environment.Clone();
                // The memory band read at startup is kept only while the stored epoch is 0 or
                // equals the new one; moving away from a nonzero epoch clears it to -1.
                if (snapshot.epoch != next.deviceEpoch && next.deviceEpoch != 0)
                    next.graphicsMemoryBand = -1;
                next.deviceEpoch = snapshot.epoch;
                next.graphicsStatus = Status(snapshot.status);
                next.graphicsApi = snapshot.api;
                next.vendorId = snapshot.vendorId;
                next.deviceId = snapshot.deviceId;
                next.featureLevel = snapshot.featureLevel;
                next.driverStatus = Status(snapshot.driverStatus);
                next.driverSource = snapshot.driverSource;
                // The four driver version words are kept only when the driver status maps to
                // Ready; otherwise driverVersion is null.
                next.driverVersion = next.driverStatus == DiagnosticProviderStatus.Ready
                    ? new[] { snapshot.driver0, snapshot.driver1, snapshot.driver2, snapshot.driver3 }
                    : null;
                Environment = next;
                GraphicsIncident = new DiagnosticGraphicsIncident(
                    Status(snapshot.incidentStatus),
                    snapshot.incidentEpoch,
                    snapshot.incidentSequence,
                    snapshot.removedReason,
                    Status(snapshot.memoryStatus),
                    snapshot.budgetBand,
                    snapshot.usageBand,
                    snapshot.availableBand);
                // Once the native side reports an incident, its epoch is recorded as already
                // requested, so RequestGraphicsIncident does not ask again for it.
                if (snapshot.incidentSequence > 0)
                    _requestedIncidentEpoch = snapshot.incidentEpoch;
                return true;
            }
            catch
            {
                // The failure is permanent, so later polls return false at once. Returning true
                // lets the caller still record the Failed driver and incident.
                _nativeAvailable = false;
                DiagnosticEnvironment next = Environment.Clone();
                next.driverStatus = DiagnosticProviderStatus.Failed;
                next.driverVersion = null;
                next.driverSource = 0;
                Environment = next;
                GraphicsIncident = new DiagnosticGraphicsIncident(DiagnosticProviderStatus.Failed, next.deviceEpoch, 0, 0, DiagnosticProviderStatus.Failed, -1, -1, -1);
                return true;
            }
        }

        /// <summary>
        /// Returns the smallest exponent whose power of two reaches the input, capped at 32: 1
        /// gives 0, 2 gives 1, 3 gives 2 and 16385 gives 15. Zero or negative input gives -1. The
        /// publisher reuses it for display counts, active video counts and byte totals converted to
        /// MiB.
        /// </summary>
        internal static int CapacityBand(long mebibytes)
        {
            if (mebibytes <= 0) return -1;
            int band = 0;
            for (long limit = 1; limit < mebibytes && band < 32; limit <<= 1, band++) { }
            return band;
        }

        /// <summary>
        /// PCI ids are 16-bit, so values outside 0 to 0xFFFF become -1.
        /// </summary>
        private static int SafePciId(int value) => value >= 0 && value <= 0xFFFF ? value : -1;

        /// <summary>
        /// Casts native status codes 0 to 6 directly onto the enum, which relies on matching
        /// underlying values; any other code becomes Unknown.
        /// </summary>
        private static DiagnosticProviderStatus Status(int value)
        {
            return value < 0 || value > 6
                ? DiagnosticProviderStatus.Unknown
                : (DiagnosticProviderStatus)value;
        }

        /// <summary>
        /// Gives a compact code for the active graphics API. OpenGLES3 and OpenGLCore share 5, a
        /// Null device is 0 and any unlisted type is 6. StartNativeObservation and
        /// RequestGraphicsIncident proceed only for code 1.
        /// </summary>
        private static int ApiCode(GraphicsDeviceType value)
        {
            switch (value)
            {
                case GraphicsDeviceType.Direct3D11: return 1;
                case GraphicsDeviceType.Direct3D12: return 2;
                case GraphicsDeviceType.Vulkan: return 3;
                case GraphicsDeviceType.Metal: return 4;
                case GraphicsDeviceType.OpenGLES3:
                case GraphicsDeviceType.OpenGLCore: return 5;
                case GraphicsDeviceType.Null: return 0;
                default: return 6;
            }
        }
    }
}
