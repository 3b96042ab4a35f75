/*
 * Plain data holders with public fields and no behaviour. They describe a diagnostic operation,
 * and its seedFiles entries each pair a path with a sha256 string.
 */
namespace Utility.SaveData
{
    internal sealed class DiagnosticOperationRequest
    {
        public int schemaVersion;
        public string operationId;
        public string attemptId;
        public string nonce;
        public string expectedRoot;
        public string sourceFingerprint;
        public string buildFingerprint;
        public string executionKind;
        public string faultMode;
        public string telemetryMode;
        public string networkMode;
        public string networkProbeUrl;
        public string[] requiredSinks;
        public DiagnosticSeedFile[] seedFiles;
    }

    internal sealed class DiagnosticSeedFile
    {
        public string path;
        public string sha256;
    }
}
