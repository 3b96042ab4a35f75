/*
 * Keeps chains of one-step save migrations for each domain and applies them in order to raise a
 * serialized payload from one schema version to a later one. Register stores one migration per
 * domain and source version. It rejects any migration that does not step from N to N+1 with N at
 * least 1. Migrate walks the chain step by step, feeding each output into the next migration. It
 * fails if a step is missing or if a step returns an empty payload.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace Utility.SaveData
{
    internal sealed class SaveDataMigrationRegistry
    {
        /// <summary>
        /// Keyed by domain, then by FromSchemaVersion. Every step must go from N to N+1, so the
        /// source version alone identifies a step within a domain.
        /// </summary>
        private readonly Dictionary<SaveDataDomain, Dictionary<int, ISaveDataMigration>> _migrations = new();

        internal SaveDataMigrationRegistry()
        {
        }

        internal SaveDataMigrationRegistry(params ISaveDataMigration[]? migrations)
        {
            if (migrations == null) return;
            foreach (ISaveDataMigration migration in migrations)
            {
                Register(migration);
            }
        }

        internal void Register(ISaveDataMigration migration)
        {
            if (migration == null) throw new ArgumentNullException(nameof(migration));
            if (migration.FromSchemaVersion < 1 ||
                migration.ToSchemaVersion != migration.FromSchemaVersion + 1)
            {
                throw new ArgumentException("Save migrations must advance exactly one positive schema version.", nameof(migration));
            }

            if (!_migrations.TryGetValue(migration.Domain, out var schemaMigrations))
            {
                schemaMigrations = new Dictionary<int, ISaveDataMigration>();
                _migrations.Add(migration.Domain, schemaMigrations);
            }

            // A second migration for the same domain and source version is rejected rather than
            // replacing the first, so each chain stays unambiguous.
            if (schemaMigrations.ContainsKey(migration.FromSchemaVersion))
            {
                throw new InvalidOperationException(
                    $"A migration is already registered. Domain={migration.Domain}, " +
                    $"FromSchema={migration.FromSchemaVersion}");
            }

            schemaMigrations.Add(migration.FromSchemaVersion, migration);
        }

        internal byte[] Migrate(
            SaveDataDomain domain,
            int fromSchemaVersion,
            int toSchemaVersion,
            byte[] sourcePayload,
            ES3Settings plainSettings)
        {
            if (sourcePayload == null) throw new ArgumentNullException(nameof(sourcePayload));
            if (plainSettings == null) throw new ArgumentNullException(nameof(plainSettings));
            // Equal versions are allowed. The loop then never runs, and the same sourcePayload
            // array is returned.
            if (fromSchemaVersion < 1 || toSchemaVersion < fromSchemaVersion)
            {
                throw new ArgumentOutOfRangeException(nameof(fromSchemaVersion));
            }

            int currentSchemaVersion = fromSchemaVersion;
            byte[] payload = sourcePayload;
            // Example: going from 1 to 3 looks up the step keyed 1 (1 to 2), then the step keyed 2
            // (2 to 3). If step 2 is missing, the exception comes after step 1 has already run,
            // and no partial result is returned.
            while (currentSchemaVersion < toSchemaVersion)
            {
                if (!_migrations.TryGetValue(domain, out var schemaMigrations) ||
                    !schemaMigrations.TryGetValue(currentSchemaVersion, out var migration))
                {
                    throw new InvalidOperationException(
                        $"No sequential save migration is registered. Domain={domain}, " +
                        $"FromSchema={currentSchemaVersion}, TargetSchema={toSchemaVersion}");
                }

                payload = migration.MigratePayload(payload, plainSettings);
                // Each step's output is checked before it feeds the next step, so the error names
                // the schema version whose migration produced the empty result.
                if (payload == null || payload.Length == 0)
                {
                    throw new InvalidOperationException(
                        $"Migration produced an empty payload. Domain={domain}, FromSchema={currentSchemaVersion}");
                }
                currentSchemaVersion = migration.ToSchemaVersion;
            }

            return payload;
        }
    }
}
