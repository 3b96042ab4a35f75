/*
 * Grants Magic while active whenever a buff gem tag is consumed. It subscribes to the
 * BuffTagsRecorder's Consumed stream, and it ignores events with a non-positive count and tags
 * that BuffGemTracker does not identify as gems.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.Delivery;
using Player;
using R3;

namespace Buff.Relics
{
    public sealed class RelicBuffGemMagic : BuffOverZeroActivateBase
    {
        public const int ConsumeCount = 1;
        public const int MagicCount = 2;

        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public RelicBuffGemMagic(ResourceTagsRecorder resourceTagsRecorder, BuffTagsRecorder recorder)
            : base("BuffGemMagic", recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            recorder.Consumed.Subscribe(OnConsumed);
        }

        private void OnConsumed(BuffTagsRecorder.BuffTagConsumed consumed)
        {
            if (!IsActive()
                || consumed.Count <= 0)
            {
                return;
            }

            if (!BuffGemTracker.IsBuffGem(consumed.TagID)) { return; }

            // Computed as a long before clamping to 0..RECORD_MAX. For example, consuming 3 gems
            // with 2 relics gives 3 × 2 × 2 / 1 = 12 Magic.
            var releaseCount = (long)consumed.Count * GetCurrentBuffCount() * MagicCount / ConsumeCount;
            ResourceGrant.Grant(
                _resourceTagsRecorder,
                "Magic",
                ZALRALIAParamLimits.ClampInt(releaseCount, 0, ZALRALIAParamLimits.RECORD_MAX),
                "BuffGemMagic");
        }
    }
}
