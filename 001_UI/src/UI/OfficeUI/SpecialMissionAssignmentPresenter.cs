/*
 * Declares the special mission reward kinds and two office cancel interfaces: a guard that reports
 * whether cancel can be handled, and a target that handles it.
 */
using Cysharp.Threading.Tasks;
using UI.Perks;
using Unlocks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI
{
    public enum SpecialMissionRewardKind
    {
        Perk,
        Meeting
    }

    public interface IOfficeCancelSubActionGuard
    {
        bool CanHandleCancelSubAction { get; }
    }

    public interface IOfficeCancelSubActionTarget
    {
        void HandleCancelSubAction();
    }
}
