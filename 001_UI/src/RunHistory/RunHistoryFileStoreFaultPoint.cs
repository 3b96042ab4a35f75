/*
 * Two fault stages around the atomic replace of a saved file.
 */
namespace RunHistory
{
    /// <summary>終了保存の故障注入用段階。</summary>
    internal enum RunHistoryFileStoreFaultPoint
    {
        AfterAtomicCommitBeforeVerification,
        BeforeAtomicReplace
        
    }
}
