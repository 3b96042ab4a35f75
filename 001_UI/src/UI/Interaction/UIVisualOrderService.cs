/*
 * Decides the relative visual order of two UI surfaces, and whether a background surface covers
 * its viewport. Compare applies tie-breakers in sequence: configuration and overlap,
 * world-versus-UI camera relations via URP camera stacks and camera depth, raycaster priorities,
 * and canvas sorting layer and order. It then uses graphic depth under one root raycaster and
 * finally distance along a shared camera's forward axis, returning Unknown when nothing decides.
 * CoversViewport rejects surfaces whose settings make coverage unprovable, then hit-tests a 3×3
 * grid inside the viewport and records the first failing point.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace UI.Interaction
{
    public sealed class UIVisualOrderService
    {
        /// <summary>
        /// The result is from the candidate's side: InFront means the candidate draws over current.
        /// </summary>
        public UIVisualComparison Compare(UIOperationSurface candidate, UIOperationSurface current)
        {
            if (candidate == null || current == null || !candidate.IsConfigured || !current.IsConfigured)
                return UIVisualComparison.Unknown;
            if (!candidate.Overlaps(current)) return UIVisualComparison.Unrelated;

            if (candidate.IsWorld || current.IsWorld)
            {
                if (candidate.IsWorld && current.IsWorld)
                    return candidate.Camera != current.Camera
                        ? UIVisualComparison.Unknown
                        : UIVisualComparison.Equal;
                // Here worldSurface is whichever surface is not IsWorld, and worldCandidate below
                // is the one that is.
                var worldSurface = candidate.IsWorld ? current : candidate;
                if (worldSurface.Canvas.renderMode == RenderMode.WorldSpace)
                    return UIVisualComparison.Unknown;
                var worldCandidate = candidate.IsWorld ? candidate : current;
                // Stays true for overlay canvases or when both sides use the same camera, so the
                // UI counts as in front.
                var uiInFront = true;
                if (worldSurface.Canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    && worldSurface.Camera != worldCandidate.Camera)
                {
                    // If the world camera is a URP base camera whose stack contains the UI camera,
                    // the UI renders later and is in front; the reverse stack puts it behind.
                    if (worldCandidate.Camera.TryGetComponent(
                            out UniversalAdditionalCameraData worldCameraData)
                        && worldCameraData.renderType == CameraRenderType.Base
                        && worldCameraData.cameraStack.Contains(worldSurface.Camera))
                        uiInFront = true;
                    else if (worldSurface.Camera && worldSurface.Camera.TryGetComponent(
                                 out UniversalAdditionalCameraData uiCameraData)
                             && uiCameraData.renderType == CameraRenderType.Base
                             && uiCameraData.cameraStack.Contains(worldCandidate.Camera))
                        uiInFront = false;
                    else if (worldSurface.Camera && worldSurface.Camera.depth != worldCandidate.Camera.depth)
                        uiInFront = worldSurface.Camera.depth > worldCandidate.Camera.depth;
                    else
                        return UIVisualComparison.Unknown;
                }
                // A world candidate with the UI in front gives true != true, so Behind; a UI
                // candidate in the same case gives InFront.
                return candidate.IsWorld != uiInFront
                    ? UIVisualComparison.InFront
                    : UIVisualComparison.Behind;
            }
            if (candidate.Graphic == current.Graphic) return UIVisualComparison.Equal;

            var a = candidate.Raycaster;
            var b = current.Raycaster;
            // With different raycasters, event camera depth is compared first, then sort order
            // priority, then render order priority; the higher value makes the candidate InFront.
            if (a != b)
            {
                if (a.eventCamera && b.eventCamera && a.eventCamera.depth != b.eventCamera.depth)
                    return Order(a.eventCamera.depth.CompareTo(b.eventCamera.depth));
                if (a.sortOrderPriority != b.sortOrderPriority)
                    return Order(a.sortOrderPriority.CompareTo(b.sortOrderPriority));
                if (a.renderOrderPriority != b.renderOrderPriority)
                    return Order(a.renderOrderPriority.CompareTo(b.renderOrderPriority));
            }

            var canvasA = candidate.Canvas;
            var canvasB = current.Canvas;
            // Compares the layers' positions in the sorting layer list rather than their raw IDs.
            var layer = SortingLayer.GetLayerValueFromID(canvasA.sortingLayerID)
                .CompareTo(SortingLayer.GetLayerValueFromID(canvasB.sortingLayerID));
            if (layer != 0) return Order(layer);
            var sortingOrder = canvasA.sortingOrder.CompareTo(canvasB.sortingOrder);
            if (sortingOrder != 0) return Order(sortingOrder);
            // A negative depth means the graphic has not been rendered yet, so under one root the
            // order is PendingRender and the caller should retry.
            if (a.rootRaycaster == b.rootRaycaster
                && (candidate.Graphic.depth < 0 || current.Graphic.depth < 0)) return UIVisualComparison.PendingRender;
            // Graphic depth is only comparable within one root raycaster, where a higher depth
            // draws later.
            if (a.rootRaycaster == b.rootRaycaster
                && candidate.Graphic.depth >= 0 && current.Graphic.depth >= 0)
            {
                var graphicOrder = candidate.Graphic.depth.CompareTo(current.Graphic.depth);
                if (graphicOrder != 0) return Order(graphicOrder);
            }

            // World-space canvases that are still tied give no usable order.
            if (canvasA.renderMode == RenderMode.WorldSpace || canvasB.renderMode == RenderMode.WorldSpace)
                return UIVisualComparison.Unknown;
            if (candidate.Camera != current.Camera)
                return UIVisualComparison.Unknown;
            if (candidate.Camera)
            {
                // The operands are reversed so that the nearer surface wins: with current at 10
                // and candidate at 4, 10.CompareTo(4) is 1, giving InFront.
                var distance = Distance(current).CompareTo(Distance(candidate));
                if (distance != 0) return Order(distance);
            }
            return UIVisualComparison.Unknown;
        }

        /// <summary>
        /// Signed distance along the camera's forward axis, not straight-line distance.
        /// </summary>
        private static float Distance(UIOperationSurface surface)
            => Vector3.Dot(
                surface.Graphic.rectTransform.position - surface.Camera.transform.position,
                surface.Camera.transform.forward);

        private static UIVisualComparison Order(int order)
            => order > 0
                ? UIVisualComparison.InFront
                : order < 0
                    ? UIVisualComparison.Behind
                    : UIVisualComparison.Equal;

        /// <summary>
        /// Reset to null on every CoversViewport call and set only when a grid point fails the hit
        /// test.
        /// </summary>
        public Vector2? LastCoverageFailurePoint { get; private set; }

        public bool CoversViewport(UIOperationSurface surface, out string reason)
        {
            reason = null;
            LastCoverageFailurePoint = null;
            // The guards run in this order, so the reason always names the first failed condition.
            if (surface == null || !surface.IsConfigured || surface.IsWorld || !surface.IsActive)
                return Reject("Missing or inactive background dependencies.", out reason);
            var graphic = surface.Graphic;
            if (!graphic.raycastTarget || graphic.canvasRenderer.cull)
                return Reject("Background does not receive raycasts.", out reason);
            if (surface.Canvas.renderMode == RenderMode.WorldSpace && !HasVerifiedProjection(surface))
                return Reject("WorldSpace background has no verified camera projection.", out reason);
            // The 3×3 sampling could miss transparent areas between points, so any positive alpha
            // threshold is rejected outright.
            if (graphic is Image image && image.alphaHitTestMinimumThreshold > 0)
                return Reject("Alpha-tested background may contain holes.", out reason);
            var components = graphic.GetComponentsInParent<Component>();
            foreach (var component in components)
            {
                if (!(component is ICanvasRaycastFilter)) continue;
                // An exact Image with no alpha threshold passes. Besides that, only CanvasGroup,
                // Mask, RectMask2D and the graphic itself are accepted; any other filter is
                // rejected by its type name.
                if (component.GetType() == typeof(Image)
                    && ((Image)component).alphaHitTestMinimumThreshold <= 0) continue;
                if (!(component is CanvasGroup)
                    && !(component is Mask)
                    && !(component is RectMask2D)
                    && component != graphic)
                    return Reject("Unverified background raycast filter: " + component.GetType().Name, out reason);
            }
            var viewport = surface.Viewport;
            if (viewport.width <= 0 || viewport.height <= 0)
                return Reject("Empty viewport.", out reason);
            // Samples nine points at 0, 0.5 and 1 of the range, inset half a pixel; a viewport
            // spanning x 0 to 1920 gives columns 0.5, 960 and 1919.5.
            for (var row = 0; row < 3; row++)
                for (var column = 0; column < 3; column++)
                {
                    var point = new Vector2(
                        Mathf.Lerp(viewport.xMin + 0.5f, viewport.xMax - 0.5f, column * 0.5f),
                        Mathf.Lerp(viewport.yMin + 0.5f, viewport.yMax - 0.5f, row * 0.5f));
                    // A point must fall inside the padded rect and also pass Graphic.Raycast,
                    // which consults the raycast filters on the graphic's ancestors such as masks
                    // and canvas groups.
                    if (!RectTransformUtility.RectangleContainsScreenPoint(
                            graphic.rectTransform, point, surface.Camera, graphic.raycastPadding)
                        || !graphic.Raycast(point, surface.Camera))
                    {
                        LastCoverageFailurePoint = point;
                        return Reject("Background or inherited mask does not cover the viewport.", out reason);
                    }
                }
            return true;
        }

        /// <summary>
        /// Accepts a world-space surface only when the canvas's world camera is the surface camera.
        /// The graphic must also face along the camera axis, either way, within a dot product of
        /// 0.9999 (about 0.8 degrees), and all four corners must lie between the near and far clip
        /// planes.
        /// </summary>
        private static bool HasVerifiedProjection(UIOperationSurface surface)
        {
            var camera = surface.Camera;
            if (!camera || surface.Canvas.worldCamera != camera) return false;
            var rect = surface.Graphic.rectTransform;
            if (Mathf.Abs(Vector3.Dot(
                    rect.forward.normalized,
                    camera.transform.forward.normalized)) < 0.9999f)
                return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                // The z of a viewport point is the distance from the camera in world units, so it
                // can be compared directly with the clip planes.
                var viewportPoint = camera.WorldToViewportPoint(corner);
                if (viewportPoint.z < camera.nearClipPlane
                    || viewportPoint.z > camera.farClipPlane)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lets each guard set the reason and return false in a single expression.
        /// </summary>
        private static bool Reject(string message, out string reason)
        {
            reason = message;
            return false;
        }
    }
}
