namespace GameState
{
    /// <summary>
    /// ゲームの終了理由。
    /// </summary>
    public enum EndReason
    {
        /// <summary>
        /// Undefined is -1, so Win takes 0, Lose 1 and Dispose 2.
        /// </summary>
        Undefined = -1,
        Win,
        Lose,
        Dispose,
    }
}
