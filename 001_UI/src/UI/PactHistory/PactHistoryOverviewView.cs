/*
 * Builds and runs an overlay that shows pact snapshots as a scaled grid of name cells in the place
 * of a normal view. Create checks the templates, makes a root that copies the normal view's layout
 * and background, and calls Initialize. Initialize builds the Viewport, ScaleRoot, Grid and
 * ExpandedLayer hierarchy, the empty-state text and the toggle, and leaves the root inactive.
 * AddSnapshot appends cells, and RefreshLayout feeds the viewport size to
 * PactHistoryOverviewLayout and applies the result. Hovering a cell shows one shared preview; an
 * exit only requests hiding, and LateUpdate clears the preview once neither the cell nor the
 * preview is under the pointer.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.Localization;

namespace UI.PactHistory
{
    /// <summary>
    /// 通常システムウィンドウに重ねる Overview。履歴生成は行わず登録済みスナップショットを再利用する。
    /// </summary>
    public sealed class PactHistoryOverviewView : MonoBehaviour
    {
        /// <summary>
        /// Localization keys for the toggle's two labels, looked up through LocalizedTextGetter.
        /// </summary>
        private const string NormalModeLabelKey = "PactHistoryDisplayNormal";
        private const string OverviewModeLabelKey = "PactHistoryDisplayOverview";

        /// <summary>
        /// Cells in insertion order. Each cell's Index equals its position here, which
        /// PositionPreview maps to a row and column.
        /// </summary>
        private readonly List<PactNameCell> _cells = new List<PactNameCell>();
        private UIInputOwner _generationOwner;
        private RectTransform _viewport;
        private RectTransform _scaleRoot;
        private RectTransform _gridRoot;
        private RectTransform _overlayRoot;
        private RectTransform _previewContainer;
        private GridLayoutGroup _gridLayout;
        private PactNameCell _nameCellTemplate;
        private PactCellComponents _previewCell;
        private TMP_Text _noPactText;
        private ToggleSwitchVisuals _toggleVisuals;
        private Button _toggleButton;
        private Action _toggleAction;
        private Vector2 _cellSize;
        private Vector2 _spacing;
        private Vector2 _previewSize;
        private int _minimumColumns;
        private int _maximumColumns;
        private int _expectedMaximumCount;
        private float _minimumScale;
        /// <summary>
        /// Index whose snapshot the preview shows, or -1 when no preview is shown.
        /// </summary>
        private int _displayedIndex = -1;
        /// <summary>
        /// Index of the cell last entered and not yet exited, or -1.
        /// </summary>
        private int _sourceHoveredIndex = -1;
        private bool _isPreviewHovered;
        /// <summary>
        /// Set by an exit. The hide waits for LateUpdate, so an enter later in the same frame can
        /// cancel it.
        /// </summary>
        private bool _hidePreviewRequested;
        private bool _hasWarnedAboutCapacity;
        private bool _isInitialized;
        /// <summary>
        /// Result of the last RefreshLayout, read by PositionPreview for the column count and the
        /// bounds.
        /// </summary>
        private PactHistoryOverviewLayoutResult _layout;

        /// <summary>
        /// システムウィンドウ子階層として Overview root を生成する。
        /// </summary>
        public static PactHistoryOverviewView Create(
            UIInputOwner generationOwner,
            RectTransform owner,
            GameObject normalViewRoot,
            Image normalViewBackground,
            PactCellComponents pactCellTemplate,
            PactNameCell pactNameCellTemplate,
            TMP_Text noPactTemplate,
            ToggleSwitchVisuals toggleTemplate,
            RectTransform viewportLayout,
            RectTransform toggleLayout,
            Vector2 spacing,
            int minimumColumns,
            int maximumColumns,
            float minimumScale,
            int expectedMaximumCount,
            Action toggleAction)
        {
            // Missing references, or a name-cell template without an authored size, log an error
            // and return null. A null generationOwner, in contrast, throws.
            if (!owner || !normalViewRoot || !normalViewBackground || !pactCellTemplate ||
                !pactNameCellTemplate || !pactNameCellTemplate.IsConfigured || !pactNameCellTemplate.TryGetAuthoredSize(out _) ||
                !noPactTemplate || !toggleTemplate || !viewportLayout || !toggleLayout)
            {
                Debug.LogError("PactHistoryOverviewView requires all authored UI references.");
                return null;
            }

            RectTransform normalRect = normalViewRoot.transform as RectTransform;
            if (!normalRect)
            {
                Debug.LogError("PactHistoryOverviewView requires a RectTransform normal view root.");
                return null;
            }
            if (generationOwner == null) throw new ArgumentNullException(nameof(generationOwner));
            generationOwner.Validate();

            GameObject rootObject = new GameObject("PactHistoryOverview", typeof(RectTransform));
            rootObject.layer = owner.gameObject.layer;
            RectTransform rootRect = rootObject.transform as RectTransform;
            rootRect.SetParent(owner, false);
            CopyLayout(normalRect, rootRect);
            // Inserting at the normal view's sibling index places the overview directly before the
            // normal view in the owner's children.
            rootRect.SetSiblingIndex(normalRect.GetSiblingIndex());

            Image background = rootObject.AddComponent<Image>();
            CopyImage(normalViewBackground, background);

            PactHistoryOverviewView view = rootObject.AddComponent<PactHistoryOverviewView>();
            // The owner must be set before Initialize, which passes it to each
            // UIInputFactory.Create call.
            view._generationOwner = generationOwner;
            view.Initialize(
                owner,
                pactCellTemplate,
                pactNameCellTemplate,
                noPactTemplate,
                toggleTemplate,
                viewportLayout,
                toggleLayout,
                spacing,
                minimumColumns,
                maximumColumns,
                minimumScale,
                expectedMaximumCount,
                toggleAction);
            return view;
        }

        /// <summary>
        /// 履歴通知から追加された既存内容コピーを末尾に配置する。
        /// </summary>
        public void AddSnapshot(PactCellSnapshot snapshot)
        {
            // Snapshots that arrive before initialization, or that are null, are dropped, not
            // queued.
            if (!_isInitialized || snapshot == null) return;

            // The index given to the cell is the count before Add, so it matches the cell's
            // position in _cells.
            PactNameCell cell = UIInputFactory.Create(
                _generationOwner,
                _nameCellTemplate,
                _gridRoot,
                instance => instance.Initialize(snapshot, _cells.Count, this));
            _cells.Add(cell);
            RefreshEmptyState();

            // The warning is logged only once. The layout still plans for the larger of the actual
            // count and the expected maximum.
            if (!_hasWarnedAboutCapacity && _expectedMaximumCount > 0 && _cells.Count > _expectedMaximumCount)
            {
                Debug.LogWarning($"Pact history exceeded its configured maximum. actual={_cells.Count}, expected={_expectedMaximumCount}", this);
                _hasWarnedAboutCapacity = true;
            }

            // An inactive overview skips layout; SetOverviewVisible recalculates it when the
            // overview is shown.
            if (gameObject.activeInHierarchy) RefreshLayout();
        }

        /// <summary>
        /// Overview の表示状態を更新する。
        /// </summary>
        public void SetOverviewVisible(bool isVisible)
        {
            // Labels are fetched again on every call, so they follow the current localized text.
            RefreshToggleLabels();
            _toggleVisuals?.SetRightSelected(isVisible);
            // Hover state is cleared before hiding, so the next show does not start with a stale
            // preview.
            if (!isVisible) ClearHover();
            gameObject.SetActive(isVisible);
            // Layout runs after activation because RefreshLayout returns early while the root is
            // inactive in the hierarchy.
            if (isVisible) RefreshLayout();
        }

        /// <summary>
        /// 表示中と保留中の拡大表示を破棄する。
        /// </summary>
        public void ClearHover()
        {
            _displayedIndex = -1;
            _sourceHoveredIndex = -1;
            _isPreviewHovered = false;
            _hidePreviewRequested = false;
            if (_previewContainer) _previewContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// 現在の Viewport サイズから列数、拡大率、スクロール範囲を再計算する。
        /// </summary>
        public void RefreshLayout()
        {
            if (!_isInitialized || !gameObject.activeInHierarchy) return;
            // Forcing a canvas update first makes the viewport rect reflect any pending layout
            // changes.
            Canvas.ForceUpdateCanvases();

            Vector2 availableSize = _viewport.rect.size;
            // A viewport with no size yet keeps the previous layout, instead of making Calculate
            // throw.
            if (availableSize.x <= 0.0f || availableSize.y <= 0.0f) return;

            // The layout is planned for the expected maximum even with fewer cells, so columns and
            // scale stay fixed as history grows. For example, 3 cells with an expected 20 are laid
            // out as 20.
            int designedItemCount = Mathf.Max(_cells.Count, _expectedMaximumCount);
            _layout = PactHistoryOverviewLayout.Calculate(
                designedItemCount,
                availableSize,
                _cellSize,
                _previewSize,
                _spacing,
                _minimumColumns,
                _maximumColumns,
                _minimumScale);

            // Columns is 0 when there are no cells and no expected maximum; GridLayoutGroup needs
            // at least 1.
            _gridLayout.constraintCount = Mathf.Max(1, _layout.Columns);
            _gridLayout.cellSize = _cellSize;
            _gridLayout.spacing = _spacing;

            _gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _layout.GridSize.x);
            _gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _layout.GridSize.y);
            _scaleRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _layout.DesignSize.x);
            _scaleRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _layout.DesignSize.y);
            _overlayRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _layout.DesignSize.x);
            _overlayRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _layout.DesignSize.y);
            // Only ScaleRoot is scaled. The grid and the preview layer are sized in unscaled
            // design units inside it.
            _scaleRoot.localScale = Vector3.one * _layout.Scale;

            float scaledWidth = _layout.DesignSize.x * _layout.Scale;
            // This centres the scaled content horizontally. When the content is wider than the
            // viewport because the scale is held at the minimum, it stays at the left edge.
            _scaleRoot.anchoredPosition = new Vector2(Mathf.Max(0.0f, (availableSize.x - scaledWidth) * 0.5f), 0.0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_gridRoot);
            // The preview is repositioned because the column count and the design size may have
            // changed.
            if (_displayedIndex >= 0) PositionPreview(_displayedIndex);
        }

        /// <summary>
        /// Entering a cell shows its snapshot in the shared preview. Re-entering the cell already
        /// shown only cancels a pending hide, with no sound.
        /// </summary>
        internal void OnCellEntered(PactNameCell cell)
        {
            if (!cell || !gameObject.activeInHierarchy) return;
            _sourceHoveredIndex = cell.Index;
            _hidePreviewRequested = false;
            if (_displayedIndex == cell.Index) return;

            _displayedIndex = cell.Index;
            _previewCell.ApplySnapshot(cell.Snapshot);
            // Preview graphics don't take raycasts, so only the container's clear Image receives
            // pointer events for PactHistoryOverviewPreviewHover.
            SetPreviewGraphicsRaycastTargets(false);
            _previewContainer.gameObject.SetActive(true);
            PositionPreview(cell.Index);
            Sounds.UISoundPlayer.Instance?.PlaySnapSE(true);
        }

        internal void OnCellExited(PactNameCell cell)
        {
            // An exit from any cell other than the last one entered is ignored. So when a new
            // cell's enter comes before the old cell's exit, the new preview is not hidden.
            if (!cell || cell.Index != _sourceHoveredIndex) return;
            _sourceHoveredIndex = -1;
            _hidePreviewRequested = true;
        }

        internal void OnPreviewEntered()
        {
            _isPreviewHovered = true;
            _hidePreviewRequested = false;
        }

        /// <summary>
        /// Leaving the preview only requests hiding. Entering a cell before LateUpdate cancels that
        /// request.
        /// </summary>
        internal void OnPreviewExited()
        {
            _isPreviewHovered = false;
            _hidePreviewRequested = true;
        }

        private void Initialize(
            RectTransform owner,
            PactCellComponents pactCellTemplate,
            PactNameCell pactNameCellTemplate,
            TMP_Text noPactTemplate,
            ToggleSwitchVisuals toggleTemplate,
            RectTransform viewportLayout,
            RectTransform toggleLayout,
            Vector2 spacing,
            int minimumColumns,
            int maximumColumns,
            float minimumScale,
            int expectedMaximumCount,
            Action toggleAction)
        {
            _nameCellTemplate = pactNameCellTemplate;
            // Create has already checked that TryGetAuthoredSize succeeds, so _cellSize is valid
            // here.
            pactNameCellTemplate.TryGetAuthoredSize(out _cellSize);
            _spacing = spacing;
            _minimumColumns = minimumColumns;
            _maximumColumns = maximumColumns;
            _minimumScale = minimumScale;
            _expectedMaximumCount = expectedMaximumCount;
            _toggleAction = toggleAction;

            // Viewport holds ScaleRoot, and ScaleRoot holds Grid and then ExpandedLayer. Because
            // ExpandedLayer is created later, the preview draws above the cells.
            _viewport = UIInputFactory.Create(_generationOwner, viewportLayout, transform);
            _viewport.gameObject.name = "Viewport";
            _viewport.gameObject.SetActive(true);

            _scaleRoot = CreateRectTransform("ScaleRoot", _viewport);
            AnchorUpperLeft(_scaleRoot);
            _gridRoot = CreateRectTransform("Grid", _scaleRoot);
            AnchorUpperLeft(_gridRoot);
            _gridLayout = _gridRoot.gameObject.AddComponent<GridLayoutGroup>();
            _gridLayout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            _gridLayout.startAxis = GridLayoutGroup.Axis.Horizontal;
            _gridLayout.childAlignment = TextAnchor.UpperLeft;
            _gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // This column count is a placeholder; each RefreshLayout overwrites it.
            _gridLayout.constraintCount = Mathf.Max(1, minimumColumns);
            _gridLayout.cellSize = _cellSize;
            _gridLayout.spacing = spacing;

            _overlayRoot = CreateRectTransform("ExpandedLayer", _scaleRoot);
            AnchorUpperLeft(_overlayRoot);
            CreatePreview(pactCellTemplate);
            CreateNoPactText(noPactTemplate);
            CreateToggle(owner, toggleTemplate, toggleLayout);
            _isInitialized = true;
            RefreshEmptyState();
            RefreshToggleLabels();
            // The root starts hidden; SetOverviewVisible(true) shows it and runs the first layout.
            gameObject.SetActive(false);
        }

        private void CreatePreview(PactCellComponents pactCellTemplate)
        {
            RectTransform templateRect = pactCellTemplate.transform as RectTransform;
            // The preview size comes from the template's rect. It falls back to sizeDelta when the
            // rect has no size yet, and to the cell size when there is no RectTransform.
            _previewSize = templateRect ? templateRect.rect.size : _cellSize;
            if (_previewSize.x <= 0.0f || _previewSize.y <= 0.0f)
            {
                _previewSize = templateRect ? templateRect.sizeDelta : _cellSize;
            }
            _previewContainer = CreateRectTransform("ExpandedPact", _overlayRoot);
            AnchorUpperLeft(_previewContainer);
            _previewContainer.sizeDelta = _previewSize;
            Image previewBackground = _previewContainer.gameObject.AddComponent<Image>();
            previewBackground.color = Color.clear;
            previewBackground.raycastTarget = true;
            _previewContainer.gameObject.AddComponent<PactHistoryOverviewPreviewHover>().Initialize(this);

            _previewCell = UIInputFactory.Create(
                _generationOwner,
                pactCellTemplate,
                _previewContainer,
                instance => instance.Initialize());
            // Centred anchors and pivot keep the preview cell in the middle of the container,
            // whatever the template's own layout.
            if (_previewCell.transform is RectTransform cellRect)
            {
                cellRect.anchorMin = new Vector2(0.5f, 0.5f);
                cellRect.anchorMax = new Vector2(0.5f, 0.5f);
                cellRect.pivot = new Vector2(0.5f, 0.5f);
                cellRect.anchoredPosition = Vector2.zero;
                cellRect.localScale = Vector3.one;
            }
            SetPreviewGraphicsRaycastTargets(false);
            _previewContainer.gameObject.SetActive(false);
        }

        private void CreateNoPactText(TMP_Text noPactTemplate)
        {
            _noPactText = CreateNoPactTextInstance(noPactTemplate, transform);
        }

        /// <summary>
        /// Static, so it works without an instance. The copy never takes raycasts and takes the
        /// template's anchors, pivot, position, size and scale.
        /// </summary>
        internal static TMP_Text CreateNoPactTextInstance(TMP_Text noPactTemplate, Transform parent)
        {
            TMP_Text noPactText = UIInputFactory.CreateDisplay(noPactTemplate, parent);
            noPactText.gameObject.name = "TMPNoPactOverview";
            noPactText.raycastTarget = false;
            if (noPactTemplate.transform is RectTransform templateRect &&
                noPactText.transform is RectTransform textRect)
            {
                CopyLayout(templateRect, textRect);
            }

            return noPactText;
        }

        private void CreateToggle(RectTransform owner, ToggleSwitchVisuals toggleTemplate, RectTransform toggleLayout)
        {
            // The toggle is parented to owner rather than to this root, so it stays active while
            // the overview is hidden. SetAsLastSibling draws it above its siblings.
            _toggleVisuals = UIInputFactory.Create(_generationOwner, toggleTemplate, owner);
            _toggleVisuals.gameObject.name = "PactHistoryDisplayModeToggle";
            if (_toggleVisuals.transform is RectTransform toggleRect)
            {
                CopyLayout(toggleLayout, toggleRect);
            }

            // Transition None leaves the button's visual state to ToggleSwitchVisuals.
            _toggleButton = _toggleVisuals.gameObject.AddComponent<UIOperationButton>();
            _toggleButton.transition = Selectable.Transition.None;
            _toggleButton.targetGraphic = _toggleVisuals.ButtonTargetGraphic;
            ((UIOperationButton)_toggleButton).InitializeGenerated(_generationOwner, null);
            _toggleButton.onClick.AddListener(HandleToggleClicked);
            _toggleVisuals.transform.SetAsLastSibling();
        }

        private void HandleToggleClicked()
        {
            _toggleAction?.Invoke();
        }

        /// <summary>
        /// Runs after the frame's pointer events, so a cell exit and a preview enter in the same
        /// frame leave the preview shown.
        /// </summary>
        private void LateUpdate()
        {
            if (!_hidePreviewRequested || _sourceHoveredIndex >= 0 || _isPreviewHovered) return;
            ClearHover();
        }

        /// <summary>
        /// Unity calls this when the root's rect changes size, so a resize recomputes the layout.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_isInitialized && gameObject.activeInHierarchy) RefreshLayout();
        }

        private void OnDestroy()
        {
            if (_toggleButton)
            {
                _toggleButton.onClick.RemoveListener(HandleToggleClicked);
            }
        }

        /// <summary>
        /// Puts the preview's top-left corner on the cell's top-left in design units, clamped
        /// inside the design area. For example, 4 columns, cells 100x50, spacing 10 and index 6
        /// give column 2, row 1 and position (220, -60). Y is negative because the anchor is
        /// top-left.
        /// </summary>
        private void PositionPreview(int index)
        {
            if (!_previewContainer || _layout.Columns <= 0 || index < 0) return;
            int column = index % _layout.Columns;
            int row = index / _layout.Columns;
            float maximumX = Mathf.Max(0.0f, _layout.DesignSize.x - _previewSize.x);
            float maximumY = Mathf.Max(0.0f, _layout.DesignSize.y - _previewSize.y);
            _previewContainer.anchoredPosition = new Vector2(
                Mathf.Clamp(column * (_cellSize.x + _spacing.x), 0.0f, maximumX),
                -Mathf.Clamp(row * (_cellSize.y + _spacing.y), 0.0f, maximumY));
            _previewContainer.SetAsLastSibling();
        }

        private void RefreshEmptyState()
        {
            // The empty text depends on the actual cells, not on the expected maximum.
            if (_noPactText) _noPactText.gameObject.SetActive(_cells.Count == 0);
        }

        private void RefreshToggleLabels()
        {
            _toggleVisuals?.SetLabels(
                LocalizedTextGetter.GetMessageData(NormalModeLabelKey),
                LocalizedTextGetter.GetMessageData(OverviewModeLabelKey));
        }

        private void SetPreviewGraphicsRaycastTargets(bool isEnabled)
        {
            if (!_previewCell) return;
            foreach (Graphic graphic in _previewCell.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = isEnabled;
        }

        private static RectTransform CreateRectTransform(string objectName, Transform parent)
        {
            // New objects inherit the parent's layer.
            GameObject gameObject = new GameObject(objectName, typeof(RectTransform));
            gameObject.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static void AnchorUpperLeft(RectTransform rect)
        {
            rect.anchorMin = new Vector2(0.0f, 1.0f);
            rect.anchorMax = new Vector2(0.0f, 1.0f);
            rect.pivot = new Vector2(0.0f, 1.0f);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// sizeDelta is copied rather than the rect size, so with stretched anchors the result
        /// depends on the destination parent's size.
        /// </summary>
        private static void CopyLayout(RectTransform source, RectTransform destination)
        {
            destination.anchorMin = source.anchorMin;
            destination.anchorMax = source.anchorMax;
            destination.pivot = source.pivot;
            destination.anchoredPosition = source.anchoredPosition;
            destination.sizeDelta = source.sizeDelta;
            destination.localScale = source.localScale;
        }

        private static void CopyImage(Image source, Image destination)
        {
            destination.sprite = source.sprite;
            destination.overrideSprite = source.overrideSprite;
            destination.material = source.material;
            destination.color = source.color;
            destination.type = source.type;
            destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter;
            destination.raycastTarget = source.raycastTarget;
        }
    }
}
