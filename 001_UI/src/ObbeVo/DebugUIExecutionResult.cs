/*
 * The message returned to the UI by a debug unit.
 */
namespace ObbeVo
{
    // DebugUIから実行した処理の結果。
    public sealed class DebugUIExecutionResult
    {
        public DebugUIExecutionResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
