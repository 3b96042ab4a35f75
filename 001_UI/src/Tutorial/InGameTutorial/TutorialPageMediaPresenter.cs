/*
 * Plays an Addressables video clip, looping and silent, inside a TutorialPageView. It falls back
 * to the page's still image when the request is cancelled, superseded or fails, or when playback
 * later errors. ShowVideoAsync loads the clip, prepares the player and waits for the first frame
 * before giving the player's texture to the view. A request counter and a linked cancellation
 * source are shared with StopAndShowImage: each stop bumps the counter and cancels the source, so
 * any request still waiting discards its result. The clip address is released by ShowVideoAsync if
 * the clip never reached the player, and otherwise by StopAndShowImage.
 */
#nullable enable
using System;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;
using Telemetry;

namespace Tutorial.InGameTutorial
{
    public sealed class TutorialPageMediaPresenter : MonoBehaviour
    {
        [SerializeField]
        VideoPlayer _videoPlayer = default!;
        CancellationTokenSource? _requestCts;
        TutorialPageView? _currentView;
        string? _currentAddress;
        /// <summary>
        /// Incremented by every ShowVideoAsync and every StopAndShowImage. A request compares its
        /// captured value against it to detect that something newer happened.
        /// </summary>
        int _requestVersion;
        /// <summary>
        /// TryCreate may give null, and every use is null-conditional.
        /// </summary>
        ErrorDiagnosticVideoObserver? _diagnostics;

        void Awake()
        {
            _diagnostics = ErrorDiagnosticVideoObserver.TryCreate(_videoPlayer, ErrorCode.TutorialVideoFailure);
            _videoPlayer.playOnAwake = false;
            _videoPlayer.isLooping = true;
            // APIOnly rendering leaves the output in VideoPlayer.texture, which ShowVideo later
            // hands to the view.
            _videoPlayer.renderMode = VideoRenderMode.APIOnly;
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
        }

        void OnDisable()
        {
            StopAndShowImage();
        }

        void OnDestroy()
        {
            StopAndShowImage();
            _diagnostics?.Dispose();
        }

        public async UniTask ShowVideoAsync(string address, TutorialPageView pageView, CancellationToken cancellationToken)
        {
            StopAndShowImage();
            pageView.HideMedia();

            // StopAndShowImage above already bumped the counter. With the counter at 4, the stop
            // makes it 5 and this request owns 6.
            var requestVersion = ++_requestVersion;
            _requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _requestCts.Token;
            var loaded = false;
            var assignedToPlayer = false;
            _diagnostics?.Begin(DiagnosticStage.Load);

            try
            {
                var clip = await AddressablesLoader.LoadAssetAsync<VideoClip>(address);
                loaded = true;
                token.ThrowIfCancellationRequested();

                // The version check backs up the token if a newer request or a stop happened
                // during the load. The clip is then released in finally, because it was never
                // assigned.
                if (requestVersion != _requestVersion)
                {
                    throw new OperationCanceledException(token);
                }

                // From here on the address is released by StopAndShowImage.
                _currentAddress = address;
                _currentView = pageView;
                assignedToPlayer = true;
                _videoPlayer.clip = clip;
                _diagnostics?.Observe(DiagnosticStage.Prepare);

                await PrepareAsync(token);
                await PlayUntilFirstFrameAsync(token);
                token.ThrowIfCancellationRequested();

                if (requestVersion != _requestVersion)
                {
                    throw new OperationCanceledException(token);
                }

                pageView.ShowVideo(_videoPlayer.texture);
                // Errors after the first frame go to OnPlaybackError, which StopAndShowImage
                // unsubscribes.
                _videoPlayer.errorReceived += OnPlaybackError;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A cancellation from the caller, with no newer request, still falls back to the image.
                if (requestVersion == _requestVersion)
                {
                    StopAndShowImage();
                    pageView.ShowImage();
                }
            }
            catch (Exception exception)
            {
                // A failure in a request that is still current logs a warning and reverts to the
                // image. A superseded request leaves the newer state alone.
                if (requestVersion == _requestVersion)
                {
                    Debug.LogWarning($"{nameof(TutorialPageMediaPresenter)}: 動画を再生できないため画像を表示します。 Address={address}, Error={exception.Message}", this);
                    StopAndShowImage();
                    pageView.ShowImage();
                }
            }
            finally
            {
                if (loaded && !assignedToPlayer)
                {
                    AddressablesLoader.Release(address);
                }
            }
        }

        /// <summary>
        /// Also reached from OnDisable, OnDestroy and playback errors. Fields are nulled as they
        /// are released, so a repeated call finds nothing left to cancel or release.
        /// </summary>
        public void StopAndShowImage()
        {
            _diagnostics?.Stop();
            _requestVersion++;
            _requestCts?.Cancel();
            _requestCts?.Dispose();
            _requestCts = null;

            // Unity null check, since this also runs during destruction.
            if (_videoPlayer)
            {
                _videoPlayer.errorReceived -= OnPlaybackError;
                _videoPlayer.sendFrameReadyEvents = false;
                _videoPlayer.Stop();
                _videoPlayer.clip = null;
            }

            if (_currentView)
            {
                _currentView.ShowImage();
            }

            _currentView = null;
            if (!string.IsNullOrWhiteSpace(_currentAddress))
            {
                AddressablesLoader.Release(_currentAddress);
                _currentAddress = null;
            }
        }

        async UniTask PrepareAsync(CancellationToken cancellationToken)
        {
            var completionSource = new UniTaskCompletionSource();

            void OnPrepared(VideoPlayer source) => completionSource.TrySetResult();
            void OnError(VideoPlayer source, string message) => completionSource.TrySetException(new InvalidOperationException(message));

            _videoPlayer.prepareCompleted += OnPrepared;
            _videoPlayer.errorReceived += OnError;

            try
            {
                _videoPlayer.Prepare();
                // AttachExternalCancellation ends the wait on cancellation even if the player
                // never signals. The handlers are removed in finally either way.
                await completionSource.Task.AttachExternalCancellation(cancellationToken);
            }
            finally
            {
                _videoPlayer.prepareCompleted -= OnPrepared;
                _videoPlayer.errorReceived -= OnError;
            }
        }

        async UniTask PlayUntilFirstFrameAsync(CancellationToken cancellationToken)
        {
            var completionSource = new UniTaskCompletionSource();

            void OnFrameReady(VideoPlayer source, long frameIndex) => completionSource.TrySetResult();
            void OnError(VideoPlayer source, string message) => completionSource.TrySetException(new InvalidOperationException(message));

            _videoPlayer.frameReady += OnFrameReady;
            _videoPlayer.errorReceived += OnError;
            // Frame events are on only for this wait, so the view receives a texture that already
            // holds a frame.
            _videoPlayer.sendFrameReadyEvents = true;

            try
            {
                _videoPlayer.Play();
                await completionSource.Task.AttachExternalCancellation(cancellationToken);
            }
            finally
            {
                _videoPlayer.sendFrameReadyEvents = false;
                _videoPlayer.frameReady -= OnFrameReady;
                _videoPlayer.errorReceived -= OnError;
            }
        }

        void OnPlaybackError(VideoPlayer source, string message)
        {
            Debug.LogWarning($"{nameof(TutorialPageMediaPresenter)}: 動画再生中にエラーが発生したため画像へ戻します。 Address={_currentAddress}, Error={message}", this);
            StopAndShowImage();
        }
    }
}
