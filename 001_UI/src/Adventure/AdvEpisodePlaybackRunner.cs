/*
 * Starts an ADV scenario for an office episode and undoes the office-side changes when it ends.
 * Play checks that the engine, context, presentation and scenario data are available, then hands
 * the Begin and Finish callbacks to JumpScenario. OfficeBgmPlaybackSession holds the state those
 * callbacks share. It suspends the office content and stops the office BGM when playback starts or
 * when the scenario issues its own BGM command, and Restore brings them back. Finish marks the
 * episode read only on successful completion, and it runs onFinished only if Restore succeeded and
 * the token is not cancelled.
 */
using System;
using System.Threading;
using Scene;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utage;

namespace Adventure
{
    /// <summary>
    /// ADV シナリオ再生の入口。既読更新とオフィス BGM の再生中/復帰処理を担当する。
    /// </summary>
    public static class AdvEpisodePlaybackRunner
    {
        public static bool Play(
            Engine.ZalraliaAdvEngineController advEngineController,
            OfficeAdvContext advContext,
            EpisodeManagement.EpisodeDefinition definition,
            OfficeAdvPresentation presentation,
            CancellationToken onFinishedLifetime,
            Action onFinished = null)
        {
            // A lifetime that is already cancelled means no finish callback is wanted, so playback
            // is not started at all.
            if (onFinishedLifetime.IsCancellationRequested)
            {
                return false;
            }

            if (!advEngineController || !presentation || advContext == null || definition == null)
            {
                Debug.LogWarning("ADV playback dependencies are not ready.");
                return false;
            }

            // The scenario lookup strips a leading '*' from the label, while JumpScenario below
            // receives the label unchanged.
            if (advEngineController.AdvEngine == null ||
                advEngineController.AdvEngine.DataManager.FindScenarioData(definition.ScenarioLabel?.TrimStart('*')) == null)
            {
                Debug.LogErrorFormat("{0} is not loaded or does not exist.", definition.ScenarioLabel);
                return false;
            }

            // The session is created before the jump so that it records the scene that is active
            // at call time; Restore compares against it.
            var session = new OfficeBgmPlaybackSession(advEngineController.AdvEngine, presentation);

            var started = false;
            var finalized = false;

            // Takes effect at most once, whichever of onComplete or onFailed fires first. If the
            // scenario never started, nothing is undone. A failure skips MarkRead but still
            // restores. onFinished is skipped when Restore returns false, such as after a scene
            // change, and also when the lifetime was cancelled in the meantime.
            void Finish(bool markRead)
            {
                if (finalized)
                {
                    return;
                }

                finalized = true;
                if (!started)
                {
                    return;
                }

                if (markRead)
                {
                    advContext.RuntimeService.MarkRead(definition.episodeId);
                }

                if (!session.Restore())
                {
                    return;
                }

                if (onFinishedLifetime.IsCancellationRequested)
                {
                    return;
                }

                onFinished?.Invoke();
            }

            void Begin()
            {
                started = true;
                session.Begin(definition.stopBgmOnPlayback);
            }

            advEngineController.JumpScenario(
                definition.ScenarioLabel,
                onStart: Begin,
                onBeginCommand: session.HandleBeginCommand,
                onComplete: () => Finish(true),
                onFailed: () => Finish(false));

            // True only if JumpScenario invoked onStart before returning. A start that happens
            // later still runs Begin, but this call reports false.
            return started;
        }

        /// <summary>
        /// Owns the office-side changes made for one playback. Begin and Restore each take effect
        /// once, and HandleBeginCommand acts only between them.
        /// </summary>
        private sealed class OfficeBgmPlaybackSession
        {
            private readonly AdvEngine _advEngine;
            private readonly OfficeAdvPresentation _presentation;
            /// <summary>
            /// Handle of the scene that was active when the session was created. Restore only
            /// resumes audio if this same scene is still active.
            /// </summary>
            private readonly int _playbackSceneHandle;
            private IDisposable _presentationLease;
            private Sounds.BGMManager _stoppedBgmManager;
            private bool _isStarted;
            private bool _isRestored;
            /// <summary>
            /// Set whenever StopOfficeBgm runs, so Restore only resumes office BGM that this
            /// session stopped.
            /// </summary>
            private bool _ownsOfficeBgmStop;
            private bool _hasPlayedUtageBgm;

            public OfficeBgmPlaybackSession(AdvEngine advEngine, OfficeAdvPresentation presentation)
            {
                _advEngine = advEngine;
                _presentation = presentation;
                _playbackSceneHandle = SceneManager.GetActiveScene().handle;
            }

            public void Begin(bool stopBgmOnPlayback)
            {
                if (_isStarted)
                {
                    return;
                }

                _isStarted = true;
                // Restore disposes this lease to bring the office content back.
                _presentationLease = _presentation.SuspendContent();
                if (stopBgmOnPlayback)
                {
                    StopOfficeBgm();
                }
            }

            /// <summary>
            /// Any Utage BGM command during playback stops the office BGM, even when
            /// stopBgmOnPlayback was false. It also records that the Utage music must be stopped on
            /// restore.
            /// </summary>
            public void HandleBeginCommand(AdvCommand command)
            {
                if (!_isStarted || _isRestored || !(command is AdvCommandBgm))
                {
                    return;
                }

                _hasPlayedUtageBgm = true;
                StopOfficeBgm();
            }

            /// <summary>
            /// Returns true only on the first call after Begin, and only when the scene is still
            /// the playback scene and no wipe is showing. The content lease is released even when
            /// the method then returns false.
            /// </summary>
            public bool Restore()
            {
                if (_isRestored)
                {
                    return false;
                }

                _isRestored = true;
                if (!_isStarted)
                {
                    return false;
                }

                // コンテンツは戻り画面のセットアップ前に戻し、存在しない部屋をちらつかせない。
                _presentationLease?.Dispose();
                _presentationLease = null;

                if (!CanReturnToPlaybackScene())
                {
                    return false;
                }

                // Stops the Utage BGM with a fade time of 0 before the office BGM is resumed.
                if (_hasPlayedUtageBgm && _advEngine && _advEngine.SoundManager)
                {
                    _advEngine.SoundManager.StopBgm(0f);
                }

                // Resuming is skipped if the office BGM is already playing again.
                if (_ownsOfficeBgmStop && _stoppedBgmManager && !_stoppedBgmManager.IsBGMPlaying())
                {
                    _stoppedBgmManager.ResumeCurrentSceneBGM();
                }

                return true;
            }

            /// <summary>
            /// The ownership flag is set even when no BGMManager instance exists. In that case
            /// _stoppedBgmManager stays null, and Restore resumes nothing.
            /// </summary>
            private void StopOfficeBgm()
            {
                _ownsOfficeBgmStop = true;
                var bgmManager = Sounds.BGMManager.Instance;
                if (!bgmManager)
                {
                    return;
                }

                _stoppedBgmManager = bgmManager;
                if (bgmManager.IsBGMPlaying())
                {
                    bgmManager.StopBGM();
                }
            }

            private bool CanReturnToPlaybackScene()
            {
                var scene = SceneManager.GetActiveScene();
                return scene.IsValid() &&
                       scene.isLoaded &&
                       scene.handle == _playbackSceneHandle &&
                       !ZalraliaSceneManager.IsWipeAppear;
            }
        }
    }
}
