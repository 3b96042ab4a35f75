/*
 * Plays one Utage ADV scenario at a time behind a callback-based API and undoes its side effects
 * afterwards. JumpScenario validates the label and refuses to start while another scenario is
 * playing. BeginPlayback then assigns a playback id and CancellationTokenSource, snapshots and
 * resets the Bgm/Ambience/Se/Voice group volumes, shows the default background and starts meeting
 * input. RunScenarioAsync waits for the scenario to begin and end, and reports completion or
 * failure. CleanupPlayback, keyed by playback id, reverses all of that exactly once, whether the
 * run ends normally, pauses, throws, or the component is disabled or destroyed. Awake builds the
 * default background and routes the engine to configured input; locale changes keep the Utage
 * language in sync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.Interaction;
using Utage;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Adventure.Engine
{
    
    public partial class ZalraliaAdvEngineController : MonoBehaviour
    {
        /// <summary>
        /// Saved volume state of one sound group, taken before playback forces the group to full
        /// volume. Restore puts it back afterwards.
        /// </summary>
        private readonly struct SoundGroupVolumeSnapshot
        {
            private readonly string _groupName;
            private readonly SoundGroup _group;
            private readonly SoundManagerSystem _soundSystem;
            private readonly bool _wasInitialized;
            private readonly float _masterVolume;
            private readonly float _groupVolume;
            private readonly float _currentGroupVolume;
            private readonly float _groupVolumeFadeTime;

            public SoundGroupVolumeSnapshot(
                string groupName,
                SoundGroup group,
                SoundManagerSystem soundSystem,
                bool wasInitialized,
                float masterVolume,
                float groupVolume,
                float currentGroupVolume,
                float groupVolumeFadeTime)
            {
                _groupName = groupName;
                _group = group;
                _soundSystem = soundSystem;
                _wasInitialized = wasInitialized;
                _masterVolume = masterVolume;
                _groupVolume = groupVolume;
                _currentGroupVolume = currentGroupVolume;
                _groupVolumeFadeTime = groupVolumeFadeTime;
            }

            /// <summary>
            /// Restores the group's volumes with the fade time set to zero so the change is
            /// immediate, then puts the saved fade time back even if a step throws. For example, a
            /// group saved with GroupVolume 0.5, CurrentGroupVolume 0.3 and fade 2 gets back 0.5
            /// and 0.3 (if registered) and fade 2.
            /// </summary>
            public void Restore()
            {
                if (!_group)
                    return;

                _group.GroupVolumeFadeTime = 0f;
                try
                {
                    _group.GroupVolume = _groupVolume;

                    // A group counts as registered when the sound system returns this same
                    // instance for its name.
                    bool registered = _soundSystem?.GetGroup(_groupName) == _group;
                    // An unregistered group whose master volume has changed is restored through
                    // the sound system, which may register it, so registration is checked again.
                    // When they already match, nothing is done.
                    if (!registered && !Mathf.Approximately(_group.MasterVolume, _masterVolume))
                    {
                        _soundSystem?.SetMasterVolume(_groupName, _masterVolume);
                        registered = _soundSystem?.GetGroup(_groupName) == _group;
                    }
                    else if (registered)
                    {
                        _group.MasterVolume = _masterVolume;
                    }

                    if (registered)
                    {
                        // A group that was unregistered at capture time has no meaningful saved
                        // current volume, so its group volume is used instead.
                        _group.CurrentGroupVolume = _wasInitialized ? _currentGroupVolume : _groupVolume;
                    }
                }
                finally
                {
                    if (_group)
                        _group.GroupVolumeFadeTime = _groupVolumeFadeTime;
                }
            }
        }

        private const string DefaultBackgroundResourcePath = "Adventure/DefaultAdvBackground";
        private const string SpriteCameraName = "SpriteCamera";
        /// <summary>
        /// Groups set to full volume for the length of a playback and restored afterwards; a name
        /// with no matching child group is skipped.
        /// </summary>
        private static readonly string[] TRANSIENT_SOUND_GROUP_NAMES = { "Bgm", "Ambience", "Se", "Voice" };
        [SerializeField] protected AdvEngine advEngine;

        public AdvEngine AdvEngine
        {
            get { return advEngine; }
        }

        public bool IsPlaying { get; private set; }

        private GameObject defaultBackground;
        [SerializeField] private UIInputView _backlogInputView;
        [SerializeField] private EventTrigger _legacyMessageInputTrigger;
        private MeetingInputAdapter _meetingInput;
        /// <summary>
        /// Set after the first successful Initialize so the adapter is wired only once; later
        /// playbacks only call BeginPlayback.
        /// </summary>
        private bool _meetingInputInitialized;
        private CancellationTokenSource _playbackCts;
        /// <summary>
        /// Increasing counter used to issue playback ids; zero is skipped because it means no
        /// playback.
        /// </summary>
        private int _playbackSequence;
        /// <summary>
        /// Id of the playback that currently owns the shared state, or zero. CleanupPlayback acts
        /// only for this id.
        /// </summary>
        private int _activePlaybackId;
        private SoundGroupVolumeSnapshot[] _soundGroupVolumeSnapshots = Array.Empty<SoundGroupVolumeSnapshot>();

        private void Awake()
        {
            var uiManager = advEngine.UiManager as AdvUguiManager;
            if (uiManager == null)
                throw new InvalidOperationException("Configured Meeting UI manager is missing.");
            if (!_legacyMessageInputTrigger)
                throw new InvalidOperationException("Legacy ADV message input trigger must be explicitly assigned.");
            // Turns off the legacy trigger and sets UseConfiguredInput on the UI manager, backlog
            // and config, so message input comes through configured actions instead.
            _legacyMessageInputTrigger.enabled = false;
            uiManager.UseConfiguredInput = true;
            uiManager.CurrentBacklog.UseConfiguredInput = true;
            advEngine.Config.UseConfiguredInput = true;

            // SpriteCameraを取得
            var spriteCameraRoot = advEngine.CameraManager.FindCameraRoot(SpriteCameraName);
            // A missing camera, prefab or canvas is logged and Awake stops early, leaving no
            // default background.
            if (!spriteCameraRoot)
            {
                Debug.LogErrorFormat(this, "ADV camera is missing: {0}", SpriteCameraName);
                return;
            }

            // デフォルト背景を生成
            var defaultBackgroundPrefab = Resources.Load<GameObject>(DefaultBackgroundResourcePath);
            if (!defaultBackgroundPrefab)
            {
                Debug.LogErrorFormat(this, "ADV default background prefab is missing: Resources/{0}", DefaultBackgroundResourcePath);
                return;
            }
            defaultBackground = Instantiate(defaultBackgroundPrefab, advEngine.GraphicManager.transform, false);
            defaultBackground.name = defaultBackgroundPrefab.name;
            // The MeetingInputAdapter must sit on the background prefab's root object.
            _meetingInput = defaultBackground.GetComponent<MeetingInputAdapter>();
            if (!_meetingInput)
                throw new InvalidOperationException("Default ADV background input facade is missing.");

            var defaultCanvas = defaultBackground.GetComponent<Canvas>();
            if (!defaultCanvas)
            {
                Debug.LogErrorFormat(this, "ADV default background Canvas is missing: Resources/{0}", DefaultBackgroundResourcePath);
                Destroy(defaultBackground);
                defaultBackground = null;
                return;
            }
            // Renders the background canvas through the sprite camera's letterbox camera.
            defaultCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            defaultCanvas.worldCamera = spriteCameraRoot.LetterBoxCamera.CachedCamera;

            // 初期非表示
            defaultBackground.SetActive(false);
        }

        private void OnEnable()
        {
            // Removing the handler before adding it keeps a single subscription across repeated
            // enables.
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
            SetUtageLanguage();
        }

        private void OnDisable()
        {
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            CancelAndCleanupActivePlayback();
        }

        private void OnDestroy()
        {
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            CancelAndCleanupActivePlayback();
        }

        /// <summary>
        /// Maps the selected locale, or the project locale when none is selected, to a Utage
        /// language name. Codes must match exactly; any other code, such as "fr", falls back to
        /// English.
        /// </summary>
        private void SetUtageLanguage()
        {
            var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
            if (locale == null)
            {
                locale = UnityEngine.Localization.Settings.LocalizationSettings.ProjectLocale;
            }

            string language;
            switch (locale.Identifier.Code)
            {
                case "ja": language = "Japanese"; break;
                case "en": language = "English"; break;
                case "zh-CN": language = "ChineseSimplified"; break;
                case "zh-TW": language = "ChineseTraditional"; break;
                case "ko": language = "Korean"; break;
                case "ru": language = "Russian"; break;
                default: language = "English"; break;
            }

            var langMgr = LanguageManagerBase.Instance;
            if (!langMgr)
            {
                return; // 初期化のタイミングでよくnullになる
            }

            if (langMgr.Languages.Count < 1)
            {
                return; // 初期化のタイミングでよく語句リストが空になるので、ちゃんとリストがある時だけ変更する
            }

            langMgr.CurrentLanguage = language;
        }

        private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale _)
        {
            SetUtageLanguage();
        }

        public void JumpScenario(string label)
        {
            JumpScenario(label, null, null, null);
        }

        public void JumpScenario(string label, Action onComplete)
        {
            JumpScenario(label, null, onComplete, null);
        }

        public void JumpScenario(string label, Action onComplete, Action onFailed)
        {
            JumpScenario(label, null, onComplete, onFailed);
        }

        public void JumpScenario(string label, Action onStart, Action onComplete, Action onFailed)
        {
            JumpScenario(label, onStart, null, onComplete, onFailed);
        }

        /// <summary>
        /// Order matters here. The language is refreshed, the label checked, busy state checked,
        /// playback state set up, onStart run, and then the state is checked again before the
        /// scenario starts. onFailed is called on every path that does not reach RunScenarioAsync.
        /// </summary>
        public void JumpScenario(string label, Action onStart, Action<AdvCommand> onBeginCommand, Action onComplete, Action onFailed)
        {
            // 言語を再設定
            this.SetUtageLanguage();

            if (!TryValidateScenarioLabel(label, out string normalizedLabel))
            {
                onFailed?.Invoke();
                return;
            }

            if (IsPlaybackBusy())
            {
                Debug.LogWarning("ADV scenario playback is already active.");
                onFailed?.Invoke();
                return;
            }

            var playbackCts = new CancellationTokenSource();
            int playbackId;
            try
            {
                playbackId = BeginPlayback(playbackCts);
            }
            catch (Exception e)
            {
                // BeginPlayback has already rolled back its own state; only the token source
                // created here still needs disposing.
                playbackCts.Dispose();
                Debug.LogException(e, this);
                onFailed?.Invoke();
                return;
            }

            try
            {
                onStart?.Invoke();
            }
            catch (Exception e)
            {
                FinishPlaybackBeforeScenarioStart(playbackId, playbackCts);
                Debug.LogException(e, this);
                onFailed?.Invoke();
                return;
            }
            // onStart may have cancelled the token, ended this playback or disabled the component
            // (OnDisable cleans up), so the state is checked again before starting.
            if (playbackCts.IsCancellationRequested || _activePlaybackId != playbackId || !isActiveAndEnabled)
            {
                FinishPlaybackBeforeScenarioStart(playbackId, playbackCts);
                onFailed?.Invoke();
                return;
            }

            // Runs without being awaited; RunScenarioAsync disposes the token source and reports
            // success or failure through the callbacks.
            RunScenarioAsync(
                normalizedLabel,
                onBeginCommand,
                onComplete,
                onFailed,
                playbackId,
                playbackCts).Forget();
        }

        private bool TryValidateScenarioLabel(string label, out string normalizedLabel)
        {
            normalizedLabel = label;
            if (string.IsNullOrEmpty(normalizedLabel))
            {
                Debug.LogError("シナリオラベルが空です");
                return false;
            }

            // Exactly one leading '*' is stripped: "*intro" becomes "intro", while "*" alone
            // becomes empty and is rejected.
            if(normalizedLabel[0] == '*')
            {
                normalizedLabel = normalizedLabel.Substring(1);
            }

            if (string.IsNullOrEmpty(normalizedLabel))
            {
                Debug.LogError("シナリオラベルが空です");
                return false;
            }

            var dataManager = advEngine ? advEngine.DataManager : null;

            // The scenario must already be loaded in the engine's data manager.
            if (!dataManager || dataManager.FindScenarioData(normalizedLabel) == null)
            {
                Debug.LogErrorFormat("{0}はまだロードされていないか、存在しないシナリオです", normalizedLabel);
                return false;
            }

            return true;
        }

        private bool IsPlaybackBusy()
        {
            if (IsPlaying || _activePlaybackId != 0)
                return true;

            var scenarioPlayer = advEngine ? advEngine.ScenarioPlayer : null;
            // A scenario started directly on the engine, not through this controller, also counts
            // as busy.
            return scenarioPlayer && scenarioPlayer.MainThread.IsPlaying;
        }

        private int BeginPlayback(CancellationTokenSource playbackCts)
        {
            // When the counter wraps around to 0 it is bumped to 1, because 0 is reserved for no
            // playback.
            _playbackSequence++;
            if (_playbackSequence == 0)
                _playbackSequence++;
            _activePlaybackId = _playbackSequence;
            _playbackCts = playbackCts;
            IsPlaying = true;

            try
            {
                // Everything after the id is assigned runs inside the try. If any step throws,
                // such as a missing SoundManagerSystem or input setup failing, the catch undoes
                // the steps in reverse and rethrows.
                _soundGroupVolumeSnapshots = CaptureAndResetSoundGroupVolumes();

                if (defaultBackground)
                    defaultBackground.SetActive(true);

                if (!_meetingInputInitialized)
                {
                    _meetingInput.Initialize(UIInputCoordinator.Current.Router, advEngine, _backlogInputView);
                    _meetingInputInitialized = true;
                }
                _meetingInput.BeginPlayback(_activePlaybackId);
                return _activePlaybackId;
            }
            catch
            {
                if (_meetingInputInitialized)
                    _meetingInput.EndPlayback(_activePlaybackId);
                if (defaultBackground)
                    defaultBackground.SetActive(false);
                foreach (var snapshot in _soundGroupVolumeSnapshots)
                {
                    try
                    {
                        snapshot.Restore();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, this);
                    }
                }
                _soundGroupVolumeSnapshots = Array.Empty<SoundGroupVolumeSnapshot>();
                _activePlaybackId = 0;
                _playbackCts = null;
                IsPlaying = false;
                // The state is already reset, so JumpScenario only needs to dispose the token
                // source and report failure.
                throw;
            }
        }

        /// <summary>
        /// Local functions capture hasBegun and shouldFail, so the engine's events drive the waits.
        /// The callbacks run after the finally block, so cleanup has already happened when
        /// onComplete or onFailed is called.
        /// </summary>
        private async UniTask RunScenarioAsync(
            string label,
            Action<AdvCommand> onBeginCommand,
            Action onComplete,
            Action onFailed,
            int playbackId,
            CancellationTokenSource playbackCts)
        {
            var engine = advEngine;
            var scenarioPlayer = engine ? engine.ScenarioPlayer : null;
            bool hasBegun = false;
            bool shouldComplete = false;
            bool shouldFail = false;
            try
            {
                if (!engine || !scenarioPlayer)
                {
                    shouldFail = true;
                }
                else
                {
                    scenarioPlayer.OnBeginScenario.AddListener(OnBeginScenario);
                    scenarioPlayer.OnPauseScenario.AddListener(OnPauseScenario);
                    if (onBeginCommand != null)
                        scenarioPlayer.OnBeginCommand.AddListener(OnBeginCommand);

                    engine.JumpScenario(label);
                    // First waits for OnBeginScenario, then for the engine to report the scenario
                    // ended; each wait aborts when the token is cancelled.
                    await UniTask.WaitUntil(() => hasBegun, PlayerLoopTiming.Update, playbackCts.Token);
                    await UniTask.WaitUntil(() => !engine || engine.IsEndScenario, PlayerLoopTiming.Update, playbackCts.Token);
                    playbackCts.Token.ThrowIfCancellationRequested();
                    // Success requires that the scenario began and ended; anything else counts as
                    // failure.
                    shouldComplete = engine && hasBegun && engine.IsEndScenario;
                    shouldFail = !shouldComplete;
                }
            }
            catch (OperationCanceledException) when (playbackCts.IsCancellationRequested)
            {
                shouldFail = true;
            }
            catch (Exception e)
            {
                shouldFail = true;
                Debug.LogException(e, this);
            }
            finally
            {
                if (scenarioPlayer)
                {
                    scenarioPlayer.OnBeginScenario.RemoveListener(OnBeginScenario);
                    scenarioPlayer.OnPauseScenario.RemoveListener(OnPauseScenario);
                    if (onBeginCommand != null)
                        scenarioPlayer.OnBeginCommand.RemoveListener(OnBeginCommand);
                }
                // This may repeat a cleanup already done by OnPauseScenario or
                // CancelAndCleanupActivePlayback; the id guard makes the repeat do nothing.
                CleanupPlayback(playbackId);
                if (_playbackCts == playbackCts)
                    _playbackCts = null;
                playbackCts.Dispose();
            }

            void OnBeginScenario(AdvScenarioPlayer _)
            {
                hasBegun = true;
            }

            void OnBeginCommand(AdvCommand command)
            {
                try
                {
                    onBeginCommand?.Invoke(command);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                }
            }

            // A pause counts as failure: it cancels the waits and cleans up at once, without
            // waiting for the await to unwind.
            void OnPauseScenario(AdvScenarioPlayer _)
            {
                shouldFail = true;
                playbackCts.Cancel();
                CleanupPlayback(playbackId);
            }

            if (shouldComplete)
            {
                onComplete?.Invoke();
            }
            else if (shouldFail)
            {
                onFailed?.Invoke();
            }
        }

        /// <summary>
        /// Captures each group's state before forcing it to full volume with no fade, so Restore
        /// returns the values from before playback. The current volume is set only on groups the
        /// sound system has registered. A failure on one group is logged and the remaining groups
        /// are still processed.
        /// </summary>
        private SoundGroupVolumeSnapshot[] CaptureAndResetSoundGroupVolumes()
        {
            var engine = advEngine;
            if (!engine)
                return Array.Empty<SoundGroupVolumeSnapshot>();

            var soundManager = engine.SoundManager;
            if (!soundManager)
                return Array.Empty<SoundGroupVolumeSnapshot>();

            // Throwing here aborts BeginPlayback, which rolls back and makes JumpScenario report
            // failure.
            if (soundManager.System is not SoundManagerSystem soundSystem)
                throw new InvalidOperationException("Utage SoundManagerSystem is not available.");

            var snapshots = new List<SoundGroupVolumeSnapshot>(TRANSIENT_SOUND_GROUP_NAMES.Length);
            foreach (string groupName in TRANSIENT_SOUND_GROUP_NAMES)
            {
                try
                {
                    // Groups are looked up by name among the sound manager's child transforms.
                    var groupTransform = soundManager.transform.Find(groupName);
                    var group = groupTransform ? groupTransform.GetComponent<SoundGroup>() : null;
                    if (!group)
                        continue;

                    bool wasInitialized = soundSystem?.GetGroup(groupName) == group;
                    snapshots.Add(new SoundGroupVolumeSnapshot(
                        groupName,
                        group,
                        soundSystem,
                        wasInitialized,
                        group.MasterVolume,
                        group.GroupVolume,
                        group.CurrentGroupVolume,
                        group.GroupVolumeFadeTime));

                    group.GroupVolumeFadeTime = 0f;
                    group.GroupVolume = 1f;
                    if (wasInitialized)
                        group.CurrentGroupVolume = 1f;
                }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                }
            }

            return snapshots.ToArray();
        }

        /// <summary>
        /// Used when a playback fails after BeginPlayback but before RunScenarioAsync takes
        /// ownership of the token source, so the source is disposed here.
        /// </summary>
        private void FinishPlaybackBeforeScenarioStart(int playbackId, CancellationTokenSource playbackCts)
        {
            CleanupPlayback(playbackId);
            if (_playbackCts == playbackCts)
                _playbackCts = null;
            playbackCts.Dispose();
        }

        /// <summary>
        /// Used on disable or destroy. Cancelling lets a running RunScenarioAsync unwind and report
        /// failure, while the state is reset right away.
        /// </summary>
        private void CancelAndCleanupActivePlayback()
        {
            if (_activePlaybackId == 0)
                return;

            int playbackId = _activePlaybackId;
            _playbackCts?.Cancel();
            CleanupPlayback(playbackId);
        }

        /// <summary>
        /// Resets shared playback state once per id; calls with a stale or already-cleared id do
        /// nothing.
        /// </summary>
        private void CleanupPlayback(int playbackId)
        {
            if (_activePlaybackId != playbackId)
                return;

            // The snapshots are swapped out before being restored, so a repeated call cannot
            // restore the same snapshots twice.
            var soundGroupVolumeSnapshots = _soundGroupVolumeSnapshots;
            _soundGroupVolumeSnapshots = Array.Empty<SoundGroupVolumeSnapshot>();
            _activePlaybackId = 0;
            IsPlaying = false;

            if (_meetingInputInitialized)
                _meetingInput.EndPlayback(playbackId);

            if (defaultBackground)
                defaultBackground.SetActive(false);

            // Each restore is isolated, so one failing group does not stop the others from being
            // restored.
            foreach (var snapshot in soundGroupVolumeSnapshots)
            {
                try
                {
                    snapshot.Restore();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                }
            }
        }
    }
}
