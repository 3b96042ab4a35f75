namespace Items
{
    /// <summary>
    /// 商行為の失敗理由。成功時は None を返す。
    /// </summary>
    public enum EconomyFailure
    {
        /// <summary>
        /// Success is 0, so a default value means no failure.
        /// </summary>
        None = 0,

        /// <summary>需要を満たせなかった</summary>
        DemandNotSatisfied = 1,

        /// <summary>受け取り容量が足りない</summary>
        InventoryFull = 2,

        /// <summary>契約または表示の設定が不正</summary>
        InvalidConfiguration = 3,

        /// <summary>市場や取引ソースが利用できない</summary>
        Unavailable = 4,
    }
}
