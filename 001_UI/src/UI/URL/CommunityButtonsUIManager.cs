/*
 * Configures a set of community link buttons for the selected locale. Each button keeps a baseline
 * captured from its inspector state. Every locale change first resets all buttons to that
 * baseline, then applies the overrides listed for the matching locale code. A button's URL, icon
 * sprite, visibility and the layout of its button, icon and label rects can each be overridden
 * separately, gated by its own flag. Buttons are initialized in Awake, before the first Apply, so
 * the baseline is the unmodified inspector state, and their click listeners are removed in
 * OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;


namespace UI.URL
{
    public sealed class CommunityButtonsUIManager : MonoBehaviour
    {
        /// <summary>
        /// Serializable copy of five RectTransform values: anchors, pivot, anchored position and
        /// size delta. Rotation and scale are not stored.
        /// </summary>
        [Serializable]
        private struct RectTransformLayout
        {
            [SerializeField] private Vector2 _anchorMin;
            [SerializeField] private Vector2 _anchorMax;
            [SerializeField] private Vector2 _pivot;
            [SerializeField] private Vector2 _anchoredPosition;
            [SerializeField] private Vector2 _sizeDelta;

            public static RectTransformLayout Capture(RectTransform rectTransform)
            {
                if (rectTransform == null)
                {
                    // A null transform yields the default layout value.
                    return default;
                }

                return new RectTransformLayout
                {
                    _anchorMin = rectTransform.anchorMin,
                    _anchorMax = rectTransform.anchorMax,
                    _pivot = rectTransform.pivot,
                    _anchoredPosition = rectTransform.anchoredPosition,
                    _sizeDelta = rectTransform.sizeDelta,
                };
            }

            /// <summary>
            /// Null is ignored; after all five assignments the transform carries exactly the stored
            /// values.
            /// </summary>
            public void Apply(RectTransform rectTransform)
            {
                if (rectTransform == null)
                {
                    return;
                }

                rectTransform.anchorMin = _anchorMin;
                rectTransform.anchorMax = _anchorMax;
                rectTransform.pivot = _pivot;
                rectTransform.anchoredPosition = _anchoredPosition;
                rectTransform.sizeDelta = _sizeDelta;
            }
        }

        /// <summary>
        /// Store is the only type whose URL comes from BuildDefinition and is never replaced by a
        /// URL override.
        /// </summary>
        private enum CommunityButtonType
        {
            Store,
            BugReport,
            JoinCommunity,
            FollowSns,
        }

        /// <summary>
        /// 共通オブジェクトの表示制御を抽象化したインスタンス
        /// 各オブジェクトに共通する要素を持つ
        /// </summary>
        [Serializable]
        private sealed class CommunityButtonView
        {
            /// <summary>
            /// Matched against CommunityButtonOverride.ButtonType to route a locale's overrides to
            /// this view.
            /// </summary>
            [SerializeField] private CommunityButtonType _buttonType;
            [SerializeField] private RectTransform _visibilityRoot;
            [SerializeField] private Button _button;
            [SerializeField] private RectTransform _buttonRect;
            [SerializeField] private Image _iconImage;
            [SerializeField] private RectTransform _iconRect;
            [SerializeField] private RectTransform _labelRect;
            /// <summary>
            /// Restored by ResetToCommon on every locale change, but only when a visibility root is
            /// assigned.
            /// </summary>
            [SerializeField] private bool _isVisibleByDefault = true;
            [SerializeField] private string _commonUrl;

            /// <summary>
            /// Runtime-only state, filled by Initialize and ResetToCommon and not saved with the
            /// object.
            /// </summary>
            [NonSerialized] private bool _isInitialized;
            [NonSerialized] private string _currentUrl;
            [NonSerialized] private UnityAction _openUrlAction;
            [NonSerialized] private Sprite _commonSprite;
            [NonSerialized] private RectTransformLayout _commonButtonLayout;
            [NonSerialized] private RectTransformLayout _commonIconLayout;
            [NonSerialized] private RectTransformLayout _commonLabelLayout;

            public CommunityButtonType ButtonType => _buttonType;

            // 初期時にコードで追加する関数
            public void Initialize()
            {
                // Repeat calls do nothing, so the baseline is captured once and the click listener
                // is added only once.
                if (_isInitialized)
                {
                    return;
                }

                // The sprite and layouts present now become the baseline ResetToCommon returns to,
                // so this has to run before any override changes them.
                _commonSprite = _iconImage != null ? _iconImage.sprite : null;
                _commonButtonLayout = RectTransformLayout.Capture(_buttonRect);
                _commonIconLayout = RectTransformLayout.Capture(_iconRect);
                _commonLabelLayout = RectTransformLayout.Capture(_labelRect);

                if (_button != null)
                {
                    // Kept in a field so Dispose removes the very same delegate instance that was
                    // added.
                    _openUrlAction = OpenCurrentUrl;
                    _button.onClick.AddListener(_openUrlAction);
                }

                _isInitialized = true;
            }


            // 終了時にクリック時の処理を除去する関数
            public void Dispose()
            {
                // Does nothing unless Initialize ran. Afterwards Initialize can run again and
                // would recapture the baseline from the current state.
                if (!_isInitialized)
                {
                    return;
                }

                if (_button != null && _openUrlAction != null)
                {
                    _button.onClick.RemoveListener(_openUrlAction);
                }

                _openUrlAction = null;
                _isInitialized = false;
            }

            // 0: 共通地へと状態を戻す
            public void ResetToCommon()
            {
                // The Store URL is read from BuildDefinition on every reset; all other types use
                // the serialized _commonUrl.
                _currentUrl = _buttonType == CommunityButtonType.Store
                    ? BaseSystem.BuildDefinition.GetCommunitySteamStoreUrl()
                    : _commonUrl;

                if (_iconImage != null)
                {
                    _iconImage.sprite = _commonSprite;
                }

                // Each layout is put back on its rect; a layout captured from an unassigned rect
                // is applied to null, which Apply ignores.
                _commonButtonLayout.Apply(_buttonRect);
                _commonIconLayout.Apply(_iconRect);
                _commonLabelLayout.Apply(_labelRect);


                if (_visibilityRoot != null)
                {
                    // 表示設定を持つ場合は、その値を採用する
                    _visibilityRoot.gameObject.SetActive(_isVisibleByDefault);
                }
            }

            // 1: 引数に送られてきたオブジェクトの状態に書き換える
            public void Apply(CommunityButtonOverride buttonOverride)
            {
                // Only flagged parts change, and the rest keep what ResetToCommon just set,
                // because the manager always resets before applying. A URL override on the Store
                // button is ignored.
                if (buttonOverride.HasUrlOverride && _buttonType != CommunityButtonType.Store)
                {
                    _currentUrl = buttonOverride.Url;
                }

                if (buttonOverride.HasSpriteOverride && _iconImage != null)
                {
                    _iconImage.sprite = buttonOverride.Sprite;
                }

                if (buttonOverride.HasButtonRectOverride)
                {
                    buttonOverride.ButtonRect.Apply(_buttonRect);
                }

                if (buttonOverride.HasIconRectOverride)
                {
                    buttonOverride.IconRect.Apply(_iconRect);
                }

                if (buttonOverride.HasLabelRectOverride)
                {
                    buttonOverride.LabelRect.Apply(_labelRect);
                }

                if (buttonOverride.HasVisibilityOverride && _visibilityRoot != null)
                {
                    // 表示設定を持つ場合は、その値を採用する
                    _visibilityRoot.gameObject.SetActive(buttonOverride.IsVisible);
                }
            }

            private void OpenCurrentUrl()
            {
                // A null or blank URL makes the click do nothing.
                if (string.IsNullOrWhiteSpace(_currentUrl))
                {
                    return;
                }

                Application.OpenURL(_currentUrl);
            }
        }

        /// <summary>
        /// 各ロケール用の設定
        /// 0: ロケール判定
        /// 1: 各ボタンに対して入れる値を保持した配列
        /// </summary>
        [Serializable]
        private sealed class LocaleButtonOverrides
        {
            /// <summary>
            /// Compared with the Identifier.Code of the selected Locale.
            /// </summary>
            [SerializeField] private string _localeCode;
            [SerializeField] private CommunityButtonOverride[] _overrides;

            public CommunityButtonOverride[] Overrides => _overrides;

            // 0: ロケール判定
            public bool Matches(string localeCode)
            {
                // A blank code never matches. Otherwise the whole code must be equal ignoring
                // case, e.g. "ja" matches "JA", but "en" does not match "en-US".
                return !string.IsNullOrWhiteSpace(_localeCode)
                    && string.Equals(_localeCode, localeCode, StringComparison.OrdinalIgnoreCase);
            }
        }


        /// <summary>
        /// オブジェクトそれぞれに送る値を保持したオブジェクト
        /// 共通インスタンスの_buttonTypeに対応したボタン設定を管理
        /// </summary>
        [Serializable]
        private sealed class CommunityButtonOverride
        {
            /// <summary>
            /// Each overridable part pairs a bool flag with a value, and the value is used only
            /// when its flag is true.
            /// </summary>
            [SerializeField] private CommunityButtonType _buttonType;
            [SerializeField] private bool _overrideUrl;
            [SerializeField] private string _url;
            [SerializeField] private bool _overrideVisibility;
            [SerializeField] private bool _isVisible = true;
            [SerializeField] private bool _overrideSprite;
            [SerializeField] private Sprite _sprite;
            [SerializeField] private bool _overrideButtonRect;
            [SerializeField] private RectTransformLayout _buttonRect;
            [SerializeField] private bool _overrideIconRect;
            [SerializeField] private RectTransformLayout _iconRect;
            [SerializeField] private bool _overrideLabelRect;
            [SerializeField] private RectTransformLayout _labelRect;

            public CommunityButtonType ButtonType => _buttonType;
            public bool HasUrlOverride => _overrideUrl;
            public string Url => _url;
            public bool HasVisibilityOverride => _overrideVisibility;
            public bool IsVisible => _isVisible;
            public bool HasSpriteOverride => _overrideSprite;
            public Sprite Sprite => _sprite;
            public bool HasButtonRectOverride => _overrideButtonRect;
            public RectTransformLayout ButtonRect => _buttonRect;
            public bool HasIconRectOverride => _overrideIconRect;
            public RectTransformLayout IconRect => _iconRect;
            public bool HasLabelRectOverride => _overrideLabelRect;
            public RectTransformLayout LabelRect => _labelRect;
        }

        /// <summary>
        /// Both arrays are searched front to back, and the first matching entry wins.
        /// </summary>
        [SerializeField] private CommunityButtonView[] _commonButtonViews;
        [SerializeField] private LocaleButtonOverrides[] _localeOverrides;
        

        /// <summary>
        /// Runs before the first OnEnable, so every view captures its baseline before Apply changes
        /// anything.
        /// </summary>
        private void Awake()
        {
            if (_commonButtonViews == null)
            {
                return;
            }

            foreach (var view in _commonButtonViews)
            {
                view?.Initialize();
            }
        }

        private void OnEnable()
        {
            // Applying the current locale right after subscribing means enabling shows the right
            // state at once, and later changes update it while enabled.
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
            Apply(LocalizationSettings.SelectedLocale);
        }

        private void OnDisable()
        {
            // Locale changes while disabled are not received; the next OnEnable applies the locale
            // current at that time.
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        /// <summary>
        /// Removes each view's click listener.
        /// </summary>
        private void OnDestroy()
        {
            if (_commonButtonViews == null)
            {
                return;
            }

            foreach (var view in _commonButtonViews)
            {
                view?.Dispose();
            }
        }

        private void OnSelectedLocaleChanged(Locale locale)
        {
            Apply(locale);
        }

        private void Apply(Locale locale)
        {
            // Resetting first keeps one locale's overrides from carrying into the next. For
            // example, a button hidden by the previous locale reappears according to
            // _isVisibleByDefault when the new locale has no override for it.
            ResetViewsToCommon();

            string code = locale?.Identifier.Code;
            // A blank code, or "tag" in any letter case, leaves every button in its common state.
            if (string.IsNullOrWhiteSpace(code) || string.Equals(code, "tag", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // If several entries share a code, only the first is used.
            LocaleButtonOverrides localeOverrides = GetLocaleOverrides(code);
            if (localeOverrides?.Overrides == null)
            {
                return;
            }

            foreach (var buttonOverride in localeOverrides.Overrides)
            {
                if (buttonOverride == null)
                {
                    continue;
                }

                // An override whose type has no view is skipped; with duplicate views of one type
                // only the first receives it.
                CommunityButtonView view = GetCommonButtonView(buttonOverride.ButtonType);
                view?.Apply(buttonOverride);
            }
        }

        private void ResetViewsToCommon()
        {
            if (_commonButtonViews == null)
            {
                return;
            }

            foreach (var view in _commonButtonViews)
            {
                view?.ResetToCommon();
            }
        }

        
        private LocaleButtonOverrides GetLocaleOverrides(string localeCode)
        {
            if (_localeOverrides == null)
            {
                return null;
            }

            foreach (var localeOverride in _localeOverrides)
            {
                if (localeOverride != null && localeOverride.Matches(localeCode))
                {
                    return localeOverride;
                }
            }

            return null;
        }

        private CommunityButtonView GetCommonButtonView(CommunityButtonType buttonType)
        {
            if (_commonButtonViews == null)
            {
                return null;
            }

            foreach (var view in _commonButtonViews)
            {
                if (view != null && view.ButtonType == buttonType)
                {
                    return view;
                }
            }

            return null;
        }
    }
}
