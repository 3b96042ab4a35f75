/*
 * Supplies the Guid used as a new run's ID.
 */
using System;

namespace RunHistory
{
    /// <summary>新しいrun IDを生成する。</summary>
    internal interface IRunIdGenerator
    {
        Guid NewRunId();
    }
}
