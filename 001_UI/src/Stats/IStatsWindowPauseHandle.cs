/*
 * Lets the stats window enter and leave its own pause span.
 */
namespace Stats
{
    /// <summary>統計ウィンドウが自分自身だけの一時停止区間を扱う窓口</summary>
    public interface IStatsWindowPauseHandle
    {
        void Pause();
        void ExitPause();
    }
}
