namespace Items.IDemands
{
    /// <summary>
    /// 連続依頼として、残り条件がある状態だけ次フェーズへ進める需要契約。
    /// </summary>
    public interface IProgressiveQuestDemand : IDemand
    {
        /// <summary>
        /// 達成済みでない現在フェーズだけを消費し、次フェーズが必要なときはtrueを返す。
        /// 達成済み後はfalseを返し、最終目標を進めない。
        /// </summary>
        bool TryConsumeCurrentGoal();
    }
}
