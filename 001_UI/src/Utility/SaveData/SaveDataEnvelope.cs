/*
 * A serializable record pairing a payload byte array with its domain name, schema version,
 * revision and the other metadata saved beside it.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    internal sealed class SaveDataEnvelope
    {
        public string domain;
        public int schemaVersion;
        public int buildVariant;
        public long revision;
        public string writerAppVersion;
        public long savedAtUtcTicks;
        public string payloadSha256;
        public byte[] payload;
    }
}
