/*
 * Permanently adds 0.001 to the Summoner WorkSpeed base rate for each unit in the first entry of a
 * rank built by the tracker. The description and ExecuteEffect both read that entry through
 * GetCurrentCount, and GetCurrentBuffGemDisplay renders it as a tag name and count.
 */
using System.Globalization;
using Buff.BuffManagerHelpers;
using Fams.ParamModification;
using Items.Tag;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Utility.Localization;

namespace Pact.Pacts.BuffGemPacts
{
    /// <summary>
    /// 現在の重ね合わせ上限に応じた資源加成を、サモナーの作業速度へ永続付与する取引
    /// </summary>
    public sealed class BuffGemSpeedPact : PactBase
    {
        /// <summary>
        /// Added to the rate per unit; the description shows it × 100, "0.1", as a percentage
        /// number.
        /// </summary>
        public const float SpeedPerGem = 0.001f;

        private readonly BuffGemTracker _tracker;
        private readonly FamParamsManager _famParamsManager;

        public BuffGemSpeedPact(
            PactProperty property,
            BuffGemTracker tracker,
            FamParamsManager famParamsManager)
            : base(property)
        {
            _tracker = tracker;
            _famParamsManager = famParamsManager;
        }

        protected override string GenerateDescription()
        {
            BuffGemRank currentRank = null;
            // Caches the rank in the local, so both description lambdas share one CreateRank
            // result per build once it is non-null.
            BuffGemRank GetCurrentRank()
            {
                return currentRank ??= _tracker?.CreateRank();
            }

            return LocalizedTextGetter.GetPactData("BuffGemSpeedPactD")
                .Replace("<current_buff_gem>", GetRuntimeDescriptionValue(
                    "<current_buff_gem>",
                    () => GetCurrentBuffGemDisplay(GetCurrentRank())))
                .Replace("<speed_per_gem>", (SpeedPerGem * 100).ToString(
                    "0.#", CultureInfo.InvariantCulture))
                .Replace("<speed_bonus>", GetRuntimeDescriptionValue(
                    "<speed_bonus>",
                    () => (GetCurrentCount(GetCurrentRank()) * SpeedPerGem * 100)
                        .ToString("0.#", CultureInfo.InvariantCulture)));
        }

        public override UniTask ExecuteEffect()
        {
            // A fresh rank is built at execution; with 250 units the Summoner rate gains 250 ×
            // 0.001 = 0.25. Nothing is applied when the count is zero or negative or the manager
            // is missing.
            int countBefore = GetCurrentCount(_tracker?.CreateRank());

            if (countBefore <= 0 || _famParamsManager == null)
            {
                return UniTask.CompletedTask;
            }

            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                _famParamsManager,
                FamType.Summoner,
                FamParamName.WorkSpeed,
                countBefore * SpeedPerGem);

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// A null rank counts as 0.
        /// </summary>
        private static int GetCurrentCount(BuffGemRank rank)
        {
            if (rank == null)
            {
                return 0;
            }

            return rank.First.Count;
        }

        private static string GetCurrentBuffGemDisplay(BuffGemRank rank)
        {
            // GetCurrentCount is checked first, so rank.First is only read when the rank is
            // non-null; a blank tag ID also shows "-".
            if (GetCurrentCount(rank) <= 0 || string.IsNullOrWhiteSpace(rank.First.TagID))
            {
                return "-";
            }

            return TagParamGetter.GetName(rank.First.TagID)
                + " x " + rank.First.Count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
