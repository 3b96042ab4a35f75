/*
 * Shows one price-tag filter button. Initialize binds a tag ID and click callback, shows the tag's
 * sprite from TagParamGetter or a placeholder image when there is none, and sets the selection
 * highlight. A click passes the bound tag ID back through the callback, and Dispose unhooks it.
 */
using System;
using Items.Tag;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

#nullable enable

namespace UI.Encyclopedia
{
    /// <summary>
    /// プライスタグフィルタ専用ボタン表示。
    /// アイコン画像が存在しない時だけプレースホルダーを表示する。
    /// </summary>
    public sealed class EncyclopediaPriceTagFilterButtonView : MonoBehaviour
    {
        [SerializeField]
        private Button _button = null!;
        [SerializeField]
        private Image _icon = null!;
        [SerializeField]
        private Image _selected = null!;
        [SerializeField]
        private Image _missing = null!;

        /// <summary>
        /// Starts empty and only holds a real tag once Initialize has run; HandleClick reports
        /// whatever is stored here.
        /// </summary>
        private string _tagID = string.Empty;
        private Action<string>? _clicked;

        public Button Button => _button;

        public void Initialize(
            string tagID,
            bool selected,
            Action<string> clicked)
        {
            if (!_button || !_icon || !_selected || !_missing)
            {
                throw new InvalidOperationException(
                    "PriceTag filter button dependencies are not assigned.");
            }

            _tagID = tagID;
            _clicked = clicked;
            Sprite? icon = TagParamGetter.GetSprite(tagID);
            _icon.sprite = icon;
            // Exactly one of the icon and the placeholder is visible, depending on whether a
            // sprite was found.
            _icon.gameObject.SetActive(icon != null);
            _missing.gameObject.SetActive(icon == null);
            SetSelected(selected);
            // Removing first keeps a re-initialized instance from invoking the callback twice per
            // click.
            _button.onClick.RemoveListener(HandleClick);
            _button.onClick.AddListener(HandleClick);
        }

        public void SetSelected(bool selected)
        {
            // The check lets the highlight update be skipped rather than throw when its image is
            // unassigned or destroyed.
            if (_selected)
            {
                _selected.gameObject.SetActive(selected);
            }
        }

        public void Dispose()
        {
            if (_button)
            {
                _button.onClick.RemoveListener(HandleClick);
            }
            // Dropping the callback makes any later HandleClick a no-op.
            _clicked = null;
        }

        private void HandleClick()
        {
            _clicked?.Invoke(_tagID);
        }
    }
}
