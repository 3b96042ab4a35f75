/*
 * Called at named save stages, with the committed file path, to inject failures.
 */
namespace RunHistory
{
    /// <summary>決定的テスト用の故障注入フック</summary>
    internal interface IRunHistoryFileStoreFaultInjector
    {
        void Inject(RunHistoryFileStoreFaultPoint faultPoint, string committedPath);
    }
}
