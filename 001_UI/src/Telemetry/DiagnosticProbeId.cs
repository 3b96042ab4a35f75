/*
 * Probe identifiers with explicit values; IncidentEvidenceV1, at 3, is the only entry besides
 * None.
 */
namespace Telemetry
{
    internal enum DiagnosticProbeId
    {
        None = 0,
        IncidentEvidenceV1 = 3
    }
}
