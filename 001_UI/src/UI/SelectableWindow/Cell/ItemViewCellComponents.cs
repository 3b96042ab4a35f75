/*
 * Item cell that shows an item icon, a current count measured against a demand count, a
 * background, a per-second craft text and hover info. SetItem must come first: it resets counts,
 * background and info and sets _hasSetItem, and until then SetCount, SetCurrentCount,
 * SetDemandCount and SetAvailability do nothing; ClearItem clears the flag again. The icon turns
 * half transparent when the count falls below the demand or the item is unavailable, and
 * SetInsufficient tints the text and background red. The default text and background look is
 * captured once, lazily, so later resets can restore the authored appearance.
 */
using UI.Information;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    public class ItemViewCellComponents : CellComponents
    {
        /// <summary>
        /// Item ID used for hover info; it stays null unless SetItem enabled hover, and an empty
        /// value makes EnableInfoHoverWithoutBlockingParentClick turn hover off.
        /// </summary>
        string _itemID;
        bool _hasSetItem;
        int _demandCount;
        int _currentCount;
        /// <summary>
        /// Icon alpha used while the count is below the demand or the item is unavailable;
        /// otherwise alpha is 1.
        /// </summary>
        const float TransparentAlpha = 0.5f;

        [SerializeField] InfoPrefabController _infoPrefab;
        [SerializeField] TMPro.TextMeshProUGUI _craftPerSecTMP;
        [SerializeField] Sprite _defaultBackgroundSprite;
        [SerializeField] Sprite _resourceBackgroundSprite;
        [FormerlySerializedAs("_insufficientBackgroundImage")]
        [SerializeField] Image _backgroundImage;
        bool _hasCapturedDefaultColors;
        Color _defaultTextColor;
        Color _defaultBackgroundColor;
        Sprite _defaultCapturedBackgroundSprite;
        /// <summary>
        /// Authored active state of the background object; SetBackgroundInsufficient falls back to
        /// it whenever the cell is not insufficient.
        /// </summary>
        bool _defaultBackgroundActive;
        /// <summary>
        /// Holds the enum's default value until SetInfoDisplayContext is called, which must happen
        /// before SetItem for SetItem's info setup to use it.
        /// </summary>
        InfoDisplayContext _infoDisplayContext;

        protected InfoPrefabController InfoPrefab => _infoPrefab;

        void Awake()
        {
            CaptureDefaultAppearance();
        }

        public void SetItem(Items.ValueCountSettings.IItemKey itemKey, int demandCount = 1)
        {
            SetItem(itemKey, demandCount, true);
        }

        public void SetItem(
            Items.ValueCountSettings.IItemKey itemKey,
            int demandCount,
            bool enableInfoHover)
        {
            // Capturing before any change means the defaults reflect the authored look, even when
            // SetItem runs before Awake.
            CaptureDefaultAppearance();
            DisableInfoHover();

            if (_infoPrefab)
            {
                _infoPrefab.gameObject.SetActive(false);
            }

            _itemID = null;
            _hasSetItem = false;
            Items.ValueCountSettings.IItemKey itemType = itemKey;
            Sprite itemSprite = null;
            if (itemKey != null)
            {
                itemSprite = itemKey.GetSprite();
            }
            _currentCount = 0;
            _demandCount = demandCount;
            // A new item always starts showing a count of 0 until SetCount or SetCurrentCount
            // supplies one.
            var countStr = Utility.StringFormatter.NumberFormatter.Format(_currentCount);
            SetText(countStr);
            // A null sprite leaves the previous icon in place instead of blanking it.
            if (itemSprite)
            {
                SetImageSprite(itemSprite);
            }
            ApplyBackgroundSprite(itemKey);

            string itemID = itemType?.GetID();
            // Hover is set up only when requested, when an info object exists and when the key has
            // a usable ID.
            if (enableInfoHover && _infoPrefab && CanShowInfoFor(itemKey))
            {
                _itemID = itemID;
                _infoPrefab.SetInfo(_itemID, _infoDisplayContext);
                _infoPrefab.gameObject.SetActive(false);
                EnableInfoHoverWithoutBlockingParentClick();
            }

            _hasSetItem = true;                 // SetItem後にのみ他メソッドを使用可能にする
            // The icon starts fully opaque even though the count is 0; demand-based transparency
            // applies only once a count is set.
            SetAvailability(true);
            SetInsufficient(false);              // 不足色を初期化
        }

        /// <summary>
        /// A null sprite keeps the current icon; the icon is made opaque, the craft text shows "-",
        /// and hover is switched off.
        /// </summary>
        public void ClearItem(Sprite sprite = null)
        {
            CaptureDefaultAppearance();
            _itemID = null;
            _hasSetItem = false;
            _demandCount = 0;
            _currentCount = 0;
            SetText(string.Empty);
            SetCraftPerSec("-");

            if (sprite)
            {
                SetImageSprite(sprite);
            }

            ApplyBackgroundSprite(null);
            SetAlpha(false);
            SetInsufficient(false);
            DisableInfoHover();

            if (_infoPrefab)
            {
                _infoPrefab.gameObject.SetActive(false);
            }
        }

        public void SetCount(int count)
        {
            // SetCount and SetCurrentCount differ only in number formatting, Format versus
            // FormatTruncated.
            SetCount(count, false);
        }

        public void SetCurrentCount(int count)
        {
            SetCount(count, true);
        }

        void SetCount(int count, bool truncateAbbreviatedFraction)
        {
            if (!_hasSetItem) { return; }//SetItem前に使われた場合は処理を通過させない
            _currentCount = count;
            // For example, with a demand of 5 a count of 3 gives alpha 0.5, while a count of 5
            // gives 1.
            SetAlpha(_currentCount < _demandCount);                 //必要数を満たしていない場合に透明にする
            string countStr = truncateAbbreviatedFraction
                ? Utility.StringFormatter.NumberFormatter.FormatTruncated(_currentCount)
                : Utility.StringFormatter.NumberFormatter.Format(_currentCount);
            SetText(countStr);
        }

        public void SetDemandCount(int demandCount)
        {
            if (!_hasSetItem) { return; }
            _demandCount = demandCount;
        }

        public void SetAvailability(bool isAvailable)
        {
            if (!_hasSetItem) { return; }//SetItem前に使われた場合は処理を通過させない
            // SetCount and SetAvailability write the same alpha, so whichever runs last decides
            // how the icon looks.
            SetAlpha(!isAvailable);
        }

        public void SetCraftPerSec(string text)
        {
            if (!_craftPerSecTMP) { return; }
            _craftPerSecTMP.text = text;
        }

        /// <summary>
        /// SetItem calls this with no arguments; when no passthrough root is given, the cell's root
        /// object is used.
        /// </summary>
        public void EnableInfoHoverWithoutBlockingParentClick(
            Button clickForwardButton = null,
            GameObject raycastPassthroughRoot = null)
        {
            Image hoverTargetImage = GetImage();
            if (!hoverTargetImage) { return; }

            if (!_infoPrefab)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_itemID))
            {
                DisableInfoHover();
                _infoPrefab.gameObject.SetActive(false);
                return;
            }

            PointerHoverInfoActivator.Configure(
                hoverTargetImage.gameObject,
                _infoPrefab.gameObject,
                _infoDisplayContext,
                clickForwardButton,
                raycastPassthroughRoot ? raycastPassthroughRoot : GetGameObject(),
                true,
                _itemID);
        }

        protected void SetInfoPrefab(InfoPrefabController infoPrefab)
        {
            _infoPrefab = infoPrefab;
        }

        public void SetInfoDisplayContext(InfoDisplayContext displayContext)
        {
            _infoDisplayContext = displayContext;
        }

        /// <summary>
        /// Throws when the source or its info object is missing; on success this cell points at the
        /// source's info object in place of its own.
        /// </summary>
        public void ShareInfoPrefabFrom(ItemViewCellComponents source)
        {
            if (!source) { throw new System.ArgumentNullException(nameof(source)); }
            if (!source._infoPrefab)
            {
                throw new System.InvalidOperationException("Shared ItemView info prefab is not assigned.");
            }
            _infoPrefab = source._infoPrefab;
        }

        public static bool CanShowInfoFor(Items.ValueCountSettings.IItemKey itemKey)
        {
            string itemId = itemKey?.GetID();
            // Null, empty, whitespace-only and "None" IDs all count as having no info.
            return !string.IsNullOrWhiteSpace(itemId) && itemId != "None";
        }

        void DisableInfoHover()
        {
            Image hoverTargetImage = GetImage();
            if (!hoverTargetImage) { return; }

            if (hoverTargetImage.TryGetComponent(out PointerHoverInfoActivator pointerHoverInfoActivator))
            {
                pointerHoverInfoActivator.enabled = false;
            }

            // With raycastTarget off the icon stops catching pointer events, so clicks reach
            // whatever lies beneath it.
            hoverTargetImage.raycastTarget = false;
        }

        public void SetInsufficient(bool isInsufficient)
        {
            CaptureDefaultAppearance();
            SetTextColor(isInsufficient ? Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR : _defaultTextColor);
            SetBackgroundInsufficient(isInsufficient);
        }

        void SetAlpha(bool isTransparent)
        {
            Image image = GetImage();

            if (!image) { return; }
            Color imageColor = image.color;
            // Only the alpha changes; the icon's RGB tint is kept.
            imageColor.a = isTransparent ? TransparentAlpha : 1;
            SetImageColor(imageColor);
        }

        void CaptureDefaultAppearance()
        {
            // The capture happens once per instance, so colours changed at runtime after that are
            // never taken as defaults.
            if (_hasCapturedDefaultColors) { return; }

            _defaultTextColor = GetTextColor();
            if (_backgroundImage)
            {
                _defaultBackgroundColor = _backgroundImage.color;
                _defaultCapturedBackgroundSprite = _backgroundImage.sprite;
                _defaultBackgroundActive = _backgroundImage.gameObject.activeSelf;
            }
            _hasCapturedDefaultColors = true;
        }

        void ApplyBackgroundSprite(Items.ValueCountSettings.IItemKey itemKey)
        {
            if (!_backgroundImage) { return; }

            Sprite sprite = IsResourceItem(itemKey) ? _resourceBackgroundSprite : _defaultBackgroundSprite;
            // If the chosen sprite field is unassigned, the sprite captured from the authored
            // image is used instead.
            _backgroundImage.sprite = sprite ? sprite : _defaultCapturedBackgroundSprite;
        }

        static bool IsResourceItem(Items.ValueCountSettings.IItemKey itemKey)
        {
            if (itemKey is not Items.ValueCountSettings.ItemID itemId)
            {
                return false;
            }

            Items.Item item = Items.ItemDB.GetItemByID(itemId.GetID());
            return item && item.GetItemType() == Items.Item.Type.Resource;
        }

        void SetBackgroundInsufficient(bool isInsufficient)
        {
            if (!_backgroundImage) { return; }

            // When the background image sits on the cell's own object it is never deactivated,
            // which would hide the whole cell.
            if (_backgroundImage.gameObject != gameObject)
            {
                // The background shows while insufficient, and otherwise follows its authored
                // active state.
                _backgroundImage.gameObject.SetActive(isInsufficient || _defaultBackgroundActive);
            }
            _backgroundImage.color = isInsufficient ? Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR : _defaultBackgroundColor;
        }
    }
}
