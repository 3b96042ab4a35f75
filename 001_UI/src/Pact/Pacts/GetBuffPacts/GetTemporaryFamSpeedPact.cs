/*
 * Defines a buff pact whose tag ID and count come from the caller. It describes the pact as a
 * temporary speed increase for one fam type. The fam type and rate only shape the description
 * text; ExecuteEffect is inherited and records the tag.
 */
using System.Globalization;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.Localization;
using UnityEngine;
namespace Pact.Pacts.GetBuffPacts
{
    public class GetTemporaryFamSpeedPact : GetBuffPact
    {
        readonly FamType _famType;
        /// <summary>
        /// This is a fraction: 0.25 means a 25% increase.
        /// </summary>
        readonly float _speedIncreaseRate;

        public GetTemporaryFamSpeedPact(FamType famType, float speedIncreaseRate, 
            string tagID, int addCount, BuffTagsRecorder buffTagsRecorder, PactProperty property) 
            : base(tagID, addCount, buffTagsRecorder, property)
        {
            _famType = famType;
            _speedIncreaseRate = speedIncreaseRate;
        }

        protected override string GenerateDescription()
        {
            var effectDuration = AddCount;
            // The fam's display name comes from the character localization table.
            var famName = LocalizedTextGetter.GetCharacterData(_famType);

            // The duration uses the current culture. "P0" turns 0.25 into 25 followed by the
            // culture's percent sign, with no decimals.
            return LocalizedTextGetter.GetPactData("GetTemporaryFamSpeedPactD")
                .Replace("<effect_duration>", effectDuration.ToString(CultureInfo.CurrentCulture))
                .Replace("<target_fam>", famName)
                .Replace("<speed_increase>", _speedIncreaseRate.ToString("P0"));
        }
    }
}
