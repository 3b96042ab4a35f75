/*
 * Shows a timed dialogue panel with a face icon and text. Initialize must run first, after
 * GameStateManager exists; it resets the panel and subscribes to InGameDialogueService.Requested
 * for the scene's lifetime. Each show, whether from a request or a direct Show call, cancels any
 * running playback and starts a new one. That playback fills the frame in, waits the display time,
 * drains the frame and hides the root. The token source of the running playback is shared state,
 * linked to the GameStateManager's destroy token, so scene teardown and a newer show both stop it.
 */
using System;
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using R3;
using Sounds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UtageExtensions;
using Utility;

namespace UI.InGameDialogue
{
    /// <summary>
    /// ゲーム中会話パネルの表示を管理する。
    ///
    /// UtageライブラリをCanvasへ格納しない。
    /// Utageケースから直接呼び出され、<see cref="InGameDialogueController"/>を
    /// シーンコンポーネントとして解決する前提。
    /// 
    /// 初期化前の呼び出しを防ぐため_isInitializedでフラグ管理をしている。
    /// </summary>
    public sealed class InGameDialogueController : MonoBehaviour
    {
        /// <summary>
        /// Length of each frame fill tween; a playback spends this twice plus the display time, so
        /// the default 7 s show lasts about 8 s.
        /// </summary>
        private const float AnimationSeconds = 0.5f;

        [SerializeField] private GameObject _dialogueRoot;
        [SerializeField] private Image _imageFrameDialogue;
        [SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _tmpDialogue;
        [SerializeField] private FaceIconCatalog _faceIconCatalog;

        /// <summary>
        /// Token source of the playback in progress, or null when none; replaced by each
        /// StartPlayback and cleared only by the run that owns it.
        /// </summary>
        private System.Threading.CancellationTokenSource _playbackCts;
        private System.Threading.CancellationToken _sceneLifetimeToken;
        private bool _isInitialized;

        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            GameStateManager gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                throw new InvalidOperationException("GameStateManager must be initialized before InGameDialogueController.");
            }

            // The token is taken before the dependency check, but _isInitialized is set only after
            // every check passes, so a throwing call leaves the controller uninitialized and can
            // be retried.
            System.Threading.CancellationToken sceneLifetimeToken = gameStateManager.GetCancellationTokenOnDestroy();

            if (!_dialogueRoot || !_imageFrameDialogue || !_icon || !_tmpDialogue || !_faceIconCatalog)
            {
                throw new InvalidOperationException("InGameDialogueController dependencies are not assigned.");
            }

            _sceneLifetimeToken = sceneLifetimeToken;
            _isInitialized = true;
            _imageFrameDialogue.fillAmount = 0f;
            _icon.sprite = null;
            _icon.enabled = false;
            _tmpDialogue.text = string.Empty;
            _dialogueRoot.SetActive(false);
            // The subscription is disposed when the GameStateManager's destroy token is cancelled;
            // each emitted value is routed to the Show overload matching its type.
            InGameDialogueService.Requested
                .Subscribe(Show)
                .AddTo(sceneLifetimeToken);
        }

        public bool SetUtageIcon(string utageIconName)
        {
            EnsureInitialized();
            return FaceIconImagePresenter.Set(_icon, _faceIconCatalog, utageIconName);
        }

        public void SetDialogueText(string text)
        {
            EnsureInitialized();
            _tmpDialogue.text = text ?? string.Empty;
        }

        /// <summary>
        /// 会話パネルを開き、一定時間後に閉じる。
        /// </summary>
        public void Show(float displaySeconds = 7f)
        {
            EnsureInitialized();

            if (displaySeconds <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(displaySeconds), displaySeconds, "Display time must be positive.");
            }

            StartPlayback(displaySeconds);
        }

        private void Show(InGameDialogueRequest request)
        {
            SetUtageIcon(request.UtageIconName);
            SetDialogueText(request.Text);
            StartPlayback(request.DisplaySeconds);
        }

        private void StartPlayback(float displaySeconds)
        {
            // Cancelling the previous run stops its waits and skips its hide step, so this call
            // takes over the panel.
            _playbackCts?.Cancel();
            _dialogueRoot.SetActive(true);
            UISoundPlayer.Instance?.PlaySwishLowSE();

            // Linked to the scene token so destroying the GameStateManager also cancels this
            // playback.
            var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_sceneLifetimeToken);
            _playbackCts = cts;
            PlayAsync(displaySeconds, cts).Forget();
        }

        private async UniTaskVoid PlayAsync(float displaySeconds, System.Threading.CancellationTokenSource cts)
        {
            try
            {
                System.Threading.CancellationToken ct = cts.Token;
                _imageFrameDialogue.fillAmount = 0f;
                await AnimateFrameAsync(1f, ct);
                await WaitForDisplayDurationAsync(displaySeconds, ct);
                await AnimateFrameAsync(0f, ct);

                // A cancelled run must not hide the root, which a newer playback may already have
                // reopened.
                if (!ct.IsCancellationRequested)
                {
                    _dialogueRoot.SetActive(false);
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // 再表示またはシーン破棄による中断。
            }
            finally
            {
                // By now a newer StartPlayback may have stored its own source; only the owning run
                // clears the field, so the newer one can still be cancelled later.
                if (ReferenceEquals(_playbackCts, cts))
                {
                    _playbackCts = null;
                }

                cts.Dispose();
            }
        }

        private UniTask AnimateFrameAsync(float targetFillAmount, System.Threading.CancellationToken ct)
        {
            // SetUpdate(true) runs the tween on unscaled time, so a zero Time.timeScale does not
            // freeze the frame animation.
            return Utility.ZalraliaTweenRunner.RunAsync(
                _imageFrameDialogue,
                ct,
                () => _imageFrameDialogue
                    .DOFillAmount(targetFillAmount, AnimationSeconds)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true));
        }

        private static async UniTask WaitForDisplayDurationAsync(float displaySeconds, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            float elapsed = 0f;

            while (elapsed < displaySeconds)
            {
                // DOTween's unscaled update mode can pass a zero delta while the
                // Utage point-of-view message remains blocking. Advance the
                // display duration from real time instead of relying on that
                // update callback.
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
                // Elapsed time is clamped to displaySeconds; with a 7 s display and 0.016 s frames
                // the loop ends after about 438 frames, and frames with zero delta add nothing.
                elapsed = Mathf.Min(displaySeconds, elapsed + GetReadableDeltaTime());
            }
        }

        private static float GetReadableDeltaTime()
        {
            // Uses the GameStateManager's pause-aware delta when one exists and Unity's unscaled
            // delta otherwise.
            GameStateManager gameStateManager = GameStateManager.Instance;
            return gameStateManager
                ? gameStateManager.GetPauseAwareUnscaledDeltaTime()
                : Time.unscaledDeltaTime;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("InGameDialogueController is not initialized.");
            }
        }

        private void OnDestroy()
        {
            // Stops a running playback when this component is destroyed even if the scene token is
            // still alive.
            _playbackCts?.Cancel();
        }
    }
}
