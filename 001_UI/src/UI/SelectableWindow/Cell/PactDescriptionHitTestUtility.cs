/*
 * Decides whether a screen point lands on a visible part of a target rect and, for TMP text, maps
 * the link under that point to a session's info reference. The checks run in order, and any single
 * failure rejects the hit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    public static class PactDescriptionHitTestUtility
    {
        public static bool IsPointerVisible(RectTransform target, PactDescriptionPointerQuery query)
        {
            if (!target || !target.gameObject.activeInHierarchy)
            {
                return false;
            }

            // HostBounds is optional. When it is set, points outside the host are rejected even if
            // the target rect extends beyond it.
            if (query.HostBounds
                && !RectTransformUtility.RectangleContainsScreenPoint(query.HostBounds, query.ScreenPosition, query.EventCamera))
            {
                return false;
            }

            if (!RectTransformUtility.RectangleContainsScreenPoint(target, query.ScreenPosition, query.EventCamera))
            {
                return false;
            }

            // Covers masks on the target itself and on its active ancestors; a point clipped by
            // any enabled RectMask2D counts as hidden.
            var masks = target.GetComponentsInParent<RectMask2D>(false);
            foreach (var mask in masks)
            {
                if (mask && mask.enabled
                    && !RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, query.ScreenPosition,
                        query.EventCamera))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool TryGetLinkedReference(
            TMP_Text text,
            PactDescriptionPointerQuery query,
            PactDescriptionDisplaySession session,
            out Pact.PactInfoReference reference)
        {
            reference = default;
            if (!text || !IsPointerVisible(text.rectTransform, query))
            {
                return false;
            }

            int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, query.ScreenPosition, query.EventCamera);
            // FindIntersectingLink returns -1 when no link is hit; the upper bound also guards
            // against an index past linkCount.
            if (linkIndex < 0 || linkIndex >= text.textInfo.linkCount)
            {
                return false;
            }

            return session.TryGetTextReference(text.textInfo.linkInfo[linkIndex].GetLinkID(), out reference);
        }
    }
}
