/*
 * Turns a telephone definition's RewardKey and RewardCount into a reward. The key is first tried
 * as a tag; otherwise it must be a non-Resource item. TryCreateReward then picks the destination:
 * a tag reward goes to the recorder chosen from the tag's type, an item reward to the player
 * inventory database. It returns false when that destination is not available yet.
 */
using Items;
using Items.IRewards;
using Items.Inventory;
using Items.Tag;
using UnityEngine;
using ValueCountSettings = Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TelephoneRewardExecutor
    {
        private readonly TelephonePropertyDefinition _definition;

        public TelephoneRewardExecutor(TelephonePropertyDefinition definition)
        {
            _definition = definition;
        }

        public Sprite GetRewardSprite()
        {
            // Tag lookup takes precedence, in the same order as TryCreateRewardValueCount.
            return TagDB.GetTagByID(_definition.RewardKey)
                ? TagParamGetter.GetSprite(_definition.RewardKey)
                : ItemParamGetter.GetSprite(_definition.RewardKey);
        }

        public bool CanExecute()
        {
            return TryCreateReward(out _);
        }

        public bool TryCreateRewardValueCount(out ValueCountSettings.ValueCount rewardValueCount)
        {
            rewardValueCount = null;
            if (TagDB.GetTagByID(_definition.RewardKey))
            {
                rewardValueCount = new ValueCountSettings.TagCount(_definition.RewardKey, _definition.RewardCount);
                return true;
            }

            // Unknown keys and Resource items yield no reward, as the loader's validation also
            // requires.
            if (!ItemParamGetter.HasItem(_definition.RewardKey)
                || ItemParamGetter.GetType(_definition.RewardKey) == Item.Type.Resource)
            {
                return false;
            }

            rewardValueCount = new ValueCountSettings.ItemCount(_definition.RewardKey, _definition.RewardCount);
            return true;
        }

        public bool TryCreateReward(out AddValueCountReward reward)
        {
            reward = null;
            if (!TryCreateRewardValueCount(out ValueCountSettings.ValueCount rewardValueCount))
            {
                return false;
            }

            // The tag is looked up again for its type, which TagRecorderResolver uses to choose
            // among the main depositor's recorder and the player buff recorder.
            if (rewardValueCount is ValueCountSettings.TagCount tagCount && TagDB.GetTagByID(tagCount.TagID) is { } tag)
            {
                var recorder = TagRecorderResolver.Resolve(
                    tag.GetTagType(),
                    Items.Delivery.DeliveryDepositor.MainDepositor?.GetRecorder(),
                    Buff.BuffManager.PlayerBuffManager?.GetBuffTagsRecorder());
                if (recorder == null)
                {
                    // No recorder means no valid destination yet, so no reward is created and the
                    // use is refused.
                    return false;
                }
                reward = new AddValueCountReward(recorder, tagCount, "Add Resources");
                return true;
            }

            if (rewardValueCount is ValueCountSettings.ItemCount itemCount)
            {
                var inventory = InventoryManager.playerInventory?.GetDB();
                // The player inventory may not exist yet; without it an item reward cannot be
                // placed.
                if (inventory == null)
                {
                    return false;
                }
                reward = new AddValueCountReward(inventory, itemCount, "Add Resources");
                return true;
            }
            return false;
        }
    }
}
