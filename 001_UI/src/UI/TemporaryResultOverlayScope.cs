/*
 * Temporarily moves a UI element to sit just after the ResultUI root under that root's parent, so
 * it is drawn above the result UI, and moves it back on Dispose. Apply returns null for gameplay.
 * For result overlays, the constructor records the element's parent, sibling index and layout, and
 * moves it only if it is a RectTransform, both objects have parents, and they share a root Canvas;
 * otherwise it logs a warning and IsApplied stays false. Dispose restores the element once, while
 * Abandon marks the scope disposed so the element stays where it is.
 */
using System;
using UnityEngine;

namespace UI
{
    internal sealed class TemporaryResultOverlayScope : IDisposable
    {
        private readonly RectTransform _target;
        private readonly Transform _previousParent;
        private readonly int _previousSiblingIndex;
        private readonly Vector2 _previousAnchorMin;
        private readonly Vector2 _previousAnchorMax;
        private readonly Vector2 _previousPivot;
        private readonly Vector2 _previousSizeDelta;
        private readonly Vector3 _previousAnchoredPosition;
        private readonly Quaternion _previousLocalRotation;
        private readonly Vector3 _previousLocalScale;
        private readonly bool _isApplied;
        private bool _isDisposed;

        internal bool IsApplied => _isApplied;

        private TemporaryResultOverlayScope(Transform target, Transform resultUIRoot)
        {
            _target = target as RectTransform;
            if (!_target)
            {
                Debug.LogWarning("Result overlay target requires a RectTransform.", target);
                return;
            }

            _previousParent = _target.parent;
            if (!_previousParent || !resultUIRoot || !resultUIRoot.parent)
            {
                Debug.LogWarning("Result overlay requires both the original parent and ResultUI root.", target);
                return;
            }

            var overlayCanvas = _target.GetComponentInParent<Canvas>(true)?.rootCanvas;
            var resultUICanvas = resultUIRoot.GetComponentInParent<Canvas>(true)?.rootCanvas;
            if (!overlayCanvas || !resultUICanvas || overlayCanvas != resultUICanvas)
            {
                Debug.LogWarning("Result overlay target and ResultUI must share the same root Canvas.", target);
                return;
            }

            _previousSiblingIndex = _target.GetSiblingIndex();
            _previousAnchorMin = _target.anchorMin;
            _previousAnchorMax = _target.anchorMax;
            _previousPivot = _target.pivot;
            _previousSizeDelta = _target.sizeDelta;
            _previousAnchoredPosition = _target.anchoredPosition3D;
            _previousLocalRotation = _target.localRotation;
            _previousLocalScale = _target.localScale;

            var resultUIParent = resultUIRoot.parent;
            // The parent change keeps local values, and RestoreLayout reapplies the recorded
            // anchors, pivot, size, position, rotation and scale so the element keeps its own
            // layout under the new parent.
            _target.SetParent(resultUIParent, false);
            RestoreLayout();
            // Placing it right after the ResultUI root puts it next in draw order, on top of the
            // result UI.
            _target.SetSiblingIndex(resultUIRoot.GetSiblingIndex() + 1);
            _isApplied = true;
        }

        public static TemporaryResultOverlayScope Apply(
            Transform target, InGameWindowPresentationContext context, Transform resultUIRoot)
        {
            // Any other context value throws.
            return context switch
            {
                InGameWindowPresentationContext.Gameplay => null,
                InGameWindowPresentationContext.ResultOverlay => new TemporaryResultOverlayScope(target, resultUIRoot),
                _ => throw new ArgumentOutOfRangeException(nameof(context), context, null)
            };
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            // A scope that was never applied, or whose target or original parent has been
            // destroyed, is only marked disposed.
            if (!_isApplied || !_target || !_previousParent)
                return;

            _target.SetParent(_previousParent, false);
            RestoreLayout();
            // Clamped in case the parent now has fewer children: recorded index 5 with 3 children
            // gives 2.
            _target.SetSiblingIndex(Mathf.Min(_previousSiblingIndex, _previousParent.childCount - 1));
        }

        /// <summary>
        /// After this call, Dispose returns at once and does not move the target.
        /// </summary>
        public void Abandon()
        {
            _isDisposed = true;
        }

        private void RestoreLayout()
        {
            _target.anchorMin = _previousAnchorMin;
            _target.anchorMax = _previousAnchorMax;
            _target.pivot = _previousPivot;
            _target.sizeDelta = _previousSizeDelta;
            _target.anchoredPosition3D = _previousAnchoredPosition;
            _target.localRotation = _previousLocalRotation;
            _target.localScale = _previousLocalScale;
        }
    }
}
