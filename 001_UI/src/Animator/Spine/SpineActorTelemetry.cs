/*
 * Forwards each diagnostic failure that SpineActorScheduler reports to error telemetry, wrapped as
 * an InvalidOperationException. Registration runs automatically after assemblies load.
 */
using System;
using Spine.Unity;
using Telemetry;
using UnityEngine;

namespace Animator.Spine
{
    // Observability only: do not retry callbacks here.
    internal static class SpineActorTelemetry
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        internal static void Initialize()
        {
            // Removing the handler first keeps a single subscription if Initialize runs again.
            Shutdown();
            SpineActorScheduler.DiagnosticFailure += Capture;
        }

        internal static void Shutdown()
        {
            SpineActorScheduler.DiagnosticFailure -= Capture;
        }

        private static void Capture(string diagnostic)
        {
            ErrorTelemetryRuntime.CaptureObservedFailure(
                "Spine actor isolated failure.",
                new InvalidOperationException(diagnostic), default);
        }
    }
}
