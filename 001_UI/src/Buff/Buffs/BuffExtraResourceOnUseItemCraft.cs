/*
 * Pays one Cash for each finished craft whose recipe uses at least one ItemCount ingredient, but
 * only while the buff is active, and then consumes one from this buff's own tag. The buff
 * registers with the craft-complete executor in its constructor. IsOnTarget scans the ingredients,
 * and the reward is recorded before the consume call, so the payout does not depend on whether
 * that consume succeeds.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Craft;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Buff.Buffs
{
    /// <summary>
    /// クラフト完了時に一つでも調達物使用の配合があった場合、リソースレベルの記録をするが、代わりにバフ値を記録量減算して使用する
    /// </summary>
    public class BuffExtraResourceOnUseItemCraft : BuffOverZeroActivateBase, IRelic , IOnCraftComplete
    {
        /// <summary>
        /// 報酬付与量
        /// </summary>
        public const int Reward = 1;

        /// <summary>
        /// 当たり時に当バフの記録を減らす付与数
        /// </summary>
        public const int Consume = 1;

        /// <summary>
        /// 付与先に付与する記録数値定数として持つ
        /// </summary>
        readonly TagCount _reward = new TagCount("Cash", Reward);

        /// <summary>
        /// 報酬記録に対応づける現在のタグに付与するためのマイナス値記録指示値
        /// </summary>
        readonly TagCount _onRewardConsume = new TagCount("None", Consume);
        readonly ResourceTagsRecorder _resourceTagsRecorder;

        public BuffExtraResourceOnUseItemCraft(OnCraftCompleteExecutor executor, ResourceTagsRecorder resourceTagsRecorder, string tagID, BuffTagsRecorder r) : base(tagID, r)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            // Retargets the consume order from "None" to this buff's tag ID so that it draws down
            // this buff's own count.
            _onRewardConsume.SetTagKind(tagID);
            executor.Register(this);
        }

        public void OnCompleteCraft(CrafterKind crafterKind, Recipe recipe)
        {
            if (!IsActive())
            {
                return;
            }

            if (!IsOnTarget(recipe))
            {
                return;
            }

            _resourceTagsRecorder.AddRecord(_reward);

            GetTagRecorder().TryConsume(_onRewardConsume);
        }

        /// <summary>
        /// Returns true at the first ingredient that is an ItemCount. An empty ingredient list, or
        /// one holding only other ingredient kinds, gives false.
        /// </summary>
        private bool IsOnTarget(Recipe recipe)
        {
            var ingredients = recipe.Ingredients;
            foreach (var ingredient in ingredients)
            {
                if (ingredient is ItemCount)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
