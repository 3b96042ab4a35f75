/*
 * A reward that adds one fixed value count to a recorder. Tag counts bound for a
 * ResourceTagsRecorder use its TagCount overload, and everything else goes through the interface.
 * A null recorder or value count makes the grant do nothing and return Empty.
 */
using Items.Delivery;
using Items.ValueCountSettings;
using UnityEngine;

namespace Items.IRewards
{
    public class AddValueCountReward : RewardBase
    {
        public IValueCountRecorder TargetRecorder { get; private set; }

        public ValueCount RewardValueCount { get; private set; }

        /// <summary>
        /// The clone shares the same recorder and value-count instance.
        /// </summary>
        public override IReward Clone() =>
            new AddValueCountReward(TargetRecorder, RewardValueCount, Description);

        public AddValueCountReward(IValueCountRecorder targetRecorder,ValueCount rewardValueCount,string description="Add Resources")
            :base(description)
        {
            TargetRecorder = targetRecorder;
            RewardValueCount = rewardValueCount;
        }

        public override RewardGrantResult GrantReward()
        {
            // Nothing is recorded unless both the recorder and the value count are set.
            if (TargetRecorder != null && RewardValueCount != null)
            {
                // Same dispatch rule as the random variant: only a TagCount paired with a
                // ResourceTagsRecorder takes the typed path.
                if (TargetRecorder is ResourceTagsRecorder resourceTagsRecorder &&
                    RewardValueCount is TagCount tagCount)
                {
                    resourceTagsRecorder.AddRecord(tagCount);
                    return new RewardGrantResult(RewardValueCount);
                }
                else
                {
                    TargetRecorder.AddRecord(RewardValueCount);
                    return new RewardGrantResult(RewardValueCount);
                }
            }

            return RewardGrantResult.Empty;
        }

        /// <summary>
        /// Unlike GrantReward, the ID and sprite accessors need a non-null RewardValueCount.
        /// </summary>
        public override string GetRewardID()=>RewardValueCount.Key.GetID();

        public override Sprite GetRewardSprite() => RewardValueCount.GetSprite();
    }
}
