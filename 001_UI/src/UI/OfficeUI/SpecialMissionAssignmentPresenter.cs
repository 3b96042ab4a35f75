using Building.FactoryEntry;
using Cysharp.Threading.Tasks;
using Localization;
using Sound;
using UI.DevelopFactory;
using UI.Perks;
using Unlocks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Addressable;

namespace UI.OfficeUI
{
    public enum SpecialMissionRewardKind
    {
        Perk,
        Meeting
    }

    /// <summary>
    /// Guard checked before a cancel sub-action is handled.
    /// </summary>
    public interface IOfficeCancelSubActionGuard
    {
        bool CanHandleCancelSubAction { get; }
    }

    public interface IOfficeCancelSubActionTarget
    {
        void HandleCancelSubAction();
    }
}
