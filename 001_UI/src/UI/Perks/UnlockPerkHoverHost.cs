/*
 * Lists what an unlock perk hover can show and how it aligns horizontally: as authored, at screen
 * center, or to the target's right, left or center.
 */
using R3;
using UI.Interaction;
using UI.Tips;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UI.Perks
{
    public enum UnlockPerkHoverContentKind
    {
        None,
        Perk,
        FutureUpdate
    }

    public enum UnlockPerkHoverHorizontalAlignment
    {
        Authored,
        ScreenCenter,
        TargetRight,
        TargetLeft,
        TargetCenter
    }
}
