/*
 * Keeps a sticky flag that records whether the running game shows signs of mod loading, reported
 * together with a detection version. A scan runs after assemblies load and lazily on the first
 * GetSnapshot, and Refresh can repeat it. RecordDetection ORs each result into shared state under
 * a lock, so once set the flag stays true until the reset at subsystem registration. A scan
 * combines Unity's genuine check, loader folders and files in the top level of the install, and
 * loaded assembly names. Each probe catches its own exceptions and treats failure as not detected,
 * and every entry point returns a false snapshot when telemetry is disabled. The file also holds a
 * read-result type that keeps its own copy of a body's bytes along with their SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Telemetry
{
    public readonly struct ModDetectionSnapshot
    {
        public bool ModDetected { get; }
        public int DetectionVersion { get; }

        internal ModDetectionSnapshot(bool modDetected, int detectionVersion)
        {
            ModDetected = modDetected;
            DetectionVersion = detectionVersion;
        }
    }

    public static class ModDetectionService
    {
        /// <summary>
        /// Stamped into every snapshot, including the false ones returned when telemetry is
        /// disabled.
        /// </summary>
        public const int DetectionVersion = 1;

        /// <summary>
        /// Guards both _hasScanned and _modDetected, which are always read and written together.
        /// </summary>
        private static readonly object GATE = new object();
        private static bool _hasScanned;
        private static bool _modDetected;

        /// <summary>
        /// Clears the static state at subsystem registration, ahead of the after-assemblies-loaded
        /// scan, so a new run in the same domain starts unscanned.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            lock (GATE)
            {
                _hasScanned = false;
                _modDetected = false;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void DetectAtStartup()
        {
            if (!BaseSystem.BuildDefinition.IsTelemetryEnabled())
                return;

            Refresh();
        }

        /// <summary>
        /// Returns the sticky report-time projection. Runs a Steam-build-only scan if needed.
        /// All detector failures are isolated so gameplay initialization never depends on this service.
        /// </summary>
        public static ModDetectionSnapshot GetSnapshot()
        {
            if (!BaseSystem.BuildDefinition.IsTelemetryEnabled())
                return new ModDetectionSnapshot(false, DetectionVersion);

            lock (GATE)
            {
                // The lock covers only this check, so the scan itself runs unlocked. Two callers
                // may both scan, which does no harm because RecordDetection only ORs results.
                if (_hasScanned)
                    return new ModDetectionSnapshot(_modDetected, DetectionVersion);
            }

            return Refresh();
        }

        /// <summary>
        /// Performs or repeats a Steam-build-only local detection scan.
        /// </summary>
        public static ModDetectionSnapshot Refresh()
        {
            if (!BaseSystem.BuildDefinition.IsTelemetryEnabled())
                return new ModDetectionSnapshot(false, DetectionVersion);

            bool detected = DetectCurrentEnvironment();
            return RecordDetection(detected);
        }

        internal static ModDetectionSnapshot RecordDetection(bool detected)
        {
            lock (GATE)
            {
                _hasScanned = true;
                // OR makes detection sticky: a true scan followed by a false one still reports
                // true.
                _modDetected |= detected;
                return new ModDetectionSnapshot(_modDetected, DetectionVersion);
            }
        }

        private static bool DetectCurrentEnvironment()
        {
            // All three probe arguments are evaluated before Detect runs, but the assembly-name
            // sequence is lazy and is enumerated only if the earlier checks in Detect are false.
            return ModDetectionRules.Detect(
                TryGetInstallationRoot(),
                GetLoadedAssemblyNames(),
                HasUnityIntegrityFailure());
        }

        private static string TryGetInstallationRoot()
        {
            try
            {
                string dataPath = Application.dataPath;
                if (string.IsNullOrWhiteSpace(dataPath))
                    return null;

                // Takes the parent of the data folder, i.e. the folder that contains it. The
                // result is null if there is none or if any step throws.
                return Directory.GetParent(Path.GetFullPath(dataPath))?.FullName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Iterator that yields nothing if GetAssemblies throws, and skips single assemblies whose
        /// name cannot be read or is blank.
        /// </summary>
        private static IEnumerable<string> GetLoadedAssemblyNames()
        {
            Assembly[] assemblies;
            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch (Exception)
            {
                yield break;
            }

            foreach (Assembly assembly in assemblies)
            {
                string name;
                try
                {
                    name = assembly?.GetName().Name;
                }
                catch (Exception)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(name))
                    yield return name;
            }
        }

        private static bool HasUnityIntegrityFailure()
        {
            try
            {
                // Counts as a failure only when a genuine check is available and reports not
                // genuine.
                return Application.genuineCheckAvailable && !Application.genuine;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    internal static class ModDetectionRules
    {
        private static readonly string[] KNOWN_LOADER_DIRECTORIES =
        {
            "BepInEx",
            "MelonLoader",
            "Mods"
        };

        private static readonly string[] KNOWN_LOADER_FILES =
        {
            "doorstop_config.ini",
            ".doorstop_version",
            "winhttp.dll",
            "run_bepinex.sh",
            "libdoorstop.so"
        };

        internal static bool Detect(
            string installationRoot,
            IEnumerable<string> loadedAssemblyNames,
            bool unityIntegrityFailure)
        {
            return unityIntegrityFailure
                || HasKnownLoaderArtifact(installationRoot)
                || HasKnownModAssembly(loadedAssemblyNames);
        }

        /// <summary>
        /// Scans only the top level of the root, checking directories first. A listed file counts
        /// on its own, whereas "version.dll" counts only together with a listed file or directory.
        /// Any exception counts as not detected.
        /// </summary>
        internal static bool HasKnownLoaderArtifact(string installationRoot)
        {
            if (string.IsNullOrWhiteSpace(installationRoot))
                return false;

            try
            {
                if (!Directory.Exists(installationRoot))
                    return false;

                foreach (string directory in Directory.EnumerateDirectories(
                    installationRoot,
                    "*",
                    SearchOption.TopDirectoryOnly))
                {
                    if (ContainsIgnoreCase(KNOWN_LOADER_DIRECTORIES, Path.GetFileName(directory)))
                        return true;
                }

                bool hasStrongFileMarker = false;
                bool hasWinHttpMarker = false;
                foreach (string file in Directory.EnumerateFiles(
                    installationRoot,
                    "*",
                    SearchOption.TopDirectoryOnly))
                {
                    string fileName = Path.GetFileName(file);
                    if (ContainsIgnoreCase(KNOWN_LOADER_FILES, fileName))
                        hasStrongFileMarker = true;

                    if (string.Equals(fileName, "version.dll", StringComparison.OrdinalIgnoreCase))
                        hasWinHttpMarker = true;
                }

                return hasStrongFileMarker || (hasWinHttpMarker && HasDoorstopCompanion(installationRoot));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stops at the first matching name, so the lazy sequence may be only partly enumerated.
        /// </summary>
        internal static bool HasKnownModAssembly(IEnumerable<string> loadedAssemblyNames)
        {
            if (loadedAssemblyNames == null)
                return false;

            foreach (string assemblyName in loadedAssemblyNames)
            {
                if (IsKnownModAssemblyName(assemblyName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first two names must match exactly, ignoring case. The rest also accept dotted
        /// sub-names through HasNameOrPrefix.
        /// </summary>
        internal static bool IsKnownModAssemblyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            return string.Equals(name, "0Harmony", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "HarmonyLib", StringComparison.OrdinalIgnoreCase)
                || HasNameOrPrefix(name, "BepInEx")
                || HasNameOrPrefix(name, "MelonLoader")
                || HasNameOrPrefix(name, "MonoMod")
                || HasNameOrPrefix(name, "Il2CppInterop")
                || HasNameOrPrefix(name, "Il2CppAssemblyUnhollower");
        }

        private static bool HasDoorstopCompanion(string installationRoot)
        {
            foreach (string fileName in KNOWN_LOADER_FILES)
            {
                if (File.Exists(Path.Combine(installationRoot, fileName)))
                    return true;
            }

            foreach (string directoryName in KNOWN_LOADER_DIRECTORIES)
            {
                if (Directory.Exists(Path.Combine(installationRoot, directoryName)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For example, with expected "Foo", both "foo" and "Foo.Core" match but "FooBar" does not,
        /// because the prefix must be followed by a dot.
        /// </summary>
        private static bool HasNameOrPrefix(string value, string expected)
        {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(expected + ".", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsIgnoreCase(IEnumerable<string> values, string candidate)
        {
            foreach (string value in values)
            {
                if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Takes its own copy of the body bytes and returns a fresh copy from each BodyBytes read. A
    /// caller therefore cannot change the bytes that BodySha256 was computed from.
    /// </summary>
    internal sealed class RunAnalyticsPayloadV2ReadResult
    {
        private readonly byte[] _bodyBytes;

        internal RunAnalyticsPayloadV2ReadStatus Status { get; }
        internal RunAnalyticsPayloadV2 Value { get; }
        internal byte[] BodyBytes => (byte[])_bodyBytes.Clone();
        internal string BodySha256 { get; }
        internal long? FoundSchemaVersion { get; }
        internal string FailureReason { get; }

        internal RunAnalyticsPayloadV2ReadResult(
            RunAnalyticsPayloadV2ReadStatus status,
            RunAnalyticsPayloadV2 value,
            byte[] bodyBytes,
            long? foundSchemaVersion,
            string failureReason)
        {
            Status = status;
            Value = value;
            // A null body throws ArgumentNullException before the hash is computed.
            _bodyBytes = (byte[])(bodyBytes ?? throw new ArgumentNullException(nameof(bodyBytes))).Clone();
            BodySha256 = RunAnalyticsPayloadV2Codec.CalculateSha256(_bodyBytes);
            FoundSchemaVersion = foundSchemaVersion;
            FailureReason = failureReason;
        }
    }
}
