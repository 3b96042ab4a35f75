/*
 * Registered for both paid and free land purchases, it uses up the whole current count of its own
 * tag on either event. It then hands the reward tag to the resource recorder, together with the
 * number consumed.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Biome;
using Map.Ownership;

namespace Buff.Buffs
{
    public class BuffLandPurchaseConsumeSelf : BuffOverZeroActivateBase, IOnLandPurchase, IOnLandPurchaseFree
    {
        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        public const float PriceRate = 1f; //自身を消費小石にするまでに購入したときの解放条件価格の何倍を消費小石に与えるか
        private readonly TagCount _rewardTagCount;

        public BuffLandPurchaseConsumeSelf(ResourceTagsRecorder tagsRecorder, OnLandPurchaseExecutor executor,
            string rewardTagID, int rewardTagCount, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _resourceTagsRecorder = tagsRecorder;
            executor.RegisterBuff(this);
            executor.RegisterBuffFree(this);
            _rewardTagCount = new TagCount(rewardTagID, rewardTagCount);
        }

        private void ExecuteEffectInternal()
        {
            // With 4 held, all 4 are consumed and AddRecord receives the reward TagCount and 4. A
            // zero count, or a consume that fails, records nothing.
            var consumeCount = GetCurrentBuffCount();
            if (consumeCount <= 0) return;
            if (!GetTagRecorder().TryConsume(new TagCount(GetTagID(), consumeCount))) return;
            _resourceTagsRecorder.AddRecord(_rewardTagCount, consumeCount, StatsCashReason.Other, null);
        }

        public void Execute(TagCount landPrice, BiomeType a)
        {
            ExecuteEffectInternal();
        }

        public void Execute()
        {
            ExecuteEffectInternal();
        }
    }
}
