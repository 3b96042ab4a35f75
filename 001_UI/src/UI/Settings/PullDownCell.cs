/*
 * Drives a pull-down selector: it keeps a list of option values, shows them as ToggleCell rows
 * under an option parent, and reports the chosen value through a callback. Missing serialized
 * references are filled in by child-name lookups, and extra rows are cloned from a template as the
 * option list grows. Opening hides the closed-state root and moves the options root into an
 * overlay parent, where it is placed below or above the cell and clamped to the visible bounds.
 * Closing puts the options back where they were first found. A static field allows only one
 * instance to be expanded at a time. Without a ScrollRect, wheel input comes back through
 * ScrollFromOverlay and shifts the list by whole rows.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI.Interaction;
using UI.SelectableWindow.Cell;

namespace UI.Settings {
    public class PullDownCell : MonoBehaviour {
        /// <summary>
        /// Child names that EnsureReferences searches for when the matching serialized reference is
        /// empty.
        /// </summary>
        private const string DefaultBeforeRootName = "PullDownCellBefore";
        private const string DefaultOptionsRootName = "PullDownCellOptions";
        private const string DefaultOpenButtonName = "ButtonArrow";
        private const string DefaultSelectedTextName = "TextOption";
        private const string DefaultOverlayRootName = "PullDownOverlayLayer";
        /// <summary>
        /// Margin kept between the options list and each edge of the visible overlay bounds, in
        /// overlay-local units.
        /// </summary>
        private const float OverlayEdgePadding = 8f;

        [SerializeField] private UIInputView _generationView;
        [SerializeField] private GameObject _beforeRoot;
        [SerializeField] private Button _openButton;
        [SerializeField] private TextMeshProUGUI _selectedText;
        [SerializeField] private GameObject _optionsRoot;
        [SerializeField] private UIPointerOperation _overlayInput;
        [SerializeField] private Transform _optionParent;
        [SerializeField] private ToggleCell _optionTemplate;
        /// <summary>
        /// Row height used for sizing and wheel scrolling; a value of zero or less falls back to
        /// the template's measured height.
        /// </summary>
        [SerializeField] private float _optionHeight = 50f;
        [SerializeField] private ToggleGroup _toggleGroup;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private RectTransform _overlayRoot;
        /// <summary>
        /// Added to the anchor's top edge when the list opens downward, and subtracted from its
        /// bottom edge when it opens upward.
        /// </summary>
        [SerializeField] private Vector2 _optionsOffset;

        /// <summary>
        /// Shared by every instance: opening one cell closes whichever other cell is recorded here.
        /// </summary>
        private static PullDownCell _expandedCell;

        private readonly List<PullDownOptionData> _options = new List<PullDownOptionData>();
        /// <summary>
        /// Pooled rows; rows beyond the current option count are deactivated rather than destroyed.
        /// </summary>
        private readonly List<ToggleCell> _optionCells = new List<ToggleCell>();
        private Action<string> _onValueChanged;
        private RectTransform _rectTransform;
        private RectTransform _beforeRectTransform;
        private RectTransform _optionsRectTransform;
        private Button _boundOpenButton;
        private string _selectedValue;
        /// <summary>
        /// Snapshot of the options root's parent, sibling index and layout taken once by
        /// CaptureOptionsPlacement, so that closing can undo the move into the overlay parent.
        /// </summary>
        private Transform _optionsOriginalParent;
        private int _optionsOriginalSiblingIndex;
        private Vector2 _optionsOriginalAnchorMin;
        private Vector2 _optionsOriginalAnchorMax;
        private Vector2 _optionsOriginalPivot;
        private Vector2 _optionsOriginalAnchoredPosition;
        private Vector2 _optionsOriginalSizeDelta;
        private bool _hasCapturedOptionsPlacement;
        private bool _isExpanded;
        /// <summary>
        /// Vertical shift added to the list's position when scrolling without a ScrollRect; it is
        /// kept inside the min/max range that the last placement computed.
        /// </summary>
        private float _optionsScrollOffset;
        private float _minOptionsScrollOffset;
        private float _maxOptionsScrollOffset;
        /// <summary>
        /// Added and bound only when no ScrollRect is found, so wheel input reaches
        /// ScrollFromOverlay.
        /// </summary>
        private PullDownOverlayScrollHandler _scrollHandler;
        /// <summary>
        /// Rectangle that the list is clamped to; it is the enclosing scroll viewport when one
        /// exists, otherwise the overlay root itself.
        /// </summary>
        private RectTransform _overlayBoundsRoot;
        private LayoutElement _optionsLayoutElement;

        /// <summary>
        /// Close at startup hides the options and restores their captured placement, so the cell
        /// starts collapsed whatever state the scene was saved in.
        /// </summary>
        private void Awake() {
            EnsureReferences();
            BindOpenButton();
            Close();
        }

        /// <summary>
        /// Does nothing unless this cell is expanded or registered as the open one. Otherwise it
        /// clears the shared slot, shows the closed-state root again and hides the options without
        /// reparenting them. A later Close or Open still works because the placement snapshot is
        /// kept.
        /// </summary>
        private void OnDisable() {
            if (!_isExpanded && _expandedCell != this)
                return;
            if (_expandedCell == this)
                _expandedCell = null;
            _isExpanded = false;
            if (_beforeRoot)
                _beforeRoot.SetActive(true);
            HideOptionsOverlay(false);
        }

        /// <summary>
        /// Clears the shared open-cell slot so no other cell later tries to close a destroyed one,
        /// and detaches Open from the button.
        /// </summary>
        private void OnDestroy() {
            if (_expandedCell == this)
                _expandedCell = null;
            if (_boundOpenButton) {
                _boundOpenButton.onClick.RemoveListener(Open);
                _boundOpenButton = null;
            }
        }

        /// <summary>
        /// Order matters here. SetOptions builds rows while _selectedValue still holds the old
        /// value. SetValue then fixes the text and toggle states without notifying. Finally scroll
        /// is reset and the list is closed.
        /// </summary>
        public void Initialize(IReadOnlyList<PullDownOptionData> options, string selectedValue,
                               Action<string> onValueChanged = null) {
            EnsureReferences();
            BindOpenButton();
            _onValueChanged = onValueChanged;
            SetOptions(options);
            SetValue(selectedValue, false);
            ResetScroll();
            Close();
        }

        /// <summary>
        /// Unknown values are replaced by the first option (see FindOption), so _selectedValue
        /// always names a listed option when any exist. The callback fires only when notify is true
        /// and the value differs from the previous one by ordinal comparison.
        /// </summary>
        public void SetValue(string value, bool notify = false) {
            EnsureReferences();
            var previousValue = _selectedValue;
            var option = FindOption(value);
            _selectedValue = option.Value;
            RefreshSelection();

            if (notify && !string.Equals(previousValue, _selectedValue, StringComparison.Ordinal))
                _onValueChanged?.Invoke(_selectedValue);
        }

        /// <summary>
        /// Turning interaction off also collapses an open list, so the user cannot pick an option
        /// from a disabled cell.
        /// </summary>
        public void SetInteractable(bool interactable) {
            EnsureReferences();
            if (_openButton)
                _openButton.interactable = interactable;
            for (var i = 0; i < _optionCells.Count; i++) {
                if (_optionCells[i])
                    _optionCells[i].SetInteractable(interactable);
            }

            if (!interactable)
                Close();
        }

        public void SetDisplayText(string text) {
            EnsureReferences();
            if (_selectedText)
                _selectedText.text = text ?? string.Empty;
        }

        /// <summary>
        /// Ignored while the open button is non-interactable. This matters because Open is also
        /// reachable as a public method, not only through the button.
        /// </summary>
        public void Open() {
            EnsureReferences();
            if (_openButton && !_openButton.interactable)
                return;
            SetExpanded(true);
        }

        public void Close() {
            SetExpanded(false);
        }

        /// <summary>
        /// Copies the given options; a null list counts as empty. Rows are then matched to options
        /// by index. For example, 3 options with 5 pooled rows leave rows 3 and 4 inactive.
        /// </summary>
        private void SetOptions(IReadOnlyList<PullDownOptionData> options) {
            _options.Clear();
            if (options != null) {
                for (var i = 0; i < options.Count; i++)
                    _options.Add(options[i]);
            }

            EnsureOptionCells();
            for (var i = 0; i < _optionCells.Count; i++) {
                var cell = _optionCells[i];
                if (!cell)
                    continue;

                var shouldShow = i < _options.Count;
                cell.gameObject.SetActive(shouldShow);
                if (shouldShow) {
                    var option = _options[i];
                    SetupOptionCell(cell, option);
                }
            }
        }

        /// <summary>
        /// Throws when the overlay input view is missing, because every row routes its input
        /// through that view. Each row's callback captures its own option and acts only when the
        /// toggle turns on, which leads to SelectOption.
        /// </summary>
        private void SetupOptionCell(ToggleCell cell, PullDownOptionData option) {
            if (!_overlayInput || !_overlayInput.InputView)
                throw new InvalidOperationException("Pull-down input owner is missing.");

            cell.ConfigureInput(_overlayInput.InputView);
            if (cell.Toggle && _toggleGroup)
                cell.Toggle.group = _toggleGroup;
            cell.Initialize(string.Equals(option.Value, _selectedValue, StringComparison.Ordinal),
                            option.DisplayText, isOn => {
                                if (isOn)
                                    SelectOption(option.Value);
                            });
        }

        /// <summary>
        /// changed is measured before SetValue overwrites _selectedValue. The callback runs after
        /// Close, so the handler sees the list already collapsed.
        /// </summary>
        private void SelectOption(string value) {
            var changed = !string.Equals(_selectedValue, value, StringComparison.Ordinal);
            SetValue(value, false);
            Close();
            if (changed)
                _onValueChanged?.Invoke(_selectedValue);
        }

        /// <summary>
        /// Uses SetIsOnWithoutNotify so that updating the toggles does not loop back into
        /// SelectOption. Only indices present in both lists are touched.
        /// </summary>
        private void RefreshSelection() {
            var selected = FindOption(_selectedValue);
            if (_selectedText)
                _selectedText.text = selected.DisplayText;

            for (var i = 0; i < _optionCells.Count && i < _options.Count; i++) {
                var cell = _optionCells[i];
                if (!cell)
                    continue;
                cell.SetIsOnWithoutNotify(string.Equals(_options[i].Value, selected.Value, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Lookup uses ordinal comparison. With no options, it returns a placeholder that carries
        /// the requested value and empty display text. An unmatched value falls back to the first
        /// option.
        /// </summary>
        private PullDownOptionData FindOption(string value) {
            if (_options.Count == 0)
                return new PullDownOptionData(value, string.Empty);

            foreach (var option in _options) {
                if (string.Equals(option.Value, value, StringComparison.Ordinal))
                    return option;
            }

            return _options[0];
        }

        /// <summary>
        /// When opening, scroll is reset before the overlay is shown, so the new placement starts
        /// from offset zero and recomputes its bounds.
        /// </summary>
        private void SetExpanded(bool expanded) {
            EnsureReferences();
            if (expanded) {
                if (_expandedCell && _expandedCell != this)
                    _expandedCell.Close();
                _expandedCell = this;
                _isExpanded = true;
                ResetScroll();
                ShowOptionsOverlay();
                if (_beforeRoot)
                    _beforeRoot.SetActive(false);
            } else {
                if (_expandedCell == this)
                    _expandedCell = null;
                _isExpanded = false;
                if (_beforeRoot)
                    _beforeRoot.SetActive(true);
                HideOptionsOverlay(true);
            }
        }

        /// <summary>
        /// Fills each empty reference in dependency order. It finds the roots by name, derives
        /// their RectTransforms, then the ScrollRect, and from that the option parent, button,
        /// text, toggle group and template. Lookups include inactive children. It ends by capturing
        /// the options placement the first time the options RectTransform is available.
        /// </summary>
        private void EnsureReferences() {
            if (!_rectTransform)
                _rectTransform = transform as RectTransform;
            if (!_beforeRoot)
                _beforeRoot = FindChildGameObject(DefaultBeforeRootName);
            if (!_optionsRoot)
                _optionsRoot = FindChildGameObject(DefaultOptionsRootName);
            if (!_beforeRectTransform && _beforeRoot)
                _beforeRectTransform = _beforeRoot.transform as RectTransform;
            if (!_optionsRectTransform && _optionsRoot)
                _optionsRectTransform = _optionsRoot.transform as RectTransform;
            if (!_scrollRect && _optionsRoot)
                _scrollRect = _optionsRoot.GetComponentInChildren<ScrollRect>(true);
            // The scroll handler is only attached when the options have no ScrollRect; with a
            // ScrollRect, scrolling is left to it.
            if (_optionsRoot && !_scrollRect && !_scrollHandler) {
                _scrollHandler = _optionsRoot.GetComponent<PullDownOverlayScrollHandler>();
                if (!_scrollHandler)
                    _scrollHandler = _optionsRoot.AddComponent<PullDownOverlayScrollHandler>();
                _scrollHandler.Bind(this);
            }

            // A ScrollRect's content takes over as the option parent when none was set or when the
            // options root itself was set.
            if (_scrollRect && _scrollRect.content) {
                if (!_optionParent || _optionParent == _optionsRoot.transform)
                    _optionParent = _scrollRect.content;
            }

            if (!_optionParent && _optionsRoot)
                _optionParent = ResolveOptionParent();
            if (!_openButton && _beforeRoot)
                _openButton = FindChildComponent<Button>(_beforeRoot.transform, DefaultOpenButtonName);
            if (!_selectedText && _beforeRoot)
                _selectedText = FindChildComponent<TextMeshProUGUI>(_beforeRoot.transform, DefaultSelectedTextName);
            if (!_toggleGroup && _optionsRoot) {
                _toggleGroup = _optionsRoot.GetComponent<ToggleGroup>();
                if (!_toggleGroup)
                    _toggleGroup = _optionsRoot.AddComponent<ToggleGroup>();
                // With switch-off disallowed, the group keeps one row on once any row is on,
                // matching the single selected value.
                _toggleGroup.allowSwitchOff = false;
            }

            // The template is the first ToggleCell under the option parent, so it is also one of
            // the pooled rows that EnsureOptionCells collects.
            if (!_optionTemplate && _optionParent)
                _optionTemplate = _optionParent.GetComponentInChildren<ToggleCell>(true);

            CaptureOptionsPlacement();
        }

        /// <summary>
        /// Skips work when this button is already bound. Removing before adding keeps Open
        /// registered at most once even if the listener was already present.
        /// </summary>
        private void BindOpenButton() {
            if (!_openButton || _boundOpenButton == _openButton)
                return;
            if (_boundOpenButton)
                _boundOpenButton.onClick.RemoveListener(Open);
            _openButton.onClick.RemoveListener(Open);
            _openButton.onClick.AddListener(Open);
            _boundOpenButton = _openButton;
        }

        /// <summary>
        /// Rebuilds the pool from every ToggleCell under the option parent, active or not, and then
        /// clones the template until there is one row per option. Clones are named with their pool
        /// index, for example "Row_3" for a template named "Row". Without a template, no rows are
        /// created.
        /// </summary>
        private void EnsureOptionCells() {
            _optionCells.Clear();
            if (_optionParent)
                _optionCells.AddRange(_optionParent.GetComponentsInChildren<ToggleCell>(true));

            if (!_optionTemplate)
                return;

            while (_optionCells.Count < _options.Count) {
                var cell = UIInputFactory.Create(_generationView.GenerationOwner,
                                                 _optionTemplate,
                                                 _optionParent,
                                                 false);
                cell.gameObject.name = $"{_optionTemplate.gameObject.name}_{_optionCells.Count}";
                _optionCells.Add(cell);
            }

            // New rows change the list height, so an open list is laid out again.
            if (_isExpanded)
                PositionOptionsOverlay();
        }

        /// <summary>
        /// Runs only once, so later calls cannot overwrite the snapshot with overlay-time values.
        /// </summary>
        private void CaptureOptionsPlacement() {
            if (_hasCapturedOptionsPlacement || !_optionsRectTransform)
                return;
            _optionsOriginalParent = _optionsRectTransform.parent;
            _optionsOriginalSiblingIndex = _optionsRectTransform.GetSiblingIndex();
            _optionsOriginalAnchorMin = _optionsRectTransform.anchorMin;
            _optionsOriginalAnchorMax = _optionsRectTransform.anchorMax;
            _optionsOriginalPivot = _optionsRectTransform.pivot;
            _optionsOriginalAnchoredPosition = _optionsRectTransform.anchoredPosition;
            _optionsOriginalSizeDelta = _optionsRectTransform.sizeDelta;
            _hasCapturedOptionsPlacement = true;
        }

        /// <summary>
        /// Placement is computed before the options root is activated, so the list appears directly
        /// at its final position and size.
        /// </summary>
        private void ShowOptionsOverlay() {
            if (!_optionsRoot || !_optionsRectTransform)
                return;

            CaptureOptionsPlacement();
            ResolveOverlayRoots();
            // Sets ignoreLayout so that any layout group in the overlay parent leaves the list's
            // position and size alone.
            SetOptionsIgnoreLayout(true);
            // Reparents without keeping world position and moves the list to last sibling; a later
            // sibling is drawn over earlier ones.
            if (_overlayRoot && _optionsRectTransform.parent != _overlayRoot) {
                _optionsRectTransform.SetParent(_overlayRoot, false);
                _optionsRectTransform.SetAsLastSibling();
            }
            else {
                _optionsRectTransform.SetAsLastSibling();
            }

            PositionOptionsOverlay();
            _optionsRoot.SetActive(true);
        }

        /// <summary>
        /// Deactivates first, then restores the snapshot only when asked and when a snapshot with a
        /// live parent exists.
        /// </summary>
        private void HideOptionsOverlay(bool restorePlacement) {
            if (!_optionsRoot || !_optionsRectTransform)
                return;

            _optionsRoot.SetActive(false);
            if (restorePlacement && _hasCapturedOptionsPlacement && _optionsOriginalParent) {
                _optionsRectTransform.SetParent(_optionsOriginalParent, false);
                // The sibling index is clamped to the last valid index. For example, an original
                // index of 4 under a parent that now has 3 children becomes 2.
                _optionsRectTransform.SetSiblingIndex(Mathf.Min(_optionsOriginalSiblingIndex,
                                                              _optionsOriginalParent.childCount - 1));
                _optionsRectTransform.anchorMin = _optionsOriginalAnchorMin;
                _optionsRectTransform.anchorMax = _optionsOriginalAnchorMax;
                _optionsRectTransform.pivot = _optionsOriginalPivot;
                _optionsRectTransform.anchoredPosition = _optionsOriginalAnchoredPosition;
                _optionsRectTransform.sizeDelta = _optionsOriginalSizeDelta;
            }

            SetOptionsIgnoreLayout(false);
        }

        /// <summary>
        /// Places the list in overlay-local space with a top-left pivot. Width comes from the
        /// anchor. Height is the content height, or a shorter viewport when a ScrollRect is used.
        /// The scroll offset is then added to the computed position.
        /// </summary>
        private void PositionOptionsOverlay() {
            if (!_optionsRectTransform || !_overlayRoot)
                return;

            var anchorRect = _beforeRectTransform ? _beforeRectTransform : _rectTransform;
            if (!anchorRect)
                return;

            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order. corners[0] is therefore the anchor's bottom edge and corners[1] its top edge.
            // Both calculators receive them in swapped order, so their top-left parameter holds
            // corners[1].
            var anchorCorners = new Vector3[4];
            anchorRect.GetWorldCorners(anchorCorners);
            var anchorTopLeft = _overlayRoot.InverseTransformPoint(anchorCorners[0]);
            var anchorBottomLeft = _overlayRoot.InverseTransformPoint(anchorCorners[1]);

            var width = GetAnchorWidth(anchorRect);
            var contentHeight = CalculateOptionsHeight();
            var height = CalculateOptionsViewportHeight(anchorBottomLeft, anchorTopLeft, contentHeight);
            var anchoredPosition = CalculateOptionsOverlayPosition(anchorBottomLeft,
                                                                   anchorTopLeft,
                                                                   width,
                                                                   height);

            // Anchors are centred and localPosition is set directly, so the position is relative
            // to the overlay root's pivot and the list's top-left pivot sits on it.
            _optionsRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            _optionsRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _optionsRectTransform.pivot = new Vector2(0f, 1f);
            _optionsRectTransform.localPosition = anchoredPosition + new Vector3(0f, _optionsScrollOffset, 0f);
            _optionsRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            _optionsRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            ConfigureScrollRect(width, contentHeight);
        }

        /// <summary>
        /// Picks a side. By default the list drops down from the anchor's top edge. If only upward
        /// fits, its bottom is aligned with the anchor's bottom edge. If neither fits, it uses
        /// whichever side has more room. x and y are then clamped inside the padded visible rect.
        /// </summary>
        private Vector3 CalculateOptionsOverlayPosition(Vector3 anchorTopLeft, Vector3 anchorBottomLeft,
                                                        float optionsWidth, float optionsHeight) {
            var visibleRect = GetOverlayVisibleRect();
            var x = anchorTopLeft.x + _optionsOffset.x;
            // With no usable visible rect, placement is unclamped and scrolling is disabled by an
            // empty range.
            if (visibleRect.width <= 0f || visibleRect.height <= 0f) {
                ResetScrollBounds(0f, 0f);
                return new Vector3(x, anchorTopLeft.y + _optionsOffset.y, 0f);
            }

            var minX = visibleRect.xMin + OverlayEdgePadding;
            var maxX = visibleRect.xMax - optionsWidth - OverlayEdgePadding;
            var minY = visibleRect.yMin + OverlayEdgePadding;
            var maxY = visibleRect.yMax - OverlayEdgePadding;

            var y = anchorTopLeft.y + _optionsOffset.y;
            var belowY = y - optionsHeight;
            var aboveY = anchorBottomLeft.y - _optionsOffset.y;
            var aboveTopY = aboveY + optionsHeight;

            var fitsBelow = belowY >= minY;
            var fitsAbove = aboveTopY <= maxY;
            var openAbove = !fitsBelow && fitsAbove;
            if (!fitsBelow && !fitsAbove) {
                var spaceBelow = y - minY;
                var spaceAbove = maxY - aboveY;
                openAbove = spaceAbove > spaceBelow;
            }

            y = openAbove ? aboveTopY : y;

            // A list wider than the visible area is pinned to the left padding instead of being
            // clamped into an inverted range.
            x = maxX < minX ? minX : Mathf.Clamp(x, minX, maxX);
            y = Mathf.Clamp(y, minY, maxY);

            // y has already been clamped to maxY, so the lower bound works out to zero. The upper
            // bound is how far the list's bottom passes minY. Example: y=300, height=500,
            // minY=-100 gives 100, so scrolling can raise the list by up to 100.
            var visibleAbove = Mathf.Min(0f, maxY - y);
            var visibleBelow = Mathf.Max(0f, minY + optionsHeight - y);
            ResetScrollBounds(visibleAbove, visibleBelow);

            return new Vector3(x, y, 0f);
        }

        /// <summary>
        /// At least one row is counted so an empty list still has height. Example: 4 rows of 50
        /// with vertical padding 10 and spacing 5 give 200+10+15=225.
        /// </summary>
        private float CalculateOptionsHeight() {
            var optionCount = Mathf.Max(1, _options.Count);
            var optionHeight = _optionHeight > 0f ? _optionHeight : GetTemplateHeight();
            var height = optionCount * optionHeight;
            if (_optionParent &&
                _optionParent.TryGetComponent<VerticalLayoutGroup>(out var layoutGroup)) {
                height += layoutGroup.padding.vertical;
                height += Mathf.Max(0, optionCount - 1) * layoutGroup.spacing;
            }

            return height;
        }

        /// <summary>
        /// Without a ScrollRect, the full content height is used and overflow is handled by the
        /// offset scrolling. With one, the viewport takes the larger of the spaces below and above
        /// the anchor, or the whole padded rect if both are non-positive.
        /// </summary>
        private float CalculateOptionsViewportHeight(Vector3 anchorTopLeft, Vector3 anchorBottomLeft, float contentHeight) {
            if (!UsesScrollRect() || !_overlayRoot)
                return contentHeight;

            var visibleRect = GetOverlayVisibleRect();
            if (visibleRect.width <= 0f || visibleRect.height <= 0f)
                return contentHeight;

            var minY = visibleRect.yMin + OverlayEdgePadding;
            var maxY = visibleRect.yMax - OverlayEdgePadding;
            var belowY = anchorTopLeft.y + _optionsOffset.y;
            var aboveTopY = anchorBottomLeft.y - _optionsOffset.y;
            var spaceBelow = belowY - minY;
            var spaceAbove = maxY - aboveTopY;
            var preferredHeight = Mathf.Max(spaceBelow, spaceAbove);
            if (preferredHeight <= 0f)
                preferredHeight = maxY - minY;

            // The viewport is at least one row tall, but never taller than the content. Example:
            // content 500, spaces 300 below and 100 above, row 50 gives a viewport of 300 showing
            // scrollable content.
            var minimumHeight = Mathf.Min(contentHeight, Mathf.Max(1f, GetTemplateHeight()));
            return Mathf.Clamp(contentHeight, minimumHeight, Mathf.Max(minimumHeight, preferredHeight));
        }

        /// <summary>
        /// Only vertical scrolling is enabled; the content is sized to the full list so the
        /// ScrollRect can scroll it.
        /// </summary>
        private void ConfigureScrollRect(float width, float contentHeight) {
            if (!UsesScrollRect())
                return;

            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            _scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
        }

        /// <summary>
        /// Prefers the template's live rect height, then its sizeDelta height, and uses 50 when
        /// neither is positive.
        /// </summary>
        private float GetTemplateHeight() {
            if (_optionTemplate) {
                var templateTransform = _optionTemplate.transform as RectTransform;
                if (templateTransform) {
                    var templateHeight = templateTransform.rect.height;
                    if (templateHeight > 0f)
                        return templateHeight;
                    if (templateTransform.sizeDelta.y > 0f)
                        return templateTransform.sizeDelta.y;
                }
            }

            return 50f;
        }

        /// <summary>
        /// The negated comparison also sends NaN to the sizeDelta fallback; 600 is used when
        /// neither value is positive.
        /// </summary>
        private static float GetAnchorWidth(RectTransform rectTransform) {
            var width = rectTransform.rect.width;
            if (!(width > 0f))
                width = rectTransform.sizeDelta.x;
            return width > 0f ? width : 600f;
        }

        /// <summary>
        /// Ignored when collapsed or when the range is empty. Offset is reduced by delta times row
        /// height. Example: delta -1 with 50-pixel rows adds 50, raising the list until the max
        /// bound.
        /// </summary>
        private void ScrollOptions(float scrollDeltaY) {
            if (!_isExpanded)
                return;
            if (Mathf.Approximately(_minOptionsScrollOffset, _maxOptionsScrollOffset))
                return;

            var optionHeight = _optionHeight > 0f ? _optionHeight : GetTemplateHeight();
            _optionsScrollOffset = Mathf.Clamp(_optionsScrollOffset - scrollDeltaY * optionHeight,
                                              _minOptionsScrollOffset,
                                              _maxOptionsScrollOffset);
            PositionOptionsOverlay();
        }

        /// <summary>
        /// Returns Executed for any non-zero delta it can dispatch, even when ScrollOptions then
        /// does nothing because the list is closed or fits already.
        /// </summary>
        internal UIOperationResult ScrollFromOverlay(float scrollDeltaY) {
            if (!_overlayInput || !_overlayInput.CanDispatch)
                return UIOperationResult.ConsumedRejected;
            if (scrollDeltaY == 0f)
                return UIOperationResult.NotApplicable;

            ScrollOptions(scrollDeltaY);
            return UIOperationResult.Executed;
        }

        /// <summary>
        /// A normalized position of 1 shows the top of the ScrollRect content.
        /// </summary>
        private void ResetScroll() {
            _optionsScrollOffset = 0f;
            _minOptionsScrollOffset = 0f;
            _maxOptionsScrollOffset = 0f;
            if (_scrollRect)
                _scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Clamps the current offset into the new range so a placement change cannot leave it out
        /// of bounds.
        /// </summary>
        private void ResetScrollBounds(float minOffset, float maxOffset) {
            _minOptionsScrollOffset = minOffset;
            _maxOptionsScrollOffset = maxOffset;
            _optionsScrollOffset = Mathf.Clamp(_optionsScrollOffset, minOffset, maxOffset);
        }

        /// <summary>
        /// Searches this object and all descendants, inactive included; the first name match wins.
        /// </summary>
        private GameObject FindChildGameObject(string objectName) {
            var transforms = GetComponentsInChildren<Transform>(true);
            foreach (var child in transforms) {
                if (child.name == objectName)
                    return child.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Order of preference: the ScrollRect content, then a descendant named "Content", then the
        /// options root itself.
        /// </summary>
        private Transform ResolveOptionParent() {
            if (_scrollRect && _scrollRect.content)
                return _scrollRect.content;
            if (!_optionsRoot)
                return null;

            var content = FindChildTransform(_optionsRoot.transform, "Content");
            return content ? content : _optionsRoot.transform;
        }

        private static Transform FindChildTransform(Transform root, string objectName) {
            var children = root.GetComponentsInChildren<Transform>(true);
            foreach (var child in children) {
                if (child.name == objectName)
                    return child;
            }

            return null;
        }

        private bool UsesScrollRect() {
            return _scrollRect && _scrollRect.content;
        }

        /// <summary>
        /// Order of preference: content of an enclosing ScrollRect, so the list scrolls with the
        /// page and is clamped to its viewport; then the serialized overlay root; then the nearest
        /// ancestor-level object named PullDownOverlayLayer; then the original parent of the
        /// options. A fallback stays stored in _overlayRoot, so later calls reuse it.
        /// </summary>
        private void ResolveOverlayRoots() {
            RectTransform scrollOverlayRoot;
            RectTransform scrollBoundsRoot;
            if (TryFindScrollOverlayRoots(out scrollOverlayRoot, out scrollBoundsRoot)) {
                _overlayRoot = scrollOverlayRoot;
                _overlayBoundsRoot = scrollBoundsRoot;
                return;
            }

            if (_overlayRoot) {
                _overlayBoundsRoot = _overlayRoot;
                return;
            }

            _overlayRoot = FindNamedOverlayRoot();
            if (_overlayRoot) {
                _overlayBoundsRoot = _overlayRoot;
                return;
            }

            _overlayRoot = _optionsOriginalParent as RectTransform;
            _overlayBoundsRoot = _overlayRoot;
        }

        /// <summary>
        /// Checks ScrollRects on this object and its ancestors, nearest first, and takes the first
        /// whose content contains this cell. The bounds are its viewport, or its own rect when no
        /// viewport is set.
        /// </summary>
        private bool TryFindScrollOverlayRoots(out RectTransform overlayRoot, out RectTransform boundsRoot) {
            var scrollRects = GetComponentsInParent<ScrollRect>(true);
            foreach (var scrollRect in scrollRects) {
                if (!scrollRect || !scrollRect.content || !IsParentOrSelf(scrollRect.content, transform))
                    continue;

                overlayRoot = scrollRect.content;
                boundsRoot = scrollRect.viewport ? scrollRect.viewport : scrollRect.transform as RectTransform;
                return overlayRoot && boundsRoot;
            }

            overlayRoot = null;
            boundsRoot = null;
            return false;
        }

        /// <summary>
        /// When the bounds root differs, its four world corners are converted into overlay-local
        /// space and their min/max is taken. This gives an axis-aligned rect even when scale or
        /// rotation differ between the two roots.
        /// </summary>
        private Rect GetOverlayVisibleRect() {
            if (!_overlayRoot)
                return Rect.zero;

            var boundsRoot = _overlayBoundsRoot ? _overlayBoundsRoot : _overlayRoot;
            if (boundsRoot == _overlayRoot)
                return _overlayRoot.rect;

            var corners = new Vector3[4];
            boundsRoot.GetWorldCorners(corners);

            var localPoint = _overlayRoot.InverseTransformPoint(corners[0]);
            var minX = localPoint.x;
            var maxX = localPoint.x;
            var minY = localPoint.y;
            var maxY = localPoint.y;

            for (var i = 1; i < corners.Length; i++) {
                localPoint = _overlayRoot.InverseTransformPoint(corners[i]);
                minX = Mathf.Min(minX, localPoint.x);
                maxX = Mathf.Max(maxX, localPoint.x);
                minY = Mathf.Min(minY, localPoint.y);
                maxY = Mathf.Max(maxY, localPoint.y);
            }

            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// A LayoutElement is added only when layout must be ignored; clearing the flag touches an
        /// existing one only.
        /// </summary>
        private void SetOptionsIgnoreLayout(bool ignoreLayout) {
            if (!_optionsRoot)
                return;

            if (!_optionsLayoutElement) {
                _optionsLayoutElement = _optionsRoot.GetComponent<LayoutElement>();
                if (!_optionsLayoutElement && ignoreLayout)
                    _optionsLayoutElement = _optionsRoot.AddComponent<LayoutElement>();
            }

            if (_optionsLayoutElement)
                _optionsLayoutElement.ignoreLayout = ignoreLayout;
        }

        /// <summary>
        /// Walks up from child, so the result is also true when the two are the same transform.
        /// </summary>
        private static bool IsParentOrSelf(Transform parent, Transform child) {
            var cursor = child;
            while (cursor) {
                if (cursor == parent)
                    return true;
                cursor = cursor.parent;
            }

            return false;
        }

        /// <summary>
        /// Looks at the children of this transform first, then at the children of each ancestor in
        /// turn. The first object with the overlay-layer name wins.
        /// </summary>
        private RectTransform FindNamedOverlayRoot() {
            var cursor = transform;
            while (cursor) {
                foreach (Transform sibling in cursor) {
                    if (sibling.name == DefaultOverlayRootName)
                        return sibling as RectTransform;
                }

                cursor = cursor.parent;
            }

            return null;
        }

        /// <summary>
        /// Takes the first descendant with the given name that has the component on itself or below
        /// it. If no named match has one, any component of that type under the root, the root
        /// included, is returned.
        /// </summary>
        private static T FindChildComponent<T>(Transform root, string objectName) where T : Component {
            var transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (var child in transforms) {
                if (child.name != objectName)
                    continue;

                var component = child.GetComponent<T>();
                if (component)
                    return component;

                component = child.GetComponentInChildren<T>(true);
                if (component)
                    return component;
            }

            return root.GetComponentInChildren<T>(true);
        }
    }
}
