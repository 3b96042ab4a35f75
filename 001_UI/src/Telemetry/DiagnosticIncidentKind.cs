/*
 * Incident category attached to diagnostics; None, the zero value, marks no incident.
 */
namespace Telemetry
{
    internal enum DiagnosticIncidentKind
    {
        None,
        ContentCorrelation,
        AudioTransition,
        GraphicsFault
    }
}
