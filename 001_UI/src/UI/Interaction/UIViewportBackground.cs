/*
 * Each late update, resizes and repositions a background RectTransform so it covers the
 * axis-aligned bounds of a viewport RectTransform, measured in the background's parent space. The
 * viewport's four world corners are converted into that parent's local space, and their min and
 * max form a box. The background is centred on that box with centre anchors and pivot, so its
 * sizeDelta equals the box size.
 */
using System;
using UnityEngine;

namespace UI.Interaction
{
    public sealed class UIViewportBackground : MonoBehaviour
    {
        [SerializeField] private RectTransform _viewport;
        [SerializeField] private RectTransform _background;
        readonly Vector3[] _corners = new Vector3[4];

        public void Refresh()
        {
            // Throws instead of skipping, because the corners can only be measured in the
            // background's parent space.
            if (!_viewport || !_background || !_background.parent)
                throw new InvalidOperationException("Viewport background dependencies are missing.");
            _viewport.GetWorldCorners(_corners);
            var parent = _background.parent;
            var min = (Vector2)parent.InverseTransformPoint(_corners[0]);
            var max = min;
            // All four corners feed the min/max, so a rotated or scaled viewport still gets a
            // bounding box; local corners spanning (-50,-30) to (70,90) give size (120,120) and
            // centre (10,30).
            for (var i = 1; i < _corners.Length; i++)
            {
                var point = (Vector2)parent.InverseTransformPoint(_corners[i]);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            // With anchors and pivot at the centre, sizeDelta is the absolute size and
            // localPosition is the box centre, whatever the parent's size.
            _background.anchorMin = _background.anchorMax = new Vector2(0.5f, 0.5f);
            _background.pivot = new Vector2(0.5f, 0.5f);
            _background.sizeDelta = max - min;
            var center = (min + max) * 0.5f;
            // The existing z is kept; only x and y follow the viewport.
            _background.localPosition = new Vector3(center.x, center.y, _background.localPosition.z);
        }
        /// <summary>
        /// OnEnable skips when references are missing, but LateUpdate calls Refresh unconditionally
        /// and so throws in that case.
        /// </summary>
        void OnEnable() { if (_viewport && _background) Refresh(); }
        void LateUpdate() => Refresh();
    }
}
