/*
 * Names the outcomes used in UI ordering: hover decisions, pointer raycast states, presentation
 * phases, and visual comparisons between elements, including an unknown order and a render that is
 * still pending.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    public enum UIHoverDecision
    {
        Unavailable,
        NoHit,
        Blocked,
        Allowed
    }

    public enum UIPointerRaycastState
    {
        Unavailable,
        NoHit,
        Hit
    }

    public enum UIPresentationPhase
    {
        Hidden,
        Presenting,
        Visible,
        Closing
    }

    public enum UIVisualComparison
    {
        Behind,
        Equal,
        InFront,
        Unrelated,
        Unknown,
        PendingRender
    }
}
