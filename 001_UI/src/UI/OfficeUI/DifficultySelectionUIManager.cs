/*
 * Runs the difficulty selection panel: it fades in and out, starts the game, and closes on
 * request. Initialize must run first. It fills in any missing serialized references by searching
 * the children, wires the start and close buttons, and hides the panel. EnableUI fades the
 * CanvasGroup and registers the panel with the cancel router only while it is visible;
 * _isTransitioning drops overlapping fades, and _visibilityVersion discards the follow-up of a
 * fade that something newer has overtaken. The start button locks every control through
 * _isGameStarting. It then plays the click sound and a confirm voice, and loads the game scene
 * once both finish.
 */
using System;
using Animator;
using Cysharp.Threading.Tasks;
using GameState;
using Input;
using R3;
using Scene.TitleScene;
using Scene;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;
using Utility;
using System.Threading;
using System.Linq;

namespace UI.OfficeUI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class DifficultySelectionUIManager : MonoBehaviour,
        IOfficeCancelSubActionTarget
    {
        [SerializeField] private DifficultySetter _difficultySetter;
        [SerializeField] private Button _gameStartButton;
        [SerializeField] private AudioSource _onClickSound;
        [SerializeField] private AudioSource _snapSound;
        [SerializeField] private Button[] _closeButtons;

        /// <summary>
        /// One id from this set is picked at random each time the player confirms a start.
        /// </summary>
        private static readonly string[] GameStartConfirmVoiceIds =
        {
            "lazy011",
            "lazy012",
            "lazy013"
        };

        private CanvasGroup _canvasGroup;
        private bool _isGameStarting;
        private bool _isTransitioning;
        /// <summary>
        /// Bumped at the start of each EnableUI call and in OnDisable. A fade that finds a
        /// different value when it completes skips its follow-up work.
        /// </summary>
        private int _visibilityVersion;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private Action _onGameStartRequested;

        public void Initialize(GameMode mode,
            OfficeCancelSubActionRouter cancelSubActionRouter,
            Action onGameStartRequested = null,
            GameRule.SpecialMission.MissionType specialMissionType =
                GameRule.SpecialMission.MissionType.Undefined)
        {
            // EnableUI reads _canvasGroup without a null check, so this method must run before any
            // EnableUI call.
            _canvasGroup = GetComponent<CanvasGroup>();
            _cancelSubActionRouter = cancelSubActionRouter;
            ResolveReferences();
            _onGameStartRequested = onGameStartRequested;
            _isGameStarting = false;
            // The setter is initialized before SetInteractable so that the hover state set next
            // applies to an initialized setter.
            _difficultySetter?.Initialize(mode, specialMissionType);
            SetInteractable(true);

            if (_gameStartButton)
            {
                _gameStartButton.onClick.AddListener(() =>
                {
                    // Guards against a double click during the await in OnClick: only the first
                    // click commits a selection and loads the scene.
                    if (_isGameStarting) return;
                    _isGameStarting = true;
                    SetInteractable(false);
                    // The selection is committed before the callback and before the scene load, so
                    // both see the final difficulty.
                    _difficultySetter?.CommitSelection();
                    _onGameStartRequested?.Invoke();
                    OnClick(mode).Forget();
                });
            }

            foreach (var button in _closeButtons)
            {
                if (button)
                {
                    button.onClick.AddListener(() =>
                    {
                        RequestClose();
                    });
                }
            }

            // The panel starts hidden; EnableUI(true) shows it later.
            gameObject.SetActive(false);
        }

        private async UniTask OnClick(GameMode gameMode)
        {
            var token = this.GetCancellationTokenOnDestroy();
            _onClickSound?.Play();
            // Waits for the full clip length so the click sound is not cut off by the scene load.
            // The delay ignores time scale, so a paused game (timeScale 0) still proceeds.
            var clickDuration = _onClickSound && _onClickSound.clip != null
                ? UniTask.Delay(TimeSpan.FromSeconds(_onClickSound.clip.length),
                    ignoreTimeScale: true, cancellationToken: token)
                : UniTask.CompletedTask;
            var confirmVoice = ZalraliaSceneManager.PlayVoiceRandomAndWaitAsync(
                token,
                GameStartConfirmVoiceIds);
            // The scene loads only after the longer of the two waits. For a 0.3 s click and a 1.8
            // s voice, the load starts after about 1.8 s.
            await UniTask.WhenAll(clickDuration, confirmVoice);
            ZalraliaSceneManager.LoadInGame(gameMode,
                _difficultySetter ? _difficultySetter.ToSetDifficulty : Difficulty.NewCustomer);
        }

        public void SetSpecialMission(GameRule.SpecialMission.MissionType missionType)
        {
            _difficultySetter?.SetSpecialMission(missionType);
        }

        public async UniTask EnableUI(bool isEnable, CancellationToken ct)
        {
            // A call made while another fade runs is silently dropped rather than queued, so a
            // close request during a fade-in has no effect.
            if (_isTransitioning) return;
            ct.ThrowIfCancellationRequested();
            _isTransitioning = true;
            var visibilityVersion = ++_visibilityVersion;

            if (isEnable)
            {
                // The panel registers for cancel input and becomes active before the fade, so it
                // can be seen and dismissed as soon as it appears.
                _cancelSubActionRouter?.SetActive(this, true);
                _canvasGroup.gameObject.SetActive(true);
                SetInteractable(!_isGameStarting);
                // Unlock hover stays off during the fade-in and is turned on only after the fade
                // completes and the version check passes.
                if (_difficultySetter)
                    _difficultySetter.SetUnlockHoverAvailable(false);
            }
            else
            {
                SetInteractable(false);
            }
            
            try
            {
                Func<Tween> sequence = () => (isEnable
                    ? DOTween.Sequence()
                        .Append(UIAnimator.FadeIn(_canvasGroup, 0f, 1f))
                    : DOTween.Sequence()
                        .Append(UIAnimator.FadeOut(_canvasGroup, 1f, 0f)))
                    .SetUpdate(true);
                await ZalraliaTweenRunner.RunAsync(_canvasGroup, ct, sequence);
                ct.ThrowIfCancellationRequested();

                // The check `!this` covers destruction during the await. The version check covers
                // an OnDisable or a newer call in the meantime. For example, a fade-in takes
                // version 3, a disable bumps the counter to 4, and the fade-in then returns
                // without re-enabling hover.
                if (!this || visibilityVersion != _visibilityVersion)
                {
                    return;
                }

                if (isEnable && _difficultySetter)
                {
                    _difficultySetter.SetUnlockHoverAvailable(!_isGameStarting);
                }

                if (!isEnable)
                {
                    // blocksRaycasts is cleared explicitly because SetInteractable(false) keeps it
                    // true while the object is still active.
                    _canvasGroup.blocksRaycasts = false;
                    _canvasGroup.gameObject.SetActive(false);
                    _cancelSubActionRouter?.SetActive(this, false);
                }
            }
            catch (OperationCanceledException)
            {
                if (_difficultySetter)
                {
                    _difficultySetter.SetUnlockHoverAvailable(false);
                }
                // A cancelled fade-in withdraws the cancel registration it made, so the router
                // does not point at a panel that never finished opening.
                if (isEnable)
                {
                    _cancelSubActionRouter?.SetActive(this, false);
                }
            }
            finally
            {
                // The Unity null check avoids writing to a destroyed component.
                if (this) _isTransitioning = false;
            }
        }

        private void RequestClose()
        {
            // Ignored while the game is starting or a fade is running, which keeps a close from
            // racing the scene load or an opening fade.
            if (_isGameStarting || _isTransitioning)
            {
                return;
            }

            EnableUI(false, this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            RequestClose();
        }

        private void OnDisable()
        {
            // Invalidates any pending fade, so its completion code does not act on a disabled
            // panel.
            _visibilityVersion++;
            if (_difficultySetter)
            {
                _difficultySetter.SetUnlockHoverAvailable(false);
            }
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void SetInteractable(bool interactable)
        {
            if (_difficultySetter)
                _difficultySetter.SetUnlockHoverAvailable(interactable);

            if (_canvasGroup != null)
            {
                _canvasGroup.interactable = interactable;
                // Raycasts stay blocked whenever the object is active, even when it is not
                // interactable. This swallows clicks behind the panel during a fade-out.
                _canvasGroup.blocksRaycasts = gameObject.activeSelf || interactable;
            }
            if (_gameStartButton)
                _gameStartButton.interactable = interactable;
            foreach (var button in _closeButtons)
            {
                if (button)
                {
                    button.interactable = interactable;
                }
            }
        }

        private void ResolveReferences()
        {
            if (!_difficultySetter)
            {
                // The search includes inactive children, because the panel is usually inactive
                // while it is being set up.
                _difficultySetter = GetComponentInChildren<DifficultySetter>(true);
            }

            var buttons = GetComponentsInChildren<Button>(true);
            if (!_gameStartButton)
            {
                _gameStartButton = buttons.FirstOrDefault(button => button.name == "ButtonStart");
            }

            // The serialized close list is replaced only when it is missing, empty, or made up
            // entirely of destroyed references.
            if (_closeButtons == null || _closeButtons.Length == 0 ||
                _closeButtons.All(button => !button))
            {
                _closeButtons = buttons.Where(button =>
                {
                    string name = button.name;
                    return name == "ButtonFullscreenBG" ||
                           name == "ButtonFullscreenBG Variant" ||
                           name == "ButtonArrowHeader" ||
                           name == "ButtonBack";
                })
                .ToArray();
            }

            // The first child AudioSource becomes the click sound and the second becomes the snap
            // sound. A field that is already assigned is kept.
            if (!_onClickSound || !_snapSound)
            {
                var sources = GetComponentsInChildren<AudioSource>(true);
                _onClickSound = _onClickSound ? _onClickSound : sources.FirstOrDefault();
                _snapSound = _snapSound ? _snapSound : sources.Skip(1).FirstOrDefault();
            }
        }
    }
}
