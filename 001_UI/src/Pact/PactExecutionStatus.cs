using GameState;
using PactConstants;

namespace Pact
{
    /// <summary> 契約実行の状態を表す。 </summary>
    public enum PactExecutionStatus
    {
        /// <summary> 未実行 </summary>
        NotExecuted,
        /// <summary> ユーザー操作によりCommit前に実体化を取消した。 </summary>
        CanceledBeforeCommit,
        /// <summary> Commit前に取消可能な失敗が起きた。 </summary>
        FailedBeforeCommit,
        /// <summary> Commit済み </summary>
        Committed,
        /// <summary> Commit済みだが実体が不完全 </summary>
        CommittedWithError
    }
}
