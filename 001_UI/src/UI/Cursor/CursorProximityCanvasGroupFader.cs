/*
 * Fades a UI element according to how close the cursor is. The CanvasGroup drops to a minimum
 * alpha while the cursor is inside the target rect and rises back to opaque as the cursor moves
 * out to detectionScale times the rect's half-size. Each LateUpdate captures the cursor and target
 * transforms and recomputes alpha only when one of them has changed. Enabling forces a recompute,
 * and disabling restores full opacity.
 */
using System;
using UnityEngine;

namespace UI.Cursor
{
    /// <summary>
    /// All three references must be assigned in the inspector; Awake throws otherwise.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CursorProximityCanvasGroupFader : MonoBehaviour
    {
        private const float StandardScale = 1f;
        private const float OpaqueAlpha = 1f;

        /// <summary>
        /// Alpha used while the cursor is on or inside the target rect.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _minimumAlpha = 0.2f;

        /// <summary>
        /// Outer edge of the fade zone, measured in half-sizes of the rect: with 2, full opacity
        /// returns at twice the half-width or half-height from the centre.
        /// </summary>
        [SerializeField, Min(1f)]
        private float _detectionScale = 2f;

        [SerializeField]
        private CanvasGroup _canvasGroup;

        [SerializeField]
        private RectTransform _targetRectTransform;

        [SerializeField]
        private RectTransform _cursorRectTransform;

        /// <summary>
        /// NaN makes the first Approximately comparison fail, so the first computed alpha is always
        /// written.
        /// </summary>
        private float _lastAppliedAlpha = float.NaN;
        private bool _hasPresentationSnapshot;
        private Vector3 _lastCursorWorldPosition;
        private Vector3 _lastTargetWorldPosition;
        private Quaternion _lastTargetWorldRotation;
        private Vector3 _lastTargetLossyScale;
        private Rect _lastTargetRect;

        private void Awake()
        {
            if (_canvasGroup == null || _targetRectTransform == null || _cursorRectTransform == null)
            {
                throw new InvalidOperationException("CursorProximityCanvasGroupFader dependencies are not assigned.");
            }
        }

        private void OnEnable()
        {
            CapturePresentationSnapshot(force: true);
            ApplyCurrentAlpha();
        }

        private void LateUpdate()
        {
            // Skips all work when neither the cursor nor the target changed since the last applied
            // frame.
            if (!CapturePresentationSnapshot(force: false))
            {
                return;
            }

            ApplyCurrentAlpha();
        }

        private void OnDisable()
        {
            // Clearing both caches means the next OnEnable recomputes and writes alpha regardless
            // of earlier values.
            _hasPresentationSnapshot = false;
            _lastAppliedAlpha = float.NaN;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = OpaqueAlpha;
            }
        }

        /// <summary>
        /// Forces a recompute on the next LateUpdate after a layout size change.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            _hasPresentationSnapshot = false;
        }

        private bool CapturePresentationSnapshot(bool force)
        {
            Vector3 cursorWorldPosition = _cursorRectTransform.position;
            Vector3 targetWorldPosition = _targetRectTransform.position;
            Quaternion targetWorldRotation = _targetRectTransform.rotation;
            Vector3 targetLossyScale = _targetRectTransform.lossyScale;
            Rect targetRect = _targetRectTransform.rect;

            if (!force
                && _hasPresentationSnapshot
                && cursorWorldPosition == _lastCursorWorldPosition
                && targetWorldPosition == _lastTargetWorldPosition
                && targetWorldRotation == _lastTargetWorldRotation
                && targetLossyScale == _lastTargetLossyScale
                && targetRect == _lastTargetRect)
            {
                return false;
            }

            _hasPresentationSnapshot = true;
            _lastCursorWorldPosition = cursorWorldPosition;
            _lastTargetWorldPosition = targetWorldPosition;
            _lastTargetWorldRotation = targetWorldRotation;
            _lastTargetLossyScale = targetLossyScale;
            _lastTargetRect = targetRect;
            return true;
        }

        private void ApplyCurrentAlpha()
        {
            // Converts the cursor into the target's local space so it can be compared against
            // rect, which is also local.
            Vector2 cursorLocalPosition = _targetRectTransform.InverseTransformPoint(_cursorRectTransform.position);
            float alpha = CalculateAlpha(
                _targetRectTransform.rect,
                cursorLocalPosition,
                _minimumAlpha,
                _detectionScale);
            if (Mathf.Approximately(alpha, _lastAppliedAlpha))
            {
                return;
            }

            _canvasGroup.alpha = alpha;
            _lastAppliedAlpha = alpha;
        }

        /// <summary>
        /// Distance is the larger per-axis ratio, so the fade zone is a scaled rectangle. Example:
        /// a 100×50 rect centred on the origin with the cursor at (75, 0) gives ratios 1.5 and 0,
        /// so distance 1.5; with scale 2 the fade ratio is 0.5 and alpha is Lerp(0.2, 1, 0.5) =
        /// 0.6.
        /// </summary>
        internal static float CalculateAlpha(
            Rect targetRect,
            Vector2 cursorLocalPosition,
            float minimumAlpha,
            float detectionScale)
        {
            float clampedMinimumAlpha = Mathf.Clamp01(minimumAlpha);
            // A rect with no size cannot be normalised, so the element stays fully visible.
            if (targetRect.width <= Mathf.Epsilon || targetRect.height <= Mathf.Epsilon)
            {
                return OpaqueAlpha;
            }

            Vector2 offsetFromCenter = cursorLocalPosition - targetRect.center;
            float normalizedX = Mathf.Abs(offsetFromCenter.x) / (targetRect.width * 0.5f);
            float normalizedY = Mathf.Abs(offsetFromCenter.y) / (targetRect.height * 0.5f);
            float normalizedDistance = Mathf.Max(normalizedX, normalizedY);

            // Distance 1 is the rect's edge, so the minimum alpha applies anywhere on or inside
            // the rect.
            if (normalizedDistance <= OpaqueAlpha)
            {
                return clampedMinimumAlpha;
            }

            if (detectionScale <= OpaqueAlpha)
            {
                return OpaqueAlpha;
            }

            // InverseLerp clamps, so any distance at or past detectionScale gives full opacity.
            float fadeRatio = Mathf.InverseLerp(OpaqueAlpha, detectionScale, normalizedDistance);
            return Mathf.Lerp(clampedMinimumAlpha, OpaqueAlpha, fadeRatio);
        }
    }
}
