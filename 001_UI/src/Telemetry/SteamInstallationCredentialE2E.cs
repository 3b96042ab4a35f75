/*
 * Defines the on-disk JSON shape of an installation credential file and the in-memory form a
 * stored credential is read into. With OptIn serialization only the JsonProperty fields are
 * written, in the fixed Order given.
 */
using System;
using Newtonsoft.Json;

namespace Telemetry
{
    /// <summary>
    /// Without explicit names each field's own name is its JSON key, so renaming a field changes
    /// the file format.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class InstallationCredentialFileV1
    {
        [JsonProperty(Order = 0)] public string fileType = null!;
        [JsonProperty(Order = 1)] public int schemaVersion;
        [JsonProperty(Order = 2)] public string buildVariant = null!;
        [JsonProperty(Order = 3)] public string installationId = null!;
        [JsonProperty(Order = 4)] public uint appId;
        [JsonProperty(Order = 5)] public int credentialVersion;
        [JsonProperty(Order = 6)] public string expiresAtUtc = null!;
        [JsonProperty(Order = 7)] public string credential = null!;
    }

    /// <summary>
    /// The expiry is a DateTimeOffset here, while the file keeps it as a string.
    /// </summary>
    internal readonly struct StoredInstallationCredential
    {
        internal StoredInstallationCredential(
            string installationId,
            uint appId,
            int credentialVersion,
            DateTimeOffset expiresAtUtc,
            string credential)
        {
            InstallationId = installationId;
            AppId = appId;
            CredentialVersion = credentialVersion;
            ExpiresAtUtc = expiresAtUtc;
            Credential = credential;
        }

        internal string InstallationId { get; }
        internal uint AppId { get; }
        internal int CredentialVersion { get; }
        internal DateTimeOffset ExpiresAtUtc { get; }
        internal string Credential { get; }
    }
}
