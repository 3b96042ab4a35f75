namespace Input.PlayerAction
{
    /// <summary>
    /// Cancelの処理対象レイヤー
    /// </summary>
    public enum CancelTargetLayer
    {
        /// <summary>
        /// メニューフォールバック（UI > 世界 > メニューの順で最初に反応する処理を実行）
        /// </summary>
        MenuFallback = 0,
        
        /// <summary>
        /// 世界での削除
        /// </summary>
        World = 1,
        
        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        Window =2 ,
    }
}
