namespace Telemetry
{
    /// <summary>
    /// Version 5 run analytics bytes, through the shared V2 codec pipeline with the version 5
    /// validator.
    /// </summary>
    internal static class RunAnalyticsPayloadV5Codec
    {
        internal static byte[] Serialize(RunAnalyticsPayloadV5 value)
        {
            return RunAnalyticsPayloadV2Codec.SerializeValidated(value, RunAnalyticsPayloadV5Validation.Validate(value));
        }

        internal static bool TryRead(byte[] bytes, out RunAnalyticsPayloadV5 value)
        {
            return RunAnalyticsPayloadV2Codec.TryRead(
                bytes,
                RunAnalyticsPayloadV5Schema.Version,
                RunAnalyticsPayloadV5Validation.Validate,
                out value);
        }
    }
}
