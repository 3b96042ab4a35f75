/*
 * Why a run ended: a clear, a time-up defeat, quitting, a debug outcome or an interruption.
 */
namespace RunHistory
{
    /// <summary>ゲーム終了の理由。</summary>
    internal enum GameEndReason
    {
        Cleared,
        DefeatTimeUp,
        ReturnedToTitle,
        ApplicationQuit,
        DebugWin,
        DebugLose,
        Interrupted
    }
}
