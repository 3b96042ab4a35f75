/*
 * Builds one row of the stats table at runtime from a pooled prefab: a name cell holding an icon
 * and a hoverable label, then four fixed-width value columns for stock, additions, consumption and
 * balance. CreateInstance clones the prefab through UIInputFactory under the given owner and
 * parent, and Build then sizes the clone and sets up its serialized HorizontalLayoutGroup before
 * adding children from left to right. Each child is a new GameObject sized by both its
 * RectTransform and a LayoutElement, because these layout groups don't control child size. The
 * four value texts are exposed so callers can fill them.
 */
using TMPro;
using UI.Information.Hover;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;

namespace Stats
{
    /// <summary>
    /// Pooled resource row prefab that builds its name cell and value columns at runtime.
    /// </summary>
    public sealed class StatsResourceRowTemplate : MonoBehaviour
    {
        [SerializeField] private float _rowHeight = 62f, _resourceColumnWidth = 420f, _valueColumnWidth = 180f, _columnSpacing = 10f;
        [SerializeField] private float _iconSize = 44f, _iconNameSpacing = 12f, _horizontalPadding = 8f, _resourceNameFontSize = 20f;
        [SerializeField] private float _valueFontSize = 22f, _hoverCheckInterval = 0.1f;
        [SerializeField] private Color _resourceNameColor = new(0.82f, 0.69f, 0.52f, 1f);
        [SerializeField] private InfoPrefabController _infoPrefabTemplate;
        [SerializeField] private HorizontalLayoutGroup _rowLayout;

        public TextMeshProUGUI StockText { get; private set; }
        public TextMeshProUGUI AddText { get; private set; }
        public TextMeshProUGUI ConsumeText { get; private set; }
        public TextMeshProUGUI BalanceText { get; private set; }

        /// <summary>
        /// Called on the template rather than on a clone; Build runs on the new instance inside the
        /// factory callback.
        /// </summary>
        public StatsResourceRowTemplate CreateInstance(
            UIInputOwner owner,
            RectTransform parent,
            string tagID,
            Sprite icon,
            string displayName,
            RectTransform canvasRectTransform)
        {
            return UIInputFactory.Create(owner, this, parent, instance =>
            {
                instance.name = $"StatsResourcesRow_{tagID}";
                instance.Build(owner, tagID, icon, displayName, canvasRectTransform);
            });
        }

        void Build(UIInputOwner owner, string tagID, Sprite icon, string displayName, RectTransform canvasRectTransform)
        {
            var rowRect = transform as RectTransform;
            // Five cells with four value columns and four gaps between them; the defaults give 420
            // + 4×180 + 4×10 = 1180.
            var rowWidth = _resourceColumnWidth + _valueColumnWidth * 4f + _columnSpacing * 4f;
            SetRectSize(rowRect, rowWidth, _rowHeight);
            SetLayoutSize(gameObject, rowWidth, _rowHeight);
            // Without the layout group, the row is sized but no cells are built, and the four
            // value text properties stay null.
            if (!_rowLayout)
            {
                Debug.LogError($"{nameof(StatsResourceRowTemplate)} requires a serialized HorizontalLayoutGroup reference.");
                return;
            }
            _rowLayout.childAlignment = TextAnchor.MiddleLeft;
            // Zero padding and the column spacing match the row-width formula, so the cells fill
            // the row exactly.
            _rowLayout.padding = new RectOffset();
            _rowLayout.spacing = _columnSpacing;
            // With child size control off, each child's own size and LayoutElement set its column
            // width.
            _rowLayout.childControlWidth = false;
            _rowLayout.childControlHeight = false;
            _rowLayout.childForceExpandWidth = false;
            _rowLayout.childForceExpandHeight = false;
            // Children are laid out in the order they are created: name, stock, add, consume,
            // balance.
            CreateResourceNameCell(owner, rowRect, tagID, icon, displayName, canvasRectTransform);
            StockText = CreateValueText(rowRect, $"StatsResourcesStock_{tagID}", ZALRALIAColors.WHITE_COLOR);
            AddText = CreateValueText(rowRect, $"StatsResourcesAdd_{tagID}", ZALRALIAColors.WHITE_COLOR);
            ConsumeText = CreateValueText(rowRect, $"StatsResourcesConsume_{tagID}", ZALRALIAColors.RED_COLOR);
            BalanceText = CreateValueText(rowRect, $"StatsResourcesBalance_{tagID}", ZALRALIAColors.WHITE_COLOR);
        }

