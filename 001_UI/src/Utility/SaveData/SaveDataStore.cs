/*
 * Declares the save data domains and the main and backup file roles. It also declares a migration
 * contract that rewrites one domain's payload bytes from a source schema version to a target
 * schema version, an observer that reports each load attempt's success or failure, and the results
 * of applying a run statistic.
 */
using System;
using Telemetry;

namespace Utility.SaveData
{
    internal enum SaveDataDomain
    {
        /// <summary>
        /// Domains start at 1, so default(SaveDataDomain) is 0 and matches no domain.
        /// </summary>
        Progress = 1,
        UserSettings = 2,
        DeviceSettings = 3
    }

    internal enum SaveDataLoadFileRole
    {
        Main,
        Backup
    }

    internal interface ISaveDataMigration
    {
        SaveDataDomain Domain { get; }
        int FromSchemaVersion { get; }
        int ToSchemaVersion { get; }

        byte[] MigratePayload(byte[] sourcePayload, ES3Settings plainSettings);
    }

    internal interface ISaveDataLoadProbeObserver
    {
        DiagnosticOperationToken Begin(SaveDataDomain domain, SaveDataLoadFileRole role);
        void Succeeded(DiagnosticOperationToken operation, int attempt, Exception firstFailure);
        void Failed(DiagnosticOperationToken operation, int attempt, Exception exception);
    }

    internal enum RunStatisticApplyResult
    {
        Applied,
        AlreadyApplied,
        GenerationMismatch
    }
}
