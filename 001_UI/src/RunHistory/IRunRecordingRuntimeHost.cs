/*
 * Contract for recording a run. A captured start context begins the run, and the end is anchored
 * and then finalized into a receipt. A pending earlier run can be recovered with or without an
 * explicit end context, which yields a nullable receipt. Two flags expose whether a run is active
 * and whether it is a tutorial game.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using RunHistory;
using Scene;

namespace RunHistory
{
    /// <summary>
    /// 実行中recording lifecycleの遷移契約。
    /// </summary>
    internal interface IRunRecordingRuntimeHost
    {
        bool HasActiveRun { get; }
        
        bool IsTutorialGame { get; }

        RunStartContext CaptureStartContext();
        
        UniTask<RunStartReceipt> BeginRunAsync(RunStartContext context,CancellationToken cancellationToken);

        UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(CancellationToken cancellationToken);
        UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(GameEndContext explicitEndContext,CancellationToken cancellationToken);
        
        /// <summary>run終了時点を固定する。</summary>
        void AnchorRunEnd(GameEndContext context);

        /// <summary>runを確定する。</summary>
        UniTask<RunFinalizeReceipt> FinalizeRunAsync(GameEndContext context,CancellationToken cancellationToken);
    }
}
