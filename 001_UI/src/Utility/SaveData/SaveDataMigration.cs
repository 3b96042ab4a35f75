/*
 * The base for one step of a save migration: it deserializes the old payload, converts it with
 * Migrate, and serializes the result with the same ES3 settings. The constructor allows only steps
 * that raise the schema by exactly one, so a chain moves one version at a time. Domain and both
 * versions are kept for lookup and for error messages.
 */
using System;
using System.IO;

namespace Utility.SaveData
{
    internal abstract class SaveDataMigration<TFrom, TTo> : ISaveDataMigration
    {
        public SaveDataDomain Domain { get; }
        public int FromSchemaVersion { get; }
        public int ToSchemaVersion { get; }

        protected SaveDataMigration(
            SaveDataDomain domain,
            int fromSchemaVersion,
            int toSchemaVersion)
        {
            // Version 1 is the lowest. A step from 5 to 6 passes, while 5 to 7 or 0 to 1 throws.
            if (fromSchemaVersion < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(fromSchemaVersion));
            }

            if (toSchemaVersion != fromSchemaVersion + 1)
            {
                throw new ArgumentException(
                    "Save migrations must advance exactly one schema version.",
                    nameof(toSchemaVersion));
            }

            Domain = domain;
            FromSchemaVersion = fromSchemaVersion;
            ToSchemaVersion = toSchemaVersion;
        }

        public byte[] MigratePayload(byte[] sourcePayload, ES3Settings plainSettings)
        {
            if (sourcePayload == null)
            {
                throw new ArgumentNullException(nameof(sourcePayload));
            }

            if (plainSettings == null)
            {
                throw new ArgumentNullException(nameof(plainSettings));
            }

            TFrom source;
            try
            {
                source = ES3.Deserialize<TFrom>(sourcePayload, plainSettings);
            }
            catch (Exception exception) when (
                SaveDataSerializationFailure.IsContentFailure(exception))
            {
                // Only exceptions that SaveDataSerializationFailure counts as content failures are
                // wrapped as InvalidDataException naming the domain and schema; any other
                // exception propagates unchanged.
                throw new InvalidDataException(
                    "Migration source payload could not be deserialized. " +
                    $"Domain={Domain}, Schema={FromSchemaVersion}",
                    exception);
            }

            // A payload that deserializes to null is reported as an operation error, not as
            // invalid data.
            if (ReferenceEquals(source, null))
            {
                throw new InvalidOperationException(
                    $"Migration source payload is null. Domain={Domain}, Schema={FromSchemaVersion}");
            }

            // Subclasses may validate here and throw; nothing is serialized unless Migrate returns
            // a non-null object.
            TTo destination = Migrate(source);
            if (ReferenceEquals(destination, null))
            {
                throw new InvalidOperationException(
                    "Migration destination payload is null. " +
                    $"Domain={Domain}, Schema={ToSchemaVersion}");
            }
            return ES3.Serialize(destination, plainSettings);
        }

        protected abstract TTo Migrate(TFrom source);
    }
}
