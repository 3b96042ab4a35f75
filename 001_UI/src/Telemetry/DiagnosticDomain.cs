/*
 * The broad area a diagnostic belongs to, with Unknown as the zero default.
 */
namespace Telemetry
{
    /// <summary>一般診断のdomain</summary>
    internal enum DiagnosticDomain
    {
        Unknown,
        Lifecycle,
        Graphics,
        Storage,
        Content,
        Placement,
        Media,
        Text
    }
}
