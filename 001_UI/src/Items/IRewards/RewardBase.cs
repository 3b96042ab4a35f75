/*
 * Abstract base for rewards; it resolves table links in the description once, at construction, so
 * Description already holds the resolved text.
 */
using Utility.StringFormatter;

namespace Items.IRewards
{
    //報酬用
    public abstract class RewardBase : IReward
    {
        //報酬を渡す。
        public abstract RewardGrantResult GrantReward();

        public abstract IReward Clone();

        public abstract string GetRewardID();

        public abstract UnityEngine.Sprite GetRewardSprite();
        protected RewardBase(string description)
        {
            // Subclasses pass their raw description up here, and it is never re-resolved later.
            Description = TableLinkReplacer.ReplaceAllLinks(description);
        }

        public string Description { get; }
    }
}
