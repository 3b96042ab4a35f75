namespace GameState
{
    /// <summary>
    /// ゲームの遊び方の種類
    /// </summary>
    public enum GameMode
    {
        /// <summary>
        /// 通常ゲーム
        /// </summary>
        NormalGame = 0,

        /// <summary>
        /// 勘定
        /// </summary>
        Reckoning = 1,

        /// <summary>
        /// 特殊ミッション
        /// </summary>
        SpecialMission = 2,

        /// <summary>
        /// チュートリアルゲーム
        /// </summary>
        TutorialGame = 3,
    }
}
