/*
 * Doubles the "RelicRepaymentTag4" buff tag count and then adds 1000 to it; the default
 * constructor makes it a reusable Common pact under the Mammon patron. The description appends the
 * tag's own text, in generic form when a catalog context is present and in runtime form otherwise.
 */
using System.Text;
using Buff.BuffManagerHelpers;
using BaseSystem;
using Items.ValueCountSettings;
using Items.Tag;
using Player;
using UnityEngine;
using Utility.Localization;
using Cysharp.Threading.Tasks;

namespace Pact.Pacts.GetBuffPacts
{
    public class RelicRepaymentTag4Pact : PactBase
    {
        private BuffTagsRecorder _buffTagsRecorder;
        private const string Id = "RelicRepaymentTag4";
        private const int Multiplier = 2;
        private const int AddCountAfterMultiple = 1000;
        /// <summary>
        /// One instance, added again on every execution.
        /// </summary>
        readonly TagCount _rewardTagCount = new(Id, AddCountAfterMultiple);

        public RelicRepaymentTag4Pact(BuffTagsRecorder buffTagsRecorder)
            : this(buffTagsRecorder, new PactProperty(
                nameKey: new StringBuilder().Append(Id).Append("Pact").ToString(),
                Reusable: true,
                Patron: BaseSystem.Patron.Mammon,
                SpriteAddress: Id,
                Rarity: Rarity.Common))
        {
        }

        public RelicRepaymentTag4Pact(BuffTagsRecorder buffTagsRecorder, PactProperty property)
            : base(property)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override string GenerateDescription()
        {
            string description = LocalizedTextGetter.GetPactData("RelicRepaymentTag4PactD")
                .Replace("<multiplier>", Multiplier.ToString())
                .Replace("<count>", AddCountAfterMultiple.ToString());
            // Only the success of TryGetCatalogDescriptionContext picks the tag value mode; its
            // out value is discarded.
            var tagValueMode = TryGetCatalogDescriptionContext(out _)
                ? Items.Tag.TagDescriptionValueMode.Generic
                : Items.Tag.TagDescriptionValueMode.Runtime;

            return GetBuffPact.AppendEffectDescription(
                description,
                Items.Tag.TagParamGetter.GetDesc(Id, tagValueMode));
        }

        public override UniTask ExecuteEffect()
        {
            var recorder = _buffTagsRecorder;
            // Doubling comes before the addition, so 300 becomes 600 and then 1600; in the
            // opposite order the result would be 2600. The product is clamped to RECORD_MIN
            // through RECORD_MAX.
            int current = recorder.GetCount(Id);
            recorder.SetCount(
                Id,
                ZALRALIAParamLimits.MultiplyAndClampInt(
                    current,
                    Multiplier,
                    ZALRALIAParamLimits.RECORD_MIN,
                    ZALRALIAParamLimits.RECORD_MAX));
            recorder.AddRecord(_rewardTagCount);

            return UniTask.CompletedTask;
        }
    }
}