        void CreateResourceNameCell(UIInputOwner owner, RectTransform parent, string tagID, Sprite icon, string displayName, RectTransform canvasRectTransform)
        {
            var cellObject = new GameObject($"StatsResourcesNameCell_{tagID}", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            var cellRect = cellObject.GetComponent<RectTransform>();
            cellRect.SetParent(parent, false);
            cellRect.localScale = Vector3.one;
            SetRectSize(cellRect, _resourceColumnWidth, _rowHeight);
            SetLayoutSize(cellObject, _resourceColumnWidth, _rowHeight);
            var cellLayout = cellObject.GetComponent<HorizontalLayoutGroup>();
            cellLayout.childAlignment = TextAnchor.MiddleLeft;
            // RectOffset takes whole units, so a fractional padding is rounded here, while the
            // text width below uses the unrounded value.
            var horizontalPadding = Mathf.RoundToInt(_horizontalPadding);
            cellLayout.padding = new RectOffset(horizontalPadding, horizontalPadding, 0, 0);
            cellLayout.spacing = _iconNameSpacing;
            cellLayout.childControlWidth = false;
            cellLayout.childControlHeight = false;
            cellLayout.childForceExpandWidth = false;
            cellLayout.childForceExpandHeight = false;
            CreateIcon(cellRect, tagID, icon);
            // Width left for the name after the icon, the spacing and both paddings: the defaults
            // give 420 − 44 − 12 − 16 = 348.
            var textWidth = _resourceColumnWidth - _iconSize - _iconNameSpacing - _horizontalPadding * 2f;
            var nameText = CreateText(cellRect, $"StatsResourcesName_{tagID}", displayName, textWidth, _resourceNameFontSize, TextAlignmentOptions.MidlineLeft, _resourceNameColor);
            nameText.richText = true;
            // The name is the only text in the row that takes raycasts, and it is the object the
            // hover link is added to.
            nameText.raycastTarget = true;
            // Without an info template, the name stays plain text with no hover link.
            if (!_infoPrefabTemplate) return;
            var hoverLink = nameText.gameObject.AddComponent<HoverLinkTMP>();
            hoverLink.InitializeGenerationOwner(owner);
            hoverLink.Configure(_infoPrefabTemplate, canvasRectTransform, _hoverCheckInterval);
        }

        void CreateIcon(RectTransform parent, string tagID, Sprite sprite)
        {
            var iconObject = new GameObject($"StatsResourcesIcon_{tagID}", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(parent, false);
            iconRect.localScale = Vector3.one;
            SetRectSize(iconRect, _iconSize, _iconSize);
            SetLayoutSize(iconObject, _iconSize, _iconSize);
            var iconImage = iconObject.GetComponent<Image>();
            iconImage.sprite = sprite;
            // A missing sprite leaves a faint white square at alpha 0.12 in the icon slot.
            iconImage.color = sprite ? Color.white : new Color(1f, 1f, 1f, 0.12f);
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
        }

        /// <summary>
        /// Value cells start empty; callers fill them through the Stock, Add, Consume and Balance
        /// properties.
        /// </summary>
        TextMeshProUGUI CreateValueText(RectTransform parent, string objectName, Color color)
        {
            return CreateText(parent, objectName, string.Empty, _valueColumnWidth, _valueFontSize, TextAlignmentOptions.Midline, color);
        }

        TextMeshProUGUI CreateText(RectTransform parent, string objectName, string text, float width, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            var textObject = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            var textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(parent, false);
            textRect.localScale = Vector3.one;
            SetRectSize(textRect, width, _rowHeight);
            SetLayoutSize(textObject, width, _rowHeight);
            var tmp = textObject.GetComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.color = color;
            tmp.raycastTarget = false;
            tmp.margin = Vector4.zero;
            // No wrapping plus ellipsis overflow keeps each value on one line at the fixed row
            // height and shortens long text with an ellipsis.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            return tmp;
        }

        static void SetRectSize(RectTransform rectTransform, float width, float height)
        {
            if (!rectTransform) return;
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// A non-positive width or height leaves the existing preferred value in place; flexible
        /// width is set on every call, to 0 by default, so cells don't stretch.
        /// </summary>
        static void SetLayoutSize(GameObject target, float preferredWidth, float preferredHeight, float flexibleWidth = 0f)
        {
            var layoutElement = target.GetComponent<LayoutElement>() ?? target.AddComponent<LayoutElement>();
            if (preferredWidth > 0f) layoutElement.preferredWidth = preferredWidth;
            if (preferredHeight > 0f) layoutElement.preferredHeight = preferredHeight;
            layoutElement.flexibleWidth = flexibleWidth;
        }
    }
}
