/*
 * Plays a land-purchase CG video and, each time it starts or loops, replays a timed overlay: a map
 * button press, a cover fade that reveals the purchase UI, a signature fill, a stamp and a fade
 * out. Each enable creates a PlaybackContext that owns one CancellationTokenSource. Every async
 * step starts through StartPlaybackTask, which counts running tasks so the source is disposed only
 * after cancellation and once the last task ends. Disabling or re-enabling cancels the current
 * context, and loopPointReached reruns PlayOnce while the context is live.
 */
using System;
using System.Threading;
using Input;
using Sounds;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Telemetry;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using VideoDiagnostics = Telemetry.ErrorDiagnosticVideoObserver;

namespace Tutorial.InGameTutorial
{
    public class TutorialCgLandPurchase : MonoBehaviour
    {
        [SerializeField] float _delayClickMapButton = 2f;
        [SerializeField] float _durationClickMapButton = 0.1f;
        [SerializeField] float _delayOpenCover = 2.5f;
        [SerializeField] float _durationOpenCover = 0.5f;
        [SerializeField] float _multipleMapButtonPushScale = 0.9f;
        [SerializeField] CanvasGroup _canvasLandPurchaseUI;
        [SerializeField] CanvasGroup _canvasMapButton;
        [SerializeField] Image _coverImage;
        [SerializeField] Transform _mapButton;
        [SerializeField] HoldIndicatorUI _signature;
        [SerializeField] Image _stamp;
        [SerializeField] Transform _stampTarget;
        [SerializeField] float _delaySignature = 6.0f;
        [SerializeField] float _delayPostSignature = 1f;
        [SerializeField] VideoPlayer _videoPlayer;
        /// <summary>
        /// The live context, or null between cancellation and the next enable.
        /// </summary>
        PlaybackContext _playback;
        Vector3 _mapButtonBaseScale;
        /// <summary>
        /// The base scale is captured once, on the first enable, so every press restores the same
        /// size.
        /// </summary>
        bool _hasMapButtonBaseScale;
        /// <summary>
        /// Bumped on every PlayOnce. An older ClickButton that finishes late restores the scale
        /// only if it is still the latest run.
        /// </summary>
        int _mapButtonAnimationVersion;
        VideoDiagnostics _diagnostics;
        Action _callback;

        void Awake()
        {
            // May be null; every use goes through a null-conditional call.
            _diagnostics = VideoDiagnostics.TryCreate(_videoPlayer, 203);
        }

        void OnDestroy()
        {
            _diagnostics?.Dispose();
        }

        void OnEnable()
        {
            // Ends any leftover context before a new one replaces it.
            CancelCurrentPlayback();
            if (!_hasMapButtonBaseScale && _mapButton)
            {
                _mapButtonBaseScale = _mapButton.localScale;
                _hasMapButtonBaseScale = true;
            }
            _playback = new PlaybackContext();
            PlayOnce(_videoPlayer);
            // Subscribed after the first PlayOnce, so each end of the video restarts the whole
            // sequence.
            _videoPlayer.loopPointReached += PlayOnce;
        }

        void OnDisable()
        {
            CancelCurrentPlayback();
            // Unsubscribing stops loop events from restarting a disabled component.
            _videoPlayer.loopPointReached -= PlayOnce;
            _diagnostics?.Stop();
        }

        void CancelCurrentPlayback()
        {
            // Detached first, so any PlayOnce during cancellation sees null and returns.
            var playback = _playback;
            _playback = null;
            if (playback == null)
                return;

            // DisposeWhenIdle allows disposal once tasks finish. IsCanceling blocks disposal from
            // task finally blocks that run synchronously inside Cancel, which leaves it to the
            // finally block below.
            playback.DisposeWhenIdle = true;
            playback.IsCanceling = true;
            try
            {
                playback.TokenSource.Cancel();
            }
            finally
            {
                playback.IsCanceling = false;
                DisposePlaybackIfIdle(playback);
            }
        }

        static void DisposePlaybackIfIdle(PlaybackContext playback)
        {
            // Example: three tasks are cancelled and their finally blocks run inside Cancel,
            // taking the count from 3 to 0 without disposing. CancelCurrentPlayback's finally
            // block then disposes the source exactly once.
            if (playback.IsDisposed || !playback.DisposeWhenIdle ||
                playback.IsCanceling || playback.ActiveTaskCount > 0)
                return;

            playback.IsDisposed = true;
            playback.TokenSource.Dispose();
        }

