/*
 * Mirrors a Toggle's isOn state in a message and two images. When on, it shows the true localized
 * string, true color and true image; when off, it shows the false ones. RefreshView runs on enable
 * and, unless _onUpdateRefresh is cleared, every frame, so toggle changes made elsewhere appear
 * without event wiring.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;
using Utility.ZALRALIAApp;

/// <summary>
/// Toggleの値に応じて、表示するUIを切り替えるクラス
/// 表示はActiveの切り替えで行う
/// </summary>
namespace UI.OfficeUI
{
    [RequireComponent(typeof(Toggle))]
    public class ToggleViewSwitcher : MonoBehaviour
    {
        private Toggle _toggle;
        [SerializeField] private LocalizeStringEvent _localizeStringEvent;
        [SerializeField] private LocalizedString _messageKeyTrue;
        [SerializeField] private LocalizedString _messageKeyFalse;
        [SerializeField] private Color _colorMessageTrue = ZALRALIAColors.WHITE_COLOR;
        [SerializeField] private Color _colorMessageFalse = ZALRALIAColors.RED_COLOR;
        [SerializeField] private Image _imageTrue;
        [SerializeField] private Image _imageFalse;

        private TextMeshProUGUI _messageText;
        /// <summary>
        /// When false, the view refreshes only on enable or through explicit RefreshView calls.
        /// </summary>
        [SerializeField] private bool _onUpdateRefresh = true;

        private void Awake()
        {
            _toggle = GetComponent<Toggle>();
            // If no text component is found here, LoadText does nothing and only the images
            // switch.
            _messageText = _localizeStringEvent?.GetComponent<TextMeshProUGUI>();
        }

        private void OnEnable()
        {
            RefreshView();
        }
        private void Update()
        {
            if(_onUpdateRefresh)
            {
                RefreshView();
            }
        }

        // ビューの更新
        public void RefreshView()
        {
            // Before Awake has run, or once the toggle is gone, nothing changes.
            if (!_toggle){return;}
            var on = _toggle.isOn;
            LoadText(on);
            SetImage(on);
        }

        // テキストの更新
        private void LoadText(bool b)
        {
            if (!_localizeStringEvent || !_messageText) { return; }
            var t = _messageText;
            try
            {
                // Swapping the reference lets the LocalizeStringEvent supply the localized text;
                // only the color is set directly here.
                _localizeStringEvent.StringReference
                    = b ? _messageKeyTrue
                        : _messageKeyFalse;
                t.color = b ? _colorMessageTrue : _colorMessageFalse;
            }
            catch
            {
                // On any failure the text is blanked and turned white before rethrowing, so no
                // stale message keeps the wrong color.
                t.text = "";
                t.color = Color.white;
                throw;
            }
        }

        // 画像の更新
        private void SetImage(bool b)
        {
            // Each image is optional; when both are assigned they are set to opposite states.
            if (_imageTrue)
            {
                _imageTrue.enabled = b;
            }
            if(_imageFalse)
            {
                _imageFalse.enabled = !b;
            }
        }
    }
}
