namespace Items
{
    /// <summary>
    /// 資源Tagの現在有効値または初期値を読み取るための参照モード。
    /// </summary>
    public enum ItemTagValueMode
    {
        /// <summary>通常のゲームプレイ中の現在有効値。</summary>
        Runtime = 0,

        /// <summary>ゲーム開始直後に固定された初期値。</summary>
        Initial = 1,
    }
}
