/*
 * Decides whether passive hover may use the pointer's current raycast result. Evaluate gives an
 * unavailable or empty raycast its own decision. Otherwise it allows hover only when the top UI
 * hit is exactly one of the scope's receiver graphics, and a null scope blocks. Scopes are never
 * modified: ForGraphic builds a one-graphic scope and WithHost returns a new combined one.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace UI.Interaction
{
    public static class UIHoverOcclusionPolicy
    {
        /// <summary>Separates absence, occlusion, and an explicitly covered owner.</summary>
        public static UIHoverDecision Evaluate(
            in UIPointerSnapshot snapshot,
            UIHoverRaycastScope scope)
        {
            if (snapshot.State == UIPointerRaycastState.Unavailable)
                return UIHoverDecision.Unavailable;
            if (snapshot.State == UIPointerRaycastState.NoHit)
                return UIHoverDecision.NoHit;
            // Only exact GameObject matches count. Example: a scope of button B combined with host
            // panel P allows a hit on P itself but blocks a hit on a child label of B.
            return scope != null && scope.Contains(snapshot.TopUiHit.gameObject)
                ? UIHoverDecision.Allowed
                : UIHoverDecision.Blocked;
        }
    }

    /// <summary>Determines whether passive UI hover may use a pointer.</summary>
    public sealed class UIHoverRaycastScope
    {
        private readonly Graphic[] _receivers;

        private UIHoverRaycastScope(Graphic[] receivers)
        {
            _receivers = receivers;
        }

        /// <summary>Declares one concrete Graphic receiver.</summary>
        public static UIHoverRaycastScope ForGraphic(Graphic source)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            return new UIHoverRaycastScope(new[] { source });
        }

        /// <summary>Adds the caller's declared receiver to this host scope.</summary>
        public UIHoverRaycastScope WithHost(UIHoverRaycastScope host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            // The combined array lists this scope's receivers first, then the host's; neither
            // input array is changed.
            var combined = new Graphic[_receivers.Length + host._receivers.Length];
            Array.Copy(_receivers, combined, _receivers.Length);
            Array.Copy(host._receivers, 0, combined, _receivers.Length, host._receivers.Length);
            return new UIHoverRaycastScope(combined);
        }

        internal bool Contains(GameObject hitObject)
        {
            if (!hitObject) return false;
            // Destroyed, disabled or inactive receivers never match.
            foreach (var receiver in _receivers)
                if (receiver && receiver.isActiveAndEnabled
                    && receiver.gameObject == hitObject) return true;
            return false;
        }
    }
}
