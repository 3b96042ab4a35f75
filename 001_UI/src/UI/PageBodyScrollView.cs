/*
 * Lays out a page's body text inside a display area and turns on vertical scrolling only when the
 * text is taller than the viewport. Layout work is deferred: text changes, rect size changes, the
 * text's dirty-layout callback and a new display budget only set a dirty flag. LateUpdate then
 * does at most one rebuild per frame. When a scene budget rect is given, the display area is first
 * moved and resized to match it. A reset flag decides whether the next rebuild returns to the top
 * or keeps the current scroll offset.
 */
using System;
using R3;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// テキストを表示面積へ合わせて組み、
    /// 表示面積を超えた場合だけスクロールできるページ本文View。
    ///
    /// Paper、UIFrame、ページ全体の配置は変更しない。
    /// </summary>
    public sealed class PageBodyScrollView : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField] private RectTransform _displayArea;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private TMPro.TextMeshProUGUI _body;
        [SerializeField] private HoverLinkTMP _hover;

        /// <summary>
        /// Optional rect whose world corners define where the display area must sit; while it is
        /// null, the display area keeps its own layout.
        /// </summary>
        private RectTransform _sceneBudget;
        /// <summary>
        /// Reused buffer that GetWorldCorners fills each frame.
        /// </summary>
        private readonly Vector3[] _budgetCorners = new Vector3[4];
        private IDisposable _scrollSubscription;
        private bool _dirty = true;
        private bool _resetRequested = true;
        /// <summary>
        /// True only inside RefreshLayout, so layout callbacks fired by the forced rebuild do not
        /// mark the view dirty again.
        /// </summary>
        private bool _rebuilding;
        /// <summary>
        /// The negative start value never equals a real size, so the first size check in LateUpdate
        /// always counts as a change.
        /// </summary>
        private Vector2 _lastSize = new Vector2(-1f, -1f);

        protected override void OnEnable()
        {
            base.OnEnable();
            _dirty = true;
            _resetRequested = true;

            if (!_body || !_scrollRect)
                return;

            _body.RegisterDirtyLayoutCallback(RequestLayout);
            // Both axes stay off until the first rebuild measures the content and decides.
            _scrollRect.horizontal = false;
            _scrollRect.vertical = false;
            _scrollRect.StopMovement();

            // Any change in scroll value dismisses the link hover.
            _scrollSubscription = _scrollRect.OnValueChangedAsObservable()
                .Subscribe(_ =>
                {
                    if (_hover)
                        _hover.DismissHover();
                });
        }

        protected override void OnDisable()
        {
            if (_body)
                _body.UnregisterDirtyLayoutCallback(RequestLayout);

            _scrollSubscription?.Dispose();
            _scrollSubscription = null;

            if (_scrollRect)
                _scrollRect.StopMovement();

            if (_hover)
                _hover.DismissHover();

            // Both flags are set so that re-enabling starts with a fresh layout at the top.
            _dirty = true;
            _resetRequested = true;
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            RequestLayout();
        }

        public void SetText(string text)
        {
            _body.text = text;
            // New text always starts scrolled to the top.
            _resetRequested = true;
            RequestLayout();
        }

        /// <summary>画面全体から与えるSceneのHeader下端から本文下端までの予算。</summary>
        public void SetDisplayBudget(RectTransform budget)
        {
            // A null or destroyed budget throws instead of being stored.
            _sceneBudget = budget ? budget : throw new ArgumentNullException(nameof(budget));
            RequestLayout();
        }

        private void RequestLayout()
        {
            // Requests raised while a rebuild is running are ignored.
            if (!_rebuilding)
                _dirty = true;
        }

        private void LateUpdate()
        {
            if (!_displayArea || !_scrollRect || !_body)
                return;

            ApplySceneBudget();

            // Catches size changes made by ApplySceneBudget or by the parent layout.
            if (_lastSize != _displayArea.rect.size)
                _dirty = true;

            if (_dirty)
                RefreshLayout();
        }

        private void ApplySceneBudget()
        {
            if (!_sceneBudget)
                return;

            _sceneBudget.GetWorldCorners(_budgetCorners); // BottomLeft, TopLeft, TopRight, BottomRight
            var parent = _displayArea.parent;
            // Both corners are converted into the parent's local space, which is the space
            // localPosition is measured in. For example, local corners (-100,-200) and (100,300)
            // give size (200,500) and center (0,50).
            var min = parent.InverseTransformPoint(_budgetCorners[0]);
            var max = parent.InverseTransformPoint(_budgetCorners[2]);
            var size = (Vector2)(max - min);
            // A collapsed or inverted budget leaves the display area unchanged.
            if (size.x <= 0f || size.y <= 0f)
                return;

            var center = (min + max) * 0.5f;
            if (_displayArea.rect.size == size)
            {
                var delta = (Vector2)_displayArea.localPosition - (Vector2)center;
                // If the area already has this size and lies within 0.01 units of the center,
                // nothing is applied, so the view is not re-dirtied every frame.
                if (delta.sqrMagnitude < 0.0001f)
                    return;
            }

            // With both anchors at the center, sizeDelta equals the rect size, so the area takes
            // exactly the budget's size.
            _displayArea.anchorMin = _displayArea.anchorMax = new Vector2(0.5f, 0.5f);
            _displayArea.pivot = new Vector2(0.5f, 0.5f);
            _displayArea.sizeDelta = size;
            _displayArea.localPosition = new Vector3(center.x, center.y, _displayArea.localPosition.z);
            _dirty = true;
        }

        private void RefreshLayout()
        {
            // A zero-size area is skipped, and the dirty flag stays set so the rebuild is retried
            // next frame.
            if (_rebuilding || !isActiveAndEnabled || _displayArea.rect.width <= 0f || _displayArea.rect.height <= 0f)
                return;

            _rebuilding = true;
            try
            {
                var content = _scrollRect.content;
                var previousY = content.anchoredPosition.y;

                // The rebuild must run before measuring so that the content height reflects the
                // current text.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.transform as RectTransform);

                // The 0.01 margin keeps content that fits exactly from becoming scrollable through
                // rounding.
                var canScroll = content.rect.height > _scrollRect.viewport.rect.height + 0.01f;
                _scrollRect.horizontal = false;
                _scrollRect.vertical = canScroll;

                // New text, or text that fits, goes back to the top.
                if (_resetRequested || !canScroll)
                {
                    _scrollRect.StopMovement();
                    _scrollRect.verticalNormalizedPosition = 1f;
                    content.anchoredPosition = new Vector2(0f, 0f);
                }
                else
                {
                    // Otherwise the previous offset is kept, clamped to the range. For example,
                    // content 800 and viewport 500 give a maxScroll of 300, so an old y of 420
                    // becomes 300.
                    var maxScroll = Mathf.Max(0f, content.rect.height - _scrollRect.viewport.rect.height);
                    content.anchoredPosition = new Vector2(0f, Mathf.Clamp(previousY, 0f, maxScroll));
                }

                if (_hover)
                    _hover.DismissHover();

                // Recording the size here lets LateUpdate detect the next real change.
                _lastSize = _displayArea.rect.size;
                _resetRequested = false;
                _dirty = false;
            }
            finally
            {
                // Cleared in finally so that an exception in the rebuild does not leave layout
                // requests ignored.
                _rebuilding = false;
            }
        }
    }
}
