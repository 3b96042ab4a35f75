/*
 * Defines the result of a versioned load and two exceptions for load failures.
 */
using System;

namespace Utility.SaveData
{
    /// <summary>
    /// Immutable: the payload, whether it should be saved again, and its revision are fixed at
    /// construction.
    /// </summary>
    internal readonly struct VersionedSaveLoadResult<TPayload>
    {
        internal TPayload Payload { get; }
        internal bool RequiresSave { get; }
        internal long Revision { get; }

        internal VersionedSaveLoadResult(
            TPayload payload,
            bool requiresSave,
            long revision)
        {
            Payload = payload;
            RequiresSave = requiresSave;
            Revision = revision;
        }
    }

    internal sealed class SaveDataFutureSchemaException : Exception
    {
        internal SaveDataDomain Domain { get; }
        internal int FoundSchemaVersion { get; }
        internal int SupportedSchemaVersion { get; }

        /// <summary>
        /// The path appears only in the message; no property keeps it.
        /// </summary>
        internal SaveDataFutureSchemaException(
            SaveDataDomain domain,
            int foundSchemaVersion,
            int supportedSchemaVersion,
            string path)
            : base(
                "A newer save schema cannot be opened without risking data loss. " +
                $"Domain={domain}, Found={foundSchemaVersion}, " +
                $"Supported={supportedSchemaVersion}, Path={path}")
        {
            Domain = domain;
            FoundSchemaVersion = foundSchemaVersion;
            SupportedSchemaVersion = supportedSchemaVersion;
        }
    }

    internal sealed class SaveDataLoadException : Exception
    {
        /// <summary>
        /// Wraps a lower-level failure with a message, and the original exception stays available
        /// as InnerException.
        /// </summary>
        internal SaveDataLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
