/*
 * Drives the in-game HUD and progress panel: delivered count, timer, quota ("norma") count,
 * completion text and tag sprite. It also exposes the win, lose, result and progress views to
 * other code. The timer and quota counts first play a count-up animation from zero with a cursor
 * sound. Each has a flag set when its animation ends, whether it finishes or is cancelled. Until
 * that flag is set, the plain setters for that value ignore calls, so live updates cannot
 * overwrite the count-up. OpenPactWindow opens the pact UI for repayment.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using Items.Delivery;
using Sounds;
using Animator;
using UI.SelectableWindow.Managers;
using UnityEngine;
using UnityEngine.UI;
using R3;

namespace UI
{
    public class GameStateUIManager : MonoBehaviour
    {
        [SerializeField]
        private TMPro.TextMeshProUGUI _deliveredTMP;

        [SerializeField]
        private TMPro.TextMeshProUGUI _normaCountTMP;
        [SerializeField]
        private Image _normaTagImage;
        [SerializeField]
        private TMPro.TextMeshProUGUI _timerTMP;
        [SerializeField]
        private TMPro.TextMeshProUGUI _completionCountTMP;
        [SerializeField]
        private CanvasGroup _winUICanvasGroup;
        [SerializeField]
        private CanvasGroup _loseUICanvasGroup;
        [SerializeField]
        private SelectableWindow.Managers.ResultUIManager _resultUIManager;
        [SerializeField]
        private PactUIManager _pactUIManager;

        [SerializeField]
        private CanvasGroup _progressUICanvasGroup;
        
        [Header("n/n表記TMP")]
        [SerializeField]
        private TMPro.TextMeshProUGUI _progressUICompletionCountTMP;
        
        [SerializeField]
        private Image _progressUITagImage;

        [SerializeField]
        private TMPro.TextMeshProUGUI _progressUINextCount;
        
        [SerializeField]
        private OwnTagUIManager _ownTagUIManager;
        /// <summary>
        /// Both flags start false and are only ever set to true, by the end of the matching
        /// count-up.
        /// </summary>
        private bool _hadCompleteAnimTimer;
        private bool _hadCompleteAnimNorma;
        public OwnTagUIManager ownTagUIManager => _ownTagUIManager;
        public CanvasGroup WinUICanvasGroup => _winUICanvasGroup;
        public CanvasGroup LoseUICanvasGroup => _loseUICanvasGroup;
        public SelectableWindow.Managers.ResultUIManager ResultUIManager => _resultUIManager;
        public CanvasGroup ProgressUICanvasGroup => _progressUICanvasGroup;

        public void SetDeliveredText(string text)
        {
            _deliveredTMP.text = text;
        }

        public void SetTimerText(string text)
        {
            // Calls made before the count-up has run are dropped, not queued.
            if (!_hadCompleteAnimTimer)
            {
                return;
            }
            
            _timerTMP.text = text;
        }
        
        public void SetTimerColor(Color color)
        {
            _timerTMP.color = color;
        }

        public async UniTask SetTimerTextAsync(float endCount, CancellationToken ct)
        {
            // If the token is already cancelled, this throws before the try. The flag stays false
            // and the final value is not written.
            ct.ThrowIfCancellationRequested();
            
            try
            {
                // System.Progress invokes its handler on the synchronization context captured
                // here, so label writes happen on that context.
                var progress = new System.Progress<float>(v =>
                {
                    _timerTMP.text = FormatTimerText(v);
                });
                
                await NumberAddAnimator.ChangeCount(0f, endCount, 2f, progress, ct, 0.05f, () =>
                {
                    UISoundPlayer.Instance.PlayCursorSE(true);
                });
            }
            finally
            {
                // Running in finally means cancellation still unlocks SetTimerText and leaves the
                // exact end value on screen.
                _hadCompleteAnimTimer = true;
                SetTimerText(FormatTimerText(endCount));
            }
        }

        private static string FormatTimerText(float time)
        {
            // For example, 125.7 gives minutes 2 and seconds floor(5.7) = 5, so the text is
            // "02:05". D2 is a minimum width, so 6000 seconds gives "100:00".
            var minutes = Mathf.FloorToInt(time / 60);
            var seconds = Mathf.FloorToInt(time % 60);
            return new System.Text.StringBuilder()
                .AppendFormat("{0:D2}", minutes)
                .Append(":")
                .AppendFormat("{0:D2}", seconds)
                .ToString();
        }
        
        public async UniTask SetNormaCountTextAsync(int endCount, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            
            try
            {
                var progress = new System.Progress<int>(v =>
                {
                    _normaCountTMP.text = Utility.StringFormatter.NumberFormatter.Format(v);
                });
                
                await NumberAddAnimator.ChangeCount(0, endCount, 2f, progress, ct, 0.05f, () =>
                {
                    UISoundPlayer.Instance.PlayCursorSE(true);
                });
            }
            finally
            {
                // As with the timer, the flag and final text are set even when the animation is
                // cancelled.
                _hadCompleteAnimNorma = true;
                SetNormaCountText(Utility.StringFormatter.NumberFormatter.Format(endCount));
            }
        }

        public void SetNormaCountText(string text)
        {
            if (!_hadCompleteAnimNorma)
            {
                return;
            }
            
            // The same text feeds both the HUD quota label and the progress panel's next-count
            // label.
            _normaCountTMP.text = text;
            _progressUINextCount.text = text;
        }
        
        public void SetCompletionText(string text)
        {
            // The HUD and the progress panel's n/n label show the same completion text.
            _completionCountTMP.text = text;
            _progressUICompletionCountTMP.text = text;
        }

        public void SetNormaTagSprite(Sprite sprite)
        {
            // Both tag images always get the same sprite.
            _progressUITagImage.sprite = sprite;
            _normaTagImage.sprite = sprite;
        }
        
        public void OpenPactWindow()
        {
            _pactUIManager.OpenUI(PactUIManager.PactUIOpenReason.Repayment, "Main");
        }
    }
}
