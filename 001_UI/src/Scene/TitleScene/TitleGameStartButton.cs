/*
 * Starts a new game from the title button. Each press bumps a generation counter and disables the
 * button. The async path may recover a pending run record and reset progress, then loads either
 * the tutorial setup or the office scene. After awaiting, work goes on only if the component still
 * exists, the request is pending and its generation is current, so continuations from a reloaded
 * or destroyed title scene do nothing. A failure re-enables the button for the current request and
 * rethrows.
 */
using BaseSystem;
using System;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using Utility.SaveData;

namespace Scene.TitleScene
{
    public class TitleGameStartButton : MonoBehaviour
    {
        [SerializeField] private Button _startButton;
        [SerializeField] private GameObject _loadingUI;
        [SerializeField] private Slider _slider;
        [SerializeField] private TMPro.TextMeshProUGUI _textMeshProUGUI;
        private bool _isGameStartPending;
        private int _gameStartGeneration;

        public void Initialize()
        {
            // A prior TitleScene instance may be reloaded. A stale continuation must
            // never unlock the restored start button.
            _gameStartGeneration++;
            _isGameStartPending = false;
            _startButton.interactable = false;
            _startButton.interactable = true;

            // Removing the listener before adding it keeps repeated Initialize calls from
            // registering ChangeScene twice.
            _startButton.onClick.RemoveListener(ChangeScene);
            _startButton.onClick.AddListener(ChangeScene);
        }

        private void ChangeScene()
        {
            // Presses are ignored while a start is in flight. After a successful load request the
            // flag stays set and the button stays disabled.
            if (_isGameStartPending)
            {
                return;
            }

            _isGameStartPending = true;
            _startButton.interactable = false;
            var generation = ++_gameStartGeneration;
#pragma warning disable CS4014
            ChangeSceneAsync(generation, this.GetCancellationTokenOnDestroy()).Forget();
#pragma warning restore CS4014
        }

        private async UniTask ChangeSceneAsync(int generation, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var buildType = BuildDefinition.CurrentBuild;
                // Reset progress only while this start request is still current
                // and no InGame scene manager already exists.
                if (BuildContentPolicy.ShouldResetProgressOnGameStart(buildType))
                {
                    await RunHistory.RunRecordingRuntime
                        .RecoverPendingRunBeforeProgressResetAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked after the await, because Initialize or OnDestroy may have bumped the
                    // generation in the meantime.
                    if (!IsCurrentGameStart(generation))
                    {
                        return;
                    }
                    if (GameState.GameStateManager.Instance)
                    {
                        // The reset is refused if a GameStateManager instance already exists; the
                        // exception reaches the catch below, which re-enables the button.
                        throw new InvalidOperationException(
                            "An InGame session started while Exhibition Progress reset was pending.");
                    }
                    ZalraliaSaveDataAccessor.ResetProgressData();
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentGameStart(generation))
                {
                    return;
                }

                var startsTutorial = ShouldStartTutorial(
                    buildType,
                    ZalraliaSaveDataAccessor.GetIsTutorialEnd());
                if (startsTutorial)
                {
                    ZalraliaSceneManager.LoadInGameTutorialSetup();
                    return;
                }

                ZalraliaSceneManager.LoadOffice();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch
            {
                // Only non-cancellation failures get here. Cancellation on destroy is swallowed
                // above, and the button is left disabled.
                RestoreGameStartAvailability(generation);
                throw;
            }
        }

        /// <summary>
        /// `this` uses Unity's destroyed-object check, so a destroyed component never counts as
        /// current.
        /// </summary>
        private bool IsCurrentGameStart(int generation)
            => this && _isGameStartPending && generation == _gameStartGeneration;

        private void RestoreGameStartAvailability(int generation)
        {
            if (!IsCurrentGameStart(generation))
            {
                return;
            }

            _isGameStartPending = false;
            if (_startButton)
            {
                _startButton.interactable = true;
            }
        }

        /// <summary>
        /// Exhibition builds always start the tutorial; other builds start it only while it is not
        /// completed. For example, a non-Exhibition build with the tutorial completed returns false
        /// and loads the office.
        /// </summary>
        internal static bool ShouldStartTutorial(
            BaseSystem.BuildDefinition.BuildType buildType,
            bool isTutorialCompleted)
            => buildType == BaseSystem.BuildDefinition.BuildType.Exhibition ||
               !isTutorialCompleted;

        private void OnDestroy()
        {
            // Bumping the generation turns any running continuation stale.
            _gameStartGeneration++;
            if (_startButton)
            {
                _startButton.onClick.RemoveListener(ChangeScene);
            }
        }
    }
}
