/*
 * Adds random extra sales to deliveries. It is registered on the main depositor as an additional
 * sale count provider, and it rolls once per original sale for each relic held.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Player;

namespace Buff.Relics
{
    public sealed class RelicHDAStamp : BuffOverZeroActivateBase, IRelic, IAdditionalSaleCountProvider
    {
        public const float AdditionalSaleRate = 0.5f;

        public RelicHDAStamp(DeliveryDepositor mainDepositor, BuffTagsRecorder recorder)
            : base("HDAStamp", recorder)
        {
            mainDepositor.RegisterAdditionalSaleCountProvider(this);
        }

        public int GetAdditionalSaleCount(int originalSaleCount)
        {
            if (!IsActive()
                || originalSaleCount <= 0)
            {
                return 0;
            }

            int currentCount = GetCurrentBuffCount();
            if (currentCount <= 0)
            {
                return 0;
            }

            // Each roll succeeds with probability AdditionalSaleRate (0.5). For example, 4 sales
            // with 2 relics make 8 rolls and about 4 extra sales on average. Counting stops early
            // once it reaches RECORD_MAX.
            int additionalSaleCount = 0;
            for (int i = 0; i < originalSaleCount; i++)
            {
                for (int j = 0; j < currentCount; j++)
                {
                    if (UnityEngine.Random.value >= AdditionalSaleRate) { continue; }

                    additionalSaleCount++;
                    if (additionalSaleCount >= ZALRALIAParamLimits.RECORD_MAX)
                    {
                        return ZALRALIAParamLimits.RECORD_MAX;
                    }
                }
            }

            return additionalSaleCount;
        }
    }
}
