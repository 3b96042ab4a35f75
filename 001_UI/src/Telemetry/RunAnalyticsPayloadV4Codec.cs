namespace Telemetry
{
    /// <summary>
    /// Version 4 run analytics bytes, through the shared V2 codec pipeline with the version 4
    /// validator.
    /// </summary>
    internal static class RunAnalyticsPayloadV4Codec
    {
        internal static byte[] Serialize(RunAnalyticsPayloadV4 value)
        {
            return RunAnalyticsPayloadV2Codec.SerializeValidated(value, RunAnalyticsPayloadV4Validation.Validate(value));
        }

        internal static bool TryRead(byte[] bytes, out RunAnalyticsPayloadV4 value)
        {
            return RunAnalyticsPayloadV2Codec.TryRead(
                bytes,
                RunAnalyticsPayloadV4Schema.Version,
                RunAnalyticsPayloadV4Validation.Validate,
                out value);
        }
    }
}
