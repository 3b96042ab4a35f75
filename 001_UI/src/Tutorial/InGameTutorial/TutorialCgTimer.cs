/*
 * Shows the tutorial's countdown and target progress. Each time it is enabled, it resets the
 * progress texts to zero out of the goal read from GameStateManager, sets up the progress
 * indicator with that goal and starts a one-shot scale tween on the timer. After that, Update
 * rewrites the timer text every frame while a timer is held.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using UI;
using UnityEngine;
using TMPro;
using Utility.StringFormatter;

namespace Tutorial.InGameTutorial
{
    public class TutorialCgTimer : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _timerTMP;
        [SerializeField] private TextMeshProUGUI _progressChildTMP;
        [SerializeField] private TextMeshProUGUI _progressParentTMP;
        [SerializeField] private TextMeshProUGUI _paymentTMP;
        [SerializeField] private ProgressIndicatorUIManager _progressIndicatorUI;
        [SerializeField] private Transform _timerTransform;
        [SerializeField] private float _scaleEndValue = 2f;
        [SerializeField] private float _scaleDuration = 1f;
        [SerializeField] private Ease _scaleEase = Ease.InCubic;

        private GameState.Timer _timer;

        private void Update()
        {
            if (!GameStateManager.Instance) return;

            if (_timer == null) return;
            _timerTMP.SetText(_timer.GetTimerText());
        }

        private void OnEnable()
        {
            var gameState = GameStateManager.Instance;
            // Without a game state nothing is reset and no tween starts, so the texts keep what
            // they last showed.
            if (!gameState) return;

            var payment = gameState.GetTargetProgress();
            var count = gameState.GetTargetCount();

            _progressChildTMP.SetText(NumberFormatter.Format(0));
            _progressParentTMP.SetText(NumberFormatter.Format(count));
            _paymentTMP.SetText($"0/{payment}");
            _progressIndicatorUI.Initialize(payment);

            // Resetting to one before tweening makes the end value always _scaleEndValue times
            // unit scale, so 2 gives scale 2 on every enable rather than 2, 4, 8 across
            // re-enables.
            _timerTransform.localScale = Vector3.one;
            var ct = this.GetCancellationTokenOnDestroy();
            SetScale(ct).Forget();
        }

        private async UniTask SetScale(System.Threading.CancellationToken ct)
        {
            // The token is checked only before the tween starts; a destroyed object throws here
            // and never starts scaling.
            ct.ThrowIfCancellationRequested();
            var endValue = _timerTransform.localScale * _scaleEndValue;
            await _timerTransform.DOScale(endValue, _scaleDuration).SetEase(_scaleEase);
        }
    }
}
