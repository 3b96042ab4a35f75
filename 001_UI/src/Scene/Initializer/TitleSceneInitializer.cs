/*
 * Prepares the title scene: it loads localization, settings and the quit voices, wires the start,
 * credits, exit and feedback controls, shows the build-type label and plays a voice, and after the
 * wipe shows the required startup windows before signalling telemetry. Quitting is guarded so it
 * runs once: it plays a random quit voice, flushes run telemetry within a 2-second budget while a
 * delay of the same length runs, and quits when both have ended. The feedback panel is shown and
 * hidden through its CanvasGroup and holds a cancel-input registration only while open.
 */
using System;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using Scene.TitleScene;
using Sounds;
using Telemetry;
using TMPro;
using UI.Interaction;
using UI.Settings;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.Localization;

namespace Scene.Initializer
{
    public class TitleSceneInitializer : ZalraliaSceneInitializerBase
    {
        /// <summary>
        /// Used both as the telemetry flush budget and as the length of the quit delay: a 500 ms
        /// flush still quits at about 2 s, and a 2.5 s flush quits at about 2.5 s.
        /// </summary>
        internal const int ApplicationQuitDurationMilliseconds = 2000;
        /// <summary>
        /// Preloaded during scene setup so any id picked at random on quit has already loaded.
        /// </summary>
        internal static readonly string[] ApplicationQuitVoiceIds = { "lazy052", "lazy055", "lazy057", "lazy065" };

        [SerializeField] private TitleGameStartButton _titleGameStartButton;
        [SerializeField] private UISoundPlayer _uiSoundPlayer;
        [SerializeField] private Button _exitGameButton;
        [SerializeField] private Button _feedbackButton;
        [SerializeField] private CanvasGroup _feedbackUI;
        [SerializeField] private Button _buttonCloseFeedback;
        [SerializeField] private TextMeshProUGUI _textExhibit;
        [SerializeField] private TextMeshProUGUI _textDemo;
        [SerializeField] private TextMeshProUGUI _textVersion;
        [SerializeField] private CreditsViewUIController _creditsViewUIController;
        [SerializeField] private SettingsView _settingsView;
        [SerializeField] private Transform _startupWindowParent;
        [SerializeField] private UIInputView _startupInputView;
        /// <summary>
        /// The current cancel-input registration for the feedback panel, null while it is closed.
        /// </summary>
        private IDisposable _feedbackCancelTarget;
        /// <summary>
        /// Set on the first quit request so further clicks do nothing.
        /// </summary>
        private bool _isApplicationQuitPending;

        protected override async UniTask DoAfterWipeAsync(CancellationToken ct)
        {
            await TitleStartupWindowPresenter.ShowRequiredWindowsAsync(
                _startupInputView.GenerationOwner, _startupWindowParent, ct);
            // Requested only after the startup windows finish; if that await throws, it is not
            // requested.
            ErrorTelemetryUploader.RequestTitleStableWake();
        }

        protected override async UniTask SceneInitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Localization finishes before the settings view and voice preload start.
            await LocalizationInitializer.InitializeAsync(ct);
            await _settingsView.InitializeAsync(ct);
            await ZalraliaSceneManager.PreloadVoicesAsync(ct, ApplicationQuitVoiceIds);

            // The exit, feedback and close buttons may be unassigned; the start button and credits
            // controller are used without null checks.
            _exitGameButton?.onClick.AddListener(QuitGame);
            _titleGameStartButton.Initialize();
            _creditsViewUIController.Initialize();
            //Feedback系
            _feedbackButton?.onClick.AddListener(() => { EnableFeedbackUI(true); });
            _buttonCloseFeedback?.onClick.AddListener(() => { EnableFeedbackUI(false); });
            // Starts with the panel hidden and no cancel registration.
            EnableFeedbackUI(false);
            //Cursorを表示する
            Cursor.visible = true;

            _textVersion.text = BuildDefinition.GetCurrentVersion();
            //Exhibit表記するかどうか
            switch (BuildDefinition.CurrentBuild)
            {
                case BuildDefinition.BuildType.Common:
                    _textExhibit.gameObject.SetActive(false);
                    _textDemo.gameObject.SetActive(false);
                    break;
                case BuildDefinition.BuildType.Exhibition:
                    _textExhibit.gameObject.SetActive(true);
                    _textDemo.gameObject.SetActive(false);
                    break;
                case BuildDefinition.BuildType.Playtest:
                case BuildDefinition.BuildType.Demo:
                    _textExhibit.gameObject.SetActive(false);
                    _textDemo.gameObject.SetActive(true);
                    break;
                default:
                    // An unlisted build type throws after the buttons are wired, before the voice
                    // plays.
                    throw new ArgumentOutOfRangeException();
            }
            ZalraliaSceneManager.PlayVoice("lazy001");
        }

        private void QuitGame()
        {
            if (_isApplicationQuitPending) return;
            _isApplicationQuitPending = true;
            if (_exitGameButton != null)
            {
                _exitGameButton.interactable = false;
            }
            ZalraliaSceneManager.PlayVoiceRandom(ApplicationQuitVoiceIds);
            // The token is tied to this object's destruction, so leaving the scene cancels the
            // pending quit.
            QuitGameAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTask QuitGameAsync(CancellationToken cancellationToken)
        {
            var budget = TimeSpan.FromMilliseconds(ApplicationQuitDurationMilliseconds);
            // Started before the flush so the two overlap; unscaled time keeps it running if the
            // time scale is 0.
            var presentationDelay = UniTask.Delay(
                budget, DelayType.UnscaledDeltaTime, PlayerLoopTiming.Update, cancellationToken);
            try
            {
                await RunTelemetryRuntime.FlushBeforeApplicationQuitAsync(
                    budget, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Run telemetry flush failed during title exit. Type="
                    + exception.GetType().Name);
            }
            try
            {
                await presentationDelay;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Unity null check after the awaits, so a destroyed initializer does not quit.
            if (!this) return;
            Application.Quit();
        }

        private void EnableFeedbackUI(bool isEnable)
        {
            if (_feedbackUI == null) return;
            // Hidden means not interactable, not catching raycasts and fully transparent.
            _feedbackUI.interactable = isEnable;
            _feedbackUI.blocksRaycasts = isEnable;
            _feedbackUI.alpha = isEnable ? 1f : 0f;
            // The old registration is disposed first, so calling with true twice leaves only one
            // registration.
            _feedbackCancelTarget?.Dispose();
            _feedbackCancelTarget = isEnable
                ? PlayerActionMap.Instance.CancelInput.Register(_feedbackUI.transform, IsFeedbackUIVisible,
                    () => EnableFeedbackUI(false), CancelTargetLayer.Window)
                : null;
        }

        private bool IsFeedbackUIVisible()
        {
            // Open only while both visible and catching raycasts, which EnableFeedbackUI(true)
            // always sets together.
            return _feedbackUI != null && _feedbackUI.alpha > 0f && _feedbackUI.blocksRaycasts;
        }

        private void OnDestroy()
        {
            // Frees the registration if the scene ends while the panel is open.
            _feedbackCancelTarget?.Dispose();
        }
    }
}
