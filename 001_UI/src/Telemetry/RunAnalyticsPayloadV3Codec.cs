namespace Telemetry
{
    /// <summary>
    /// Version 3 run analytics bytes, through the shared V2 codec pipeline with the version 3
    /// validator.
    /// </summary>
    internal static class RunAnalyticsPayloadV3Codec
    {
        internal static byte[] Serialize(RunAnalyticsPayloadV3 value)
        {
            return RunAnalyticsPayloadV2Codec.SerializeValidated(value, RunAnalyticsPayloadV3Validation.Validate(value));
        }

        internal static bool TryRead(byte[] bytes, out RunAnalyticsPayloadV3 value)
        {
            return RunAnalyticsPayloadV2Codec.TryRead(
                bytes,
                RunAnalyticsPayloadV3Schema.Version,
                RunAnalyticsPayloadV3Validation.Validate,
                out value);
        }
    }
}
