namespace Stats
{
    /// <summary>アイテム生成・消費統計の区別</summary>
    public enum StatsItemFlowKind
    {
        /// <summary>生成アイテム</summary>
        Produced,

        /// <summary>消費アイテム</summary>
        Consumed
    }
}