        void PlayOnce(VideoPlayer vp)
        {
            var playback = _playback;
            // Ignores loop events after the context is cancelled.
            if (playback == null || playback.TokenSource.IsCancellationRequested)
                return;
            _diagnostics?.Begin(DiagnosticStage.Play);
            vp.Play();
            _canvasMapButton.alpha = 1f;
            _canvasLandPurchaseUI.alpha = 0f;
            // Resets the overlay to its starting look before the timed steps run again.
            _coverImage.color = new Color(0, 0, 0, 0.78431374f);
            _stamp.gameObject.SetActive(false);
            if (_hasMapButtonBaseScale && _mapButton)
                _mapButton.localScale = _mapButtonBaseScale;
            var mapButtonAnimationVersion = ++_mapButtonAnimationVersion;
            // The three steps run concurrently, each timing its delay from this loop start. Steps
            // from an earlier loop may still be running.
            StartPlaybackTask(playback, ct => ClickButton(ct, mapButtonAnimationVersion));
            StartPlaybackTask(playback, OpenCover);
            StartPlaybackTask(playback, ct => Signature(playback, ct));
        }

        static void StartPlaybackTask(PlaybackContext playback,
            Func<CancellationToken, UniTask> operation)
        {
            // No task starts after cancellation or disposal, so the count cannot rise on a
            // disposed context.
            if (playback.IsDisposed || playback.TokenSource.IsCancellationRequested)
                return;
            // Counted before starting, so a task that completes synchronously cannot take the
            // count to zero early.
            playback.ActiveTaskCount++;
            RunPlaybackTaskAsync(playback, operation).Forget();
        }

        static async UniTask RunPlaybackTaskAsync(PlaybackContext playback,
            Func<CancellationToken, UniTask> operation)
        {
            try
            {
                await operation(playback.TokenSource.Token);
            }
            catch (OperationCanceledException) when (playback.TokenSource.IsCancellationRequested)
            {
            }
            finally
            {
                playback.ActiveTaskCount--;
                DisposePlaybackIfIdle(playback);
            }
        }

        async UniTask ClickButton(CancellationToken ct, int animationVersion)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                await UniTask.Delay(
                    TimeSpan.FromSeconds(_delayClickMapButton),
                    DelayType.UnscaledDeltaTime,
                    PlayerLoopTiming.Update,
                    ct);

                // Example: a base scale of 1 with the 0.9 multiplier shrinks to 0.9 and back, 0.1
                // s each way by default.
                var targetScale = _mapButtonBaseScale * _multipleMapButtonPushScale;
                await Utility.ZalraliaTweenRunner.RunAsync(_mapButton, ct, () => DOTween.Sequence()
                    .Append(_mapButton.DOScale(targetScale, _durationClickMapButton))
                    .Append(_mapButton.DOScale(_mapButtonBaseScale, _durationClickMapButton)));

                UISoundPlayer.Instance?.PlayConfirmSE(true);
            }
            finally
            {
                // Runs on both completion and cancellation, but only the latest run touches the
                // scale.
                if (_mapButton && _hasMapButtonBaseScale &&
                    animationVersion == _mapButtonAnimationVersion)
                    _mapButton.localScale = _mapButtonBaseScale;
            }
        }

        async UniTask OpenCover(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await UniTask.Delay(
                TimeSpan.FromSeconds(_delayOpenCover),
                DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update,
                ct);

            // The map button disappears at once, then the cover clears and the purchase UI fades
            // in together.
            _canvasMapButton.alpha = 0;

            await UniTask.WhenAll(
                Utility.ZalraliaTweenRunner.RunAsync(_coverImage, ct,
                    () => _coverImage.DOColor(Color.clear, _durationOpenCover)),
                Utility.ZalraliaTweenRunner.RunAsync(_canvasLandPurchaseUI, ct,
                    () => _canvasLandPurchaseUI.DOFade(1f, _durationOpenCover)));
        }

        async UniTask Signature(PlaybackContext playback, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await UniTask.Delay(
                TimeSpan.FromSeconds(_delaySignature),
                DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update,
                ct);

            UISoundPlayer.Instance?.PlayWriteSE(true);
            // Progress grows by unscaled frame time, so the fill takes about one second; it stops
            // early if _signature is destroyed.
            for (var progress = 0f; progress <= 1f && _signature; progress += Time.unscaledDeltaTime)
            {
                _signature.Report(progress);
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }

            if (!_signature)
                return;
            // The stamp runs as its own tracked task, so cancellation covers it while this method
            // goes on to the post-signature delay.
            StartPlaybackTask(playback, token => Animator.ConfirmationStampAnimator.Animate(
                _stamp, _stampTarget, token));
            await UniTask.Delay(
                TimeSpan.FromSeconds(_delayPostSignature),
                DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update,
                ct);

            // With the default values, the fade out starts about 8 s after the loop begins: 6 s
            // delay, about 1 s fill and 1 s wait.
            await Utility.ZalraliaTweenRunner.RunAsync(_canvasLandPurchaseUI, ct,
                () => _canvasLandPurchaseUI.DOFade(0f, _durationOpenCover));
        }

        /// <summary>
        /// State shared by all the tasks of one enable session.
        /// </summary>
        sealed class PlaybackContext
        {
            public readonly CancellationTokenSource TokenSource = new();
            public int ActiveTaskCount;
            public bool DisposeWhenIdle;
            public bool IsCanceling;
            public bool IsDisposed;
        }
    }
}
