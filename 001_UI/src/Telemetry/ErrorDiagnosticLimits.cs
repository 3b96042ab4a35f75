/*
 * Fixed caps for error diagnostics, mostly byte budgets and counts.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Telemetry
{
    /// <summary>エラー診断の固定上限値</summary>
    internal static class ErrorDiagnosticLimits
    {
        internal const int Version = 2; 
        internal const int CollectorVersion = 1;
        internal const int EnvironmentBytes = 1024;
        internal const int ContextBytes = 1024;
        internal const int OperationBytes = 1024;
        internal const int DetailBytes = 4096;
        internal const int DetailsPerLaunch = 16;
        /// <summary>
        /// 64 * 1024 = 65,536 bytes of detail per launch; at the 4096-byte cap per detail, that
        /// fits exactly 16 full details, the same as DetailsPerLaunch.
        /// </summary>
        internal const int DetailBytesPerLaunch = 64 * 1024;
        /// <summary>
        /// 256 * 1024 = 262,144 bytes, four times the per-launch detail budget.
        /// </summary>
        internal const int PendingDetailBytes = 256 * 1024;
        internal const int OutcomesPerLaunch = 16;
        internal const int SnapshotSlots = 64;
        internal const int RingRecords = 256;
        internal const int CommonMarkers = 8;
        internal const int DetailMarkers = 32;
        internal const int HistorySeconds = 60;
        internal const int ExtraDetailSlots = 8;
    }
}
