/*
 * Source of the current UTC time stamped on run history records.
 */
using System;

namespace RunHistory
{
    /// <summary>記録時刻の取得元。</summary>
    internal interface IRunHistoryClock
    {
        DateTimeOffset UtcNow { get; }
    }

}
