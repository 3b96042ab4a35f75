/*
 * Works like any AddRecipePact, unlocking its recipe and granting its crafter, then records one
 * CrimeContract tag on the buff recorder. It also adds one localized line to the effects text,
 * placed above the crafter line.
 */
using Cysharp.Threading.Tasks;
using Items.ValueCountSettings;
using Buff.BuffManagerHelpers;
using System.Collections.Generic;
using Utility.Localization;

namespace Pact.Pacts.AddRecipePacts
{
    /// <summary>
    /// FakeStampのレシピを追加し、CrimeContract Tagを1つ記録するPact。
    /// </summary>
    public class FakeStampPact : AddRecipePact
    {
        private readonly BuffTagsRecorder _buffTagsRecorder;
        private const string DebuffTag = "CrimeContract";
        private const int PenaltyCount = 1;

        /// <summary>
        /// Derives both name fields from the class name: "FakeStampPact" without "Pact" is
        /// "FakeStamp". The second constructor also passes "FakeStamp" to the base as the recipe
        /// ID.
        /// </summary>
        public FakeStampPact(BuffTagsRecorder buffTagsRecorder) : this(buffTagsRecorder, new PactProperty(
            nameof(FakeStampPact).Replace("Pact", "")
                , false
                , BaseSystem.Patron.Mammon
                , nameof(FakeStampPact).Replace("Pact", "")
                , BaseSystem.Rarity.Legendary))
        {
        }

        private readonly TagCount _penaltyTagCount = new TagCount(DebuffTag, PenaltyCount);
        public FakeStampPact(BuffTagsRecorder buffTagsRecorder, PactProperty property) : base(property, nameof(FakeStampPact).Replace("Pact", ""))
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override void AppendAdditionalEffectDescriptions(ICollection<string> descriptions)
        {
            base.AppendAdditionalEffectDescriptions(descriptions);
            // The base implementation adds nothing, so this is the only extra line.
            descriptions.Add(LocalizedTextGetter.GetPactData("FakeStampD"));
        }

        public override UniTask ExecuteEffect()
        {
            base.ExecuteEffect();
            // The tag is recorded after the base effect's synchronous work; the base returns an
            // already completed task.
            _buffTagsRecorder.AddRecord(_penaltyTagCount);
            return UniTask.CompletedTask;
        }
    }
}
