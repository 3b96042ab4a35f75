/*
 * Shows one tutorial mission line with a check mark. The text goes through ActionTagTextBinding
 * and can carry a <count> token filled from UpdateCountText. On completion the text turns grey,
 * and after a short delay the checked sprite is shown and a confirm sound plays.
 */
using Cysharp.Threading.Tasks;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;
using Utility.StringFormatter;

namespace UI.TutorialUI
{
    /// <summary>
    /// InitializeMission must run before the other methods, since it creates the text binding and
    /// sets the starting colour and sprite.
    /// </summary>
    public class CellMissionController : MonoBehaviour
    {
        // テキスト
        [SerializeField] private TextMeshProUGUI _text;

        // チェックイメージ
        [SerializeField] private Image _checkImage;

        // チェックしたときのスプライト
        [SerializeField] private Sprite _checkSprite;

        // チェックしていないときのスプライト
        [SerializeField] private Sprite _unCheckSprite;

        private ActionTagTextBinding _textBinding;
        /// <summary>
        /// Null means no count has been given, so SetText leaves the text untouched; it is reset on
        /// every InitializeMission.
        /// </summary>
        private int? _displayedCount;

        //--------------------------------------------------
        // 1ミッションの初期化を行う
        // 0:ミッションのテキスト
        public void InitializeMission(string inText)
        {
            _displayedCount = null;
            // SetText is passed as the callback through which the binding writes its resolved
            // text.
            ActionTagTextBinding.SetText(ref _textBinding, this, inText, SetText);
            SetTextColor(ZALRALIAColors.WHITE_COLOR);
            ChangeCheckImage(false);
        }

        // 件数表示の明示。テキストとアクション状態の変更イベントには依存しない
        public void UpdateCountText(int count)
        {
            _displayedCount = count;
            // If InitializeMission has not run, the binding is null and nothing is redrawn, but
            // the count is still kept for the next SetText.
            _textBinding?.Refresh();
        }

        // 2ミッションを消化したとき
        public async UniTask ClearMission()
        {
            // テキストを白色から灰色に変更する
            SetTextColor(ZALRALIAColors.INVALID_COLOR);

            // 0.1秒待つ
            if (await UniTask.Delay(TimeSpan.FromSeconds(0.1f), cancellationToken: this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow())
            {
                // If the object is destroyed during the wait, the delay is cancelled and the
                // method returns with the text grey but no check mark or sound.
                return;
            }

            // チェックイメージが存在しているかを確認する
            if (!_checkImage)
            {
                // 存在しなければ何もしない
                return;
            }

            // チェックイメージをチェック状態に変更する
            ChangeCheckImage(true);
            // The sound plays only when a UISoundPlayer instance exists.
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        // 文章を変更する
        private void SetText(string inText)
        {
            if (_text)
            {
                // Replaces every "<count>" in the text, e.g. "Place <count>" with a count of 3
                // becomes "Place 3".
                _text.text = _displayedCount.HasValue
                    ? inText.Replace("<count>", _displayedCount.Value.ToString())
                    : inText;
            }
        }
        
        // 文章の色を変更する
        private void SetTextColor(Color inColor)
        {
            _text.color = inColor;
        }

        // チェックイメージを状態に応じた画像に変更する
        private void ChangeCheckImage(bool isClear)
        {
            // 状態に応じて適切な画像を代入する
            _checkImage.sprite = isClear ? _checkSprite : _unCheckSprite;
        }
    }
}
