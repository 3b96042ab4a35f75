/*
 * A reward that is granted with a result, described in text, identified by an ID and a sprite, and
 * can be cloned.
 */
using UnityEngine;

namespace Items.IRewards
{
    public interface IReward
    {
        public RewardGrantResult GrantReward();
        public string Description {get;}
        IReward Clone();
        public string GetRewardID();
        public Sprite GetRewardSprite();
    }
}
