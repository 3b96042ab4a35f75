/*
 * Shows one patron as a hotbar button. Initialize stores the patron and a selection callback, sets
 * the portrait and the locked-portrait sprite, wires the click, and then calls RefreshUI.
 * RefreshUI works from two flags: whether the patron is in Patrons.CAN_CONTACT_PATRONS, and
 * whether the context is available. From these it sets the portrait images, button and
 * canvas-group input, dimming, selection highlight, currency text and hover trigger.
 * SetContextAvailability stores the flag and reruns RefreshUI, and the click handler reads the
 * same flag at click time.
 */
using BaseSystem;
using TMPro;
using UI.Perks;
using Unlocks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Utility.SaveData;
using Utility.StringFormatter;

namespace UI.Perk
{
    /// <summary>
    /// パフォーマンスUIにて表示される個別のボタンを管理するクラス
    /// </summary>
    public class PerkPatronHotbarButtonBase
        : MonoBehaviour
    {
        // 対象者がその時点ではUI受付ポイントへ到着していない場合の見た目
        private const float ContextUnavailableAlpha = 0.5f;

        // 画像部分のコンポーネント
        [SerializeField]
        private Image _image;

        // 選択されているかの条件コンポーネント
        [SerializeField]
        private Image _selected;

        // 不許可表示のコンポーネント
        [SerializeField]
        private Image _imageInvalid;

        // クリックボタン部分のコンポーネント
        [SerializeField]
        private Button _button;

        /// <summary>
        /// Dims the whole button through its alpha and, together with the button, decides whether
        /// it takes input and blocks raycasts.
        /// </summary>
        [SerializeField]
        private CanvasGroup _canvasGroup;

        // 自身に表示している対象者の情報
        Patron _patron;

        // クリック時の処理
        System.Action<BaseSystem.Patron> _onSelected;


        // 通知マーク
        [SerializeField]
        private GameObject _markerNotification;

        /// <summary>
        /// 所持通貨額
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI _tmpCurrencyAmount;

        // 未解放対象者にマウスを合わせてPerk候補を表示する
        [SerializeField]
        private UnlockPerkHoverTrigger _unlockPerkHoverTrigger;

        // 解放済み・未解放の肖像をUIボタン側で見分けるための表示専用コンポーネント
        private PatronLockedPortraitVisual _lockedPortraitVisual;

        // UI受付モードへ未到着など、対象者への要求を出せない場合はfalse
        private bool _isContextAvailable = true;

        /// <summary>
        /// クリック用のボタン
        /// </summary>
        public Button Button => _button;

        /// <summary>
        /// 自身に表示している対象者の情報を取得するためのプロパティ
        /// </summary>
        public Patron Patron => _patron;

        /// <summary>
        /// 初期化処理
        /// </summary>
        /// <param name="patron"></param>
        public void Initialize(Patron patron, System.Action<BaseSystem.Patron> onSelected)
        {
            _patron = patron;
            _onSelected = onSelected;
            // The hover trigger gets a delegate rather than fixed content, so it reads the current
            // patron and contact state each time it asks.
            _unlockPerkHoverTrigger?.Configure(GetUnlockPerkHoverContent);

            ResolveReferences();

            // 肖像画設定
            if (_image)
                _image.sprite = Patrons.GetFaceIcon(patron);

            // Built only on the first Initialize, so the fallback sprite and colour it keeps are
            // the ones the invalid image had at that point, even if the button is later
            // initialized with another patron.
            if (_lockedPortraitVisual == null)
                _lockedPortraitVisual = new PatronLockedPortraitVisual(_imageInvalid);

            // 未解放状態の肖像は、依頼者が未解放である間だけ隠れている人物像を使う
            // 隠れた肖像が無い場合は元の画像へフォールバックし、既存UIの表示を変えない
            _lockedPortraitVisual.SetHiddenSprite(Patrons.GetHiddenFaceIcon(patron));

            // 選択リスナー設定
            if (_button)
            {
                // Clearing first means a repeated Initialize replaces the click handler instead of
                // adding another one per call; the lambda reads _isContextAvailable and _patron
                // when clicked, not when added.
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(() =>
                {
                    // 要求できない場合は直接受付確認へ進ませない
                    if (_isContextAvailable)
                        _onSelected?.Invoke(_patron);
                });
            }

            // Runs before Select(false) so that the availability flag and button state are already
            // applied when the highlight is reset.
            RefreshUI();

            // 選択状態初期化
            Select(false);
        }


        /// <summary>
        /// 選択状態の表示を切り替える処理
        /// </summary>
        public void Select(bool isSelected)
        {
            if (_selected)
                _selected.gameObject.SetActive(isSelected && _isContextAvailable);
        }


        /// <summary>
        /// UI受付モードへ対象者が到着しているかを反映する
        /// 未到着時は交流できないことを画面内で見て分からせるため、見た目の明度を下げる
        /// </summary>
        public void SetContextAvailability(bool isAvailable)
        {
            _isContextAvailable = isAvailable;
            RefreshUI();
        }

        /// <summary>
        /// 所持通貨額や通知表示などの表示を更新する処理
        /// </summary>
        public void RefreshUI()
        {
            // Membership here decides whether the portrait or the invalid image is shown, and it
            // also limits interactivity.
            bool canContact = Patrons.CAN_CONTACT_PATRONS.Contains(_patron);
            bool isInteractable = canContact && _isContextAvailable;

            if (_image)
                _image.gameObject.SetActive(canContact);

            if (_imageInvalid)
                _imageInvalid.gameObject.SetActive(!canContact);

            if (_button)
                _button.interactable = isInteractable;

            if (_canvasGroup)
            {
                _canvasGroup.alpha = _isContextAvailable ? 1f : ContextUnavailableAlpha;
                _canvasGroup.interactable = isInteractable;
                // Four cases follow. Contactable and available gives an opaque, interactive
                // button. Contactable but unavailable gives a dimmed button with no input or
                // raycasts. Locked gives a non-interactive button that still blocks raycasts, so
                // pointer events over the locked portrait still reach it; it is dimmed only while
                // unavailable.
                _canvasGroup.blocksRaycasts =
                    isInteractable || !canContact;
            }

            // 交流不可の間に以前の選択状態が残らないように解除する
            if (!isInteractable)
                Select(false);

            RefreshCurrencyAmount();

            RefreshNotification();

            _unlockPerkHoverTrigger?.Refresh();
        }


        /// <summary>
        /// 未解放の依頼者に対応するPerkをホバー情報へ渡す
        /// </summary>
        private UnlockPerkHoverContent GetUnlockPerkHoverContent()
        {
            bool canContact = Patrons.CAN_CONTACT_PATRONS.Contains(_patron);
            return UnlockPerkHoverContentResolver.ResolveLockedPatron(_patron, canContact);
        }

        public void RefreshNotification()
        {
            // 通知マーク
            // 現在は未使用のため常に非表示にします。
            if (_markerNotification)
                _markerNotification.SetActive(false);
        }

        private void RefreshCurrencyAmount()
        {
            // The text is searched for only while it is unassigned; if no child named TMPCount
            // exists, the amount is simply not shown.
            ResolveReferences();

            if (!_tmpCurrencyAmount)
                return;


            // Each patron maps to its own currency, so the text is that currency's sprite markup
            // followed by the saved balance in NumberFormatter's truncated form.
            int currencyId = CurrencyRecord.ToCurrencyID(_patron);
            string spriteString = CurrencyParams.GetSpriteString(currencyId);
            int balance = ZalraliaSaveDataAccessor.GetCurrencyBalance(currencyId);


            _tmpCurrencyAmount.text = spriteString
                + FormatCurrencyAmount(balance);
        }

        /// <summary>
        /// 依頼者の通貨ボタンは短縮表記にし、従来の表示幅へ収める
        /// </summary>
        private static string FormatCurrencyAmount(int balance)
        {
            return NumberFormatter.FormatTruncated(balance);
        }

        private void ResolveReferences()
        {
            if (_tmpCurrencyAmount)
                return;

            // Inactive children are included, and the first TextMeshProUGUI named exactly TMPCount
            // is taken; later calls return at the first check.
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (text.name != "TMPCount")
                    continue;

                _tmpCurrencyAmount = text;
                return;
            }
        }
    }
}
