/*
 * Result of UIPointerRaycastQuery.Capture: the raycast state and, for a hit, the top UI
 * RaycastResult; otherwise TopUiHit is default.
 */
using UnityEngine.EventSystems;

namespace UI.Interaction
{
    public readonly struct UIPointerSnapshot
    {
        internal UIPointerSnapshot(
            UIPointerRaycastState state,
            RaycastResult topUiHit = default)
        {
            State = state;
            TopUiHit = topUiHit;
        }

        public UIPointerRaycastState State { get; }
        public RaycastResult TopUiHit { get; }
    }
}
