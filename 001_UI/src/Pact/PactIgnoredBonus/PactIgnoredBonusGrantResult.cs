namespace Pact.PactIgnoredBonus
{
    /// <summary> 契約実行時に付与した未選択ボーナスの結果 </summary>
    public sealed class PactIgnoredBonusGrantResult
    {
        public PactIgnoredBonusGrantResult(
            PactIgnoredBonusType bonusType,
            string rewardKind,
            string rewardID,
            int offeredCount,
            int grantedCount)
        {
            BonusType = bonusType;
            RewardKind = rewardKind;
            RewardID = rewardID;
            OfferedCount = offeredCount;
            GrantedCount = grantedCount;
        }

        public PactIgnoredBonusType BonusType { get; }
        /// <summary>
        /// "Item" or "Tag", the same kinds the offer snapshots use.
        /// </summary>
        public string RewardKind { get; }
        public string RewardID { get; }
        /// <summary>
        /// Count shown on the card; GrantedCount is 0 when no recorder took the reward.
        /// </summary>
        public int OfferedCount { get; }
        public int GrantedCount { get; }
    }
}
