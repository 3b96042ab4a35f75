/*
 * Keeps a layout group's RectTransform height equal to its preferred height whenever the
 * description text or the container's width changes. SetText writes the text and, while active,
 * rebuilds at once. Otherwise a flag is raised and LateUpdate acts on it; text-dirty callbacks and
 * width changes also raise that flag. The rebuild drives the root's vertical size through a
 * DrivenRectTransformTracker and records the width it measured. It sets a guard so its own resize
 * does not start another request. The text component's dirty-layout callback is registered lazily
 * and registered again if the referenced text or group changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.Information
{
    /// <summary>
    /// ExecuteAlways makes these callbacks run in edit mode too, so the height is also driven in
    /// the editor.
    /// </summary>
    [ExecuteAlways]
    public class DescInfo : MonoBehaviour
    {
        [SerializeField] private TMPro.TextMeshProUGUI _descText;
        [SerializeField] private LayoutGroup _selfSizingLayoutGroup;

        private string _currentText;
        private bool _needsLayoutRebuild;
        private bool _isRebuildingLayout;
        private TMPro.TextMeshProUGUI _registeredLayoutText;
        /// <summary>
        /// Marks the root's height as driven by this component so the inspector locks it; Clear
        /// releases it.
        /// </summary>
        private DrivenRectTransformTracker _tracker;
        /// <summary>
        /// -1 means no width has been measured yet; it never matches a real width, so the first
        /// check always requests a rebuild.
        /// </summary>
        private float _lastLayoutWidth = -1f;

        private void OnEnable()
        {
            UpdateDirtyLayoutCallback();
            RequestLayoutRebuild();
        }

        private void OnDisable()
        {
            UnregisterDirtyLayoutCallback();
            // The driven height is released and the measured width reset, so re-enabling starts
            // from scratch.
            _tracker.Clear();
            _needsLayoutRebuild = false;
            _lastLayoutWidth = -1f;

            var layoutRoot = GetLayoutRoot();
            if (layoutRoot)
            {
                // Lets the layout system size the root again without this component driving it.
                LayoutRebuilder.MarkLayoutForRebuild(layoutRoot);
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            // The rebuild's own SetSizeWithCurrentAnchors fires this callback; without the guard
            // it would request another rebuild.
            if (_isRebuildingLayout)
            {
                return;
            }

            var layoutRoot = GetLayoutRoot();
            // Only a width change matters, so a height-only change such as the one this component
            // makes requests nothing.
            if (!layoutRoot || Mathf.Approximately(_lastLayoutWidth, layoutRoot.rect.width))
            {
                return;
            }

            RequestLayoutRebuild();
        }

        private void LateUpdate()
        {
            // Checked every frame so that a text or group swapped in the inspector gets its
            // callback registered.
            UpdateDirtyLayoutCallback();

            if (_needsLayoutRebuild)
            {
                RebuildLayout();
            }
        }

        public void SetText(string localizedText)
        {
            var text = localizedText ?? string.Empty;
            // Also compares the component's text, so text changed elsewhere still counts as a
            // change.
            var hasTextChanged = _currentText != text || _descText.text != text;

            _currentText = text;

            if (hasTextChanged)
            {
                _descText.text = text;
            }

            if (!_selfSizingLayoutGroup)
            {
                return;
            }

            // While inactive the request is only flagged, and LateUpdate handles it once enabled.
            if (!isActiveAndEnabled)
            {
                RequestLayoutRebuild();
                return;
            }

            var layoutRoot = GetLayoutRoot();
            // Skips the rebuild only when the text is the same, nothing is pending and the width
            // still matches the last measurement.
            if (!hasTextChanged && !_needsLayoutRebuild && layoutRoot &&
                Mathf.Approximately(_lastLayoutWidth, layoutRoot.rect.width))
            {
                return;
            }

            RequestLayoutRebuild();
            // Rebuilt immediately so the caller sees the correct height in the same frame.
            RebuildLayout();
        }

        private void RebuildLayout()
        {
            var layoutRoot = GetLayoutRoot();
            if (!layoutRoot || !_selfSizingLayoutGroup.isActiveAndEnabled)
            {
                // With no usable group there is nothing to size, so the driven height and the
                // request are both dropped.
                _tracker.Clear();
                _needsLayoutRebuild = false;
                return;
            }

            var currentWidth = layoutRoot.rect.width;
            if (currentWidth <= 0f)
            {
                // A zero width leaves the request flagged, so LateUpdate retries on the next
                // frame.
                return;
            }

            _isRebuildingLayout = true;
            try
            {
                // Forces the text to wrap at the current width before the preferred height is
                // read.
                LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);
                var preferredHeight = LayoutUtility.GetPreferredHeight(layoutRoot);
                if (preferredHeight <= 0f)
                {
                    // A non-positive height also returns with the request still flagged, so it is
                    // retried.
                    return;
                }

                _tracker.Clear();
                _tracker.Add(this, layoutRoot, DrivenTransformProperties.SizeDeltaY);
                layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
                // Marked so that parent layouts take in the new height.
                LayoutRebuilder.MarkLayoutForRebuild(layoutRoot);
                // Read after the resize, so the width check in OnRectTransformDimensionsChange
                // compares against the width that was actually laid out.
                _lastLayoutWidth = layoutRoot.rect.width;
                _needsLayoutRebuild = false;
            }
            finally
            {
                _isRebuildingLayout = false;
            }
        }

        private void RequestLayoutRebuild()
        {
            if (!_selfSizingLayoutGroup)
            {
                return;
            }

            _needsLayoutRebuild = true;
        }

        private RectTransform GetLayoutRoot()
        {
            return _selfSizingLayoutGroup
                ? _selfSizingLayoutGroup.transform as RectTransform
                : null;
        }

        private void UpdateDirtyLayoutCallback()
        {
            if (_registeredLayoutText == _descText &&
                _registeredLayoutText &&
                _selfSizingLayoutGroup)
            {
                return;
            }

            UnregisterDirtyLayoutCallback();

            if (!isActiveAndEnabled || !_descText || !_selfSizingLayoutGroup)
            {
                return;
            }

            // Any layout change in the text flags a rebuild for the next LateUpdate.
            _descText.RegisterDirtyLayoutCallback(RequestLayoutRebuild);
            _registeredLayoutText = _descText;
        }

        private void UnregisterDirtyLayoutCallback()
        {
            var registeredText = _registeredLayoutText;
            // Cleared before the check, so a destroyed text reference is not kept.
            _registeredLayoutText = null;

            if (!registeredText)
            {
                return;
            }

            registeredText.UnregisterDirtyLayoutCallback(RequestLayoutRebuild);
        }
    }
}
