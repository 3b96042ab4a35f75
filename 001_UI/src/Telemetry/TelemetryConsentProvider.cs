using BaseSystem;
using R3;
using Utility.SaveData;

namespace Telemetry
{
    /// <summary>
    /// Process-wide facade over TelemetryConsentStore for the current build. Every read goes to
    /// the file, so a decision saved by any store instance is seen at once; successful changes are
    /// published through Changed.
    /// </summary>
    public static class TelemetryConsentProvider
    {
        private static readonly Subject<TelemetryConsentSnapshot> CHANGED = new Subject<TelemetryConsentSnapshot>();

        internal static Observable<TelemetryConsentSnapshot> Changed => CHANGED;

        /// <summary>
        /// True only for an explicit, readable decision to send.
        /// </summary>
        public static bool IsEnabled => TryGet(out var snapshot) && snapshot.HasDecision && snapshot.IsEnabled;

        /// <summary>
        /// True when telemetry is on for this build and no readable decision exists; a corrupt
        /// file asks again, and saving the answer replaces it.
        /// </summary>
        public static bool RequiresDecision =>
            BuildDefinition.IsTelemetryEnabled() && !(TryGet(out var snapshot) && snapshot.HasDecision);

        internal static bool TryGet(out TelemetryConsentSnapshot snapshot)
        {
            snapshot = default;
            return TryCreateStore(out var store) && store.TryGet(out snapshot);
        }

        public static bool TrySetEnabled(bool enabled)
        {
            if (!TryCreateStore(out var store) || !store.TrySetEnabled(enabled, out var snapshot))
                return false;
            CHANGED.OnNext(snapshot);
            return true;
        }

        /// <summary>
        /// Telemetry-disabled builds never touch the disk; any failure to place the file below
        /// persistent data becomes false.
        /// </summary>
        private static bool TryCreateStore(out TelemetryConsentStore store)
        {
            store = null;
            if (!BuildDefinition.IsTelemetryEnabled())
                return false;
            try
            {
                store = new TelemetryConsentStore(
                    ApplicationStorageContext.PersistentDataRoot,
                    BuildDefinition.GetTelemetryDirectoryPath() + "/TelemetryConsent.json",
                    BuildDefinition.CurrentBuild.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
