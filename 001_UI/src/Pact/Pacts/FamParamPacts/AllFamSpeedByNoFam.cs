/*
 * A FamWorkSpeedIncreasePact that applies a base-rate add of 2 to WorkSpeed for every fam type in
 * FamTypes.ALL_CHARACTER_FAM. It pairs this with a "CancelGetFam" buff tag penalty and a telemetry
 * record of the remaining shift time.
 */
using Pact;
using Pact.Pacts;
using UnityEngine;
using Item = Items.Item;
using FamType = Fams.EditIfFamAdd.FamType;
using FamTypes = Fams.FamTypes;
using FamSpeedModifierUtility = Fams.ParamModification.FamSpeedModifierUtility;
using GameStateManager = GameState.GameStateManager;
using SteamStatsRecorder = Telemetry.SteamStatsRecorder;
using BaseSystem;
using Items;
using Items.ValueCountSettings;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Utility.Localization;

namespace Pact.Pacts.FamParamPacts
{
    public class AllFamSpeedByNoFam : FamWorkSpeedIncreasePact
    {
        readonly BuffTagsRecorder _recorder;
        public const float WorkSpeedIncreaseRate = 2f;
        private const string DescriptionKey = "AllFamSpeedByNoFamD";
        public AllFamSpeedByNoFam(BuffTagsRecorder r)
            : this(r, new PactProperty("AllFamSpeedByNoFam", false, Patron.Belphegor, "AllFamSpeedByNoFamPact", Rarity.Legendary))
        {
        }

        /// <summary>
        /// One TagCount instance, recorded again on every execution.
        /// </summary>
        readonly TagCount _penalty = new("CancelGetFam", 1);
        public AllFamSpeedByNoFam(BuffTagsRecorder r, PactProperty property)
            : base(new FamWorkSpeedIncreasePactProp(
                FamTypes.ALL_CHARACTER_FAM,
                WorkSpeedIncreaseRate,
                DescriptionKey,
                property))
        {
            _recorder = r;
        }

        public override UniTask ExecuteEffect()
        {
            // The penalty tag is recorded before the base class applies the speed bonus.
            _recorder.AddRecord(_penalty);
            UniTask task = base.ExecuteEffect();
            // The remaining time is rounded to whole seconds and floored at 0; with no
            // GameStateManager instance, 0 is recorded.
            SteamStatsRecorder.RecordShift24RemainingSeconds(GameStateManager.Instance
                ? Mathf.Max(0, Mathf.RoundToInt(GameStateManager.Instance.GetRemainingTime()))
                : 0);
            return task;
        }

        protected override string GenerateDescription()
        {
            // The rate 2 formatted with "P0" in the current culture reads as two hundred percent.
            var value = WorkSpeedIncreaseRate.ToString("P0");

            return base.GenerateDescription().Replace("<speed_increase>", value);
        }
    }
}
