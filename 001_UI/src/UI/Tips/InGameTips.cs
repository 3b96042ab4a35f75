/*
 * Builds identifiers for one-time in-game tips and hands a tip request to the tips UI, while save
 * data records which tips were already shown. InGameTipIDs gives fixed names plus composite IDs
 * joined by colons. InGameTipRequest pairs a save ID with a deferred content factory, so localized
 * text is only fetched when the tip is actually built. InGameTipNotifier checks and records shown
 * IDs through the save accessor and forwards requests to the TipsUIController singleton, which
 * decides whether to show.
 */
using System;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using GameRule.SpecialMission;
using GameState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.SaveData;
using Utility.StringFormatter;

namespace UI.Tips
{
    public static class InGameTipIDs
    {
        public const string ExitShare = nameof(ExitShare);
        public const string RepaymentProgress = nameof(RepaymentProgress);
        public const string RepaymentSupplies = nameof(RepaymentSupplies);
        public const string SleepFastTravel = nameof(SleepFastTravel);
        public const string WandSkill = nameof(WandSkill);
        public const string OrderUnlock = nameof(OrderUnlock);
        public const string LandPurchase = nameof(LandPurchase);

        /// <summary>
        /// Each distinct argument gets its own ID, so every difficulty slot or mission is tracked
        /// separately; for example, index 2 yields "DifficultyUnlock:2".
        /// </summary>
        public static string DifficultyUnlock(int selectableIndex)
            => $"{nameof(DifficultyUnlock)}:{selectableIndex}";

        public static string SpecialMissionUnlock(MissionType missionType)
            => $"{nameof(SpecialMissionUnlock)}:{missionType}";

        /// <summary>
        /// Enum arguments interpolate as their names, so a pair of missions A and B yields
        /// "SpecialMissionClearUnlock:A:B", and swapping the two produces a different ID.
        /// </summary>
        public static string SpecialMissionClearUnlock(MissionType requiredMissionType, MissionType missionType)
            => $"{nameof(SpecialMissionClearUnlock)}:{requiredMissionType}:{missionType}";

        public static string SpecialMissionDifficultyUnlock(MissionType missionType, Difficulty difficulty)
            => $"{nameof(SpecialMissionDifficultyUnlock)}:{missionType}:{difficulty}";
    }

    public readonly struct InGameTipRequest
    {
        private readonly Func<TipsDisplayContent> _createContent;

        public string SaveId { get; }
        /// <summary>
        /// A request with an empty save ID or no factory is invalid; calling CreateContent on one
        /// without a factory throws.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(SaveId) && _createContent != null;

        public InGameTipRequest(string saveId, Func<TipsDisplayContent> createContent)
        {
            SaveId = saveId;
            _createContent = createContent;
        }

        /// <summary>
        /// The save ID falls back to the tip ID, so the same tip text can be tracked under a
        /// separate save ID when a caller passes one.
        /// </summary>
        public static InGameTipRequest FromTipsId(string tipsId, string saveId = null, string imageAddress = null)
        {
            return new InGameTipRequest(
                saveId ?? tipsId,
                () => new TipsCallInfo(tipsId, imageAddress).GetDisplayContent());
        }

        public TipsDisplayContent CreateContent() => _createContent();
    }

    public static class InGameTipNotifier
    {
        public static bool HasShown(string saveId)
        {
            return ZalraliaSaveDataAccessor.HasShownInGameTipID(saveId);
        }

        public static bool TryMarkShown(string saveId)
        {
            return ZalraliaSaveDataAccessor.AddShownInGameTipID(saveId);
        }

        public static bool TryShowOnce(InGameTipRequest request, TipsPresentation presentation)
        {
            var controller = TipsUIController.Instance;
            // Unity's bool conversion makes this false both when no controller exists and when it
            // has been destroyed.
            return controller && controller.TryShowOnce(request, presentation);
        }
    }
}
