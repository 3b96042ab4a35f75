/*
 * Declares how tips are presented (corner or pause), how a tip display ended (completed,
 * interrupted by other tips, or canceled), and the image address keys for in-game tips.
 */
using Cysharp.Threading.Tasks;
using R3;
using Utility;
using Input;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UI.SelectableWindow;

namespace UI.Tips
{
    public enum TipsPresentation
    {
        /// <summary>
        /// Corner is the zero value, so it is the default presentation.
        /// </summary>
        Corner,
        Pause
    }

    public enum TipsDisplayResult
    {
        Completed,
        InterruptedByTips,
        Canceled
    }

    /// <summary>
    /// Each key is a whole literal address string; unlike the perk sprite addresses, none of them
    /// is built from a shared prefix constant.
    /// </summary>
    public static class InGameTipImageAddresses
    {
        public const string ExitShare = "TipsExitShare";
        public const string WandSkill = "Wand";
        public const string OrderUnlock = "InGameMission3_hint_sprite_p1";
        public const string LandPurchase = "InGameMission3_hint_sprite_p2";
        public const string RepaymentProgress = "InGameMission8_hint_sprite_p3";
        public const string RepaymentSupplies = "InGameMission8_hint_sprite_p4";
    }
}
