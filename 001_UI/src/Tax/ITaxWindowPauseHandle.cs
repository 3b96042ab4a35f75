namespace Tax
{
    /// <summary>Taxウィンドウが自分自身だけの一時停止区間を扱う窓口</summary>
    public interface ITaxWindowPauseHandle
    {
        /// <summary>
        /// Starts this window's own pause; pair it with ExitPause.
        /// </summary>
        void Pause();
        /// <summary>
        /// Ends the pause started by Pause.
        /// </summary>
        void ExitPause();
    }
}
