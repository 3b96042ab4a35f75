namespace GameState
{
    /// <summary>
    /// ゲーム終了処理インターフェース
    /// </summary>
    public interface IOnDisposeGame
    {
        /// <summary>
        /// ゲームが終了した際の処理（イベント購読解除など）
        /// </summary>
        void OnDisposeGame();
    }

    /// <summary>
    /// ゲームオーバー時の処理インターフェース
    /// </summary>
    public interface IOnLose
    {
        /// <summary>
        /// ゲームオーバー時の処理（ゲーム終了、スコア、リザルトの表示処理など）
        /// </summary>
        void OnLose();
    }

    /// <summary>
    /// ゲームクリア時の処理インターフェース
    /// </summary>
    public interface IOnWin
    {
        /// <summary>
        /// クリア時の処理（ゲーム終了、スコア、サイレンの演出、リザルトの表示処理など）
        /// </summary>
        void OnWin();
    }
    
    /// <summary>
    /// 一時停止ソースインターフェース
    /// </summary>
    public interface IPauseSource
    {
        /// <summary>
        /// ポーズ
        /// </summary>
        void Pause(IPauseSource source);

        /// <summary>
        /// ポーズ解除
        /// </summary>
        void ExitPause(IPauseSource source);
    }

    /// <summary>
    /// 返済条件要求プロバイダインターフェース
    /// </summary>
    public interface IRepaymentRequirementProvider
    {
        /// <summary>
        /// 返済要求を発行
        /// </summary>
        /// <param name="currentProgress">現在の返済進行度</param>
        /// <param name="targetProgress">終了する返済進行度</param>
        /// <param name="baseTargetCount">基礎値</param>
        /// <returns>返済条件(残り要求量)</returns>
        Items.ValueCountSettings.ValueCount CreateRequirement(int currentProgress, int targetProgress, int baseTargetCount);
    }
}
