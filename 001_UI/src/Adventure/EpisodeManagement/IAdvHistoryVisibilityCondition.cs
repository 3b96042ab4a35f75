namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// ADV履歴の表示条件判定インターフェース。
    /// </summary>
    public interface IAdvHistoryVisibilityCondition
    {
        /// <summary>条件を満たしている場合true</summary>
        bool IsSatisfied();
    }
}
