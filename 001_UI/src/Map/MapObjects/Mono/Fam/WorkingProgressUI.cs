using DG.Tweening;
using Spine.Unity;
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    /// <summary>
    /// Shows a pulsing working sprite and a progress bar that fills by widening the renderer's
    /// size.x.
    /// </summary>
    public class WorkingProgressUI : MonoBehaviour
    {
        [SerializeField] SpriteRenderer _spriteRenderer;
        [SerializeField] SkeletonAnimation _missingSpine;
        [SerializeField] SpriteRenderer _progressBarRenderer;

        float _maxSizeX;
        bool _isProgressBarInitialized;

        const int FillTimesMax = 10;
        const float AnimDurationMax = 1f;
        Tween _progressTween;

        /// <summary>
        /// Updates the color of a renderer in a looping ping-pong manner.
        /// </summary>
        void UpdateColorLoop()
        {
            if (!_spriteRenderer || !_spriteRenderer.enabled) return;
            // PingPong over one second fades the sprite from clear to white and back, using
            // unscaled time so it keeps pulsing when the game is paused.
            var t = Mathf.PingPong(Time.fixedUnscaledTime, 1f);
            _spriteRenderer.color = Color.Lerp(Color.clear, Color.white, t);
        }

        void FixedUpdate() { UpdateColorLoop(); }

        /// <summary>
        /// Hides the sprite renderer.
        /// </summary>
        public void HideSprite()
        {
            Reset();
            if (_spriteRenderer) _spriteRenderer.enabled = false;
            // The component is disabled, so FixedUpdate stops pulsing until ShowSprite turns it
            // back on.
            enabled = false;
        }

        /// <summary>
        /// Shows the sprite renderer.
        /// </summary>
        public void ShowSprite()
        {
            if (_spriteRenderer) _spriteRenderer.enabled = true;
            enabled = true;
        }

        /// <summary>
        /// Sets the sprite for the sprite renderer.
        /// </summary>
        /// <param name="sprite">The sprite to set.</param>
        public void SetSprite(Sprite sprite)
        {
            if (!_spriteRenderer) return;
            _spriteRenderer.sprite = sprite;
        }

        void Awake() { InitializeProgressBar(true); }

        void InitializeProgressBar(bool resetSize)
        {
            // The full width is read only once. After that the bar's own size holds the current
            // progress and can no longer be used as the maximum.
            if (!_progressBarRenderer || _isProgressBarInitialized) return;
            _maxSizeX = _progressBarRenderer.size.x;
            _isProgressBarInitialized = true;
            if (resetSize) SetBarSizeX(0);
        }

        void SetBarSizeX(float x)
        {
            var size = _progressBarRenderer.size;
            size.x = x;
            _progressBarRenderer.size = size;
        }

        /// <summary>
        /// Sets the progress of the progress bar.
        /// </summary>
        /// <param name="progress">Progress value between 0 and 1.</param>
        public void SetProgress(float progress)
        {
            if (!_progressBarRenderer) return;
            // Init without a reset, so a call made before Awake keeps the authored width as the
            // maximum.
            InitializeProgressBar(false);
            SetBarSizeX(_maxSizeX * Mathf.Clamp01(progress));
        }

        /// <summary>
        /// Resets the progress bar to 0.
        /// </summary>
        public void Reset()
        {
            InitializeProgressBar(false);
            if (_progressBarRenderer)
                SetBarSizeX(0);
            // Killing the tween without completing it leaves the bar at zero and does not let the
            // tween jump to its end.
            _progressTween?.Kill(false);
        }

        /// <summary>
        /// Sets the progress of the progress bar with animation.
        /// </summary>
        /// <param name="progress">Progress value between 0 and 1.</param>
        /// <param name="fillTimes">Number of fill times before reaching the target progress.</param>
        /// <param name="animDuration">Duration of the filling animation.</param>
        public void SetProgress(float progress, int fillTimes, float animDuration)
        {
            if (!_progressBarRenderer) return;
            InitializeProgressBar(false);
            progress = Mathf.Clamp(progress, 0, 1);
            // fillTimes is capped at 10 and the total duration at 1 second.
            fillTimes = Mathf.Clamp(fillTimes, 0, FillTimesMax); // Max fill times, sounds very odd if it filled more
            animDuration = Mathf.Clamp(animDuration,
                0, AnimDurationMax); // Max duration
            // A running tween is killed first, so two tweens never write the same width.
            if (_progressTween != null && _progressTween.IsActive())
                _progressTween.Kill(false);
            // The time is split evenly over the full fills plus the final move. Example: 3 fills
            // in 1 second gives 0.25 seconds each.
            var eachDur = animDuration / (fillTimes + 1);
            var progressTween = DOTween.Sequence().SetTarget(this);
            for (var i = 0; i < fillTimes; i++)
            {
                progressTween.Append(DOTween.To(() => _progressBarRenderer.size.x, SetBarSizeX, _maxSizeX, eachDur)
                    .SetEase(Ease.OutExpo));
                progressTween.AppendCallback(() => { SetBarSizeX(0); });
            }

            // If the target is narrower than the current width, the bar snaps to zero and grows
            // forward instead of shrinking back.
            if (progress * _maxSizeX < _progressBarRenderer.size.x)
                progressTween.AppendCallback(() => { SetBarSizeX(0); });

            // Return to desired position.
            progressTween.Append(DOTween
                .To(() => _progressBarRenderer.size.x, SetBarSizeX, _maxSizeX * progress, eachDur)
                .SetEase(Ease.OutExpo));
            _progressTween = progressTween;
        }

        void OnDestroy()
        {
            if (_progressTween != null && _progressTween.IsActive())
                _progressTween.Kill(false);
        }
    }
}
