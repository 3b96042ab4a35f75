/*
 * One column of the debug UI: a header plus the units whose buttons go under it.
 */
using System.Collections.Generic;

namespace ObbeVo
{
    // Debug UIの縦1列分の表示・実行単位。複数列を横並びにする場合も、この列単位を増やして配置する。
    public sealed class DebugUIExecutionColumn
    {
        public DebugUIExecutionColumn(string header, IEnumerable<DebugUIExecutionUnit> units)
        {
            Header = header;
            // A null unit list becomes an empty array, so callers can always enumerate Units.
            Units = units ?? System.Array.Empty<DebugUIExecutionUnit>();
        }

        public string Header { get; }
        public IEnumerable<DebugUIExecutionUnit> Units { get; }
    }
}
