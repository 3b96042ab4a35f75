namespace Input
{
    /// <summary>
    /// クリックエフェクト種別
    /// </summary>
    public enum ClickEffect
    {
        /// <summary>
        /// 無し
        /// </summary>
        Undefined = -1,

        /// <summary>
        /// 当たった際の反動
        /// </summary>
        HitRebound = 0,

        /// <summary>
        /// 数
        /// </summary>
        Num,
    }
}
