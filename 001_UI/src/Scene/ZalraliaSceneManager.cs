/*
 * Acts as the single live scene controller, driving transitions from Update with two state
 * machines: a full-screen overlay that fades in and out, and a load pipeline. A static load
 * request picks the overlay index and target scene. Once the overlay is fully shown, the pipeline
 * unloads the listed scenes, frees unused assets, loads the target additively and makes it active.
 * It then reapplies the saved mixer volumes, starts the scene's music and waits for
 * ZalraliaRequestWipeOut before fading out. During the swap, a dedicated child AudioListener is
 * enabled and all others are disabled until a listener in the new scene can take over. The class
 * also fronts voice playback and the saved volume values through static helpers that do nothing
 * while no instance exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using R3;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Sounds;
using Sounds.Scene;
using Utility.ZALRALIAApp;
using Utility.SaveData;

namespace Scene
{
    public class ZalraliaSceneManager : MonoBehaviour
    {
        /// <summary>
        /// Scenes unloaded at the start of every transition; a loaded scene whose name is not
        /// listed here stays loaded.
        /// </summary>
        private readonly string[] _sceneList =
        {
            "Title",
            "Office",
            "InGameTutorialSetup",
            "InGame"
        };

        //音量回り
        private readonly HashSet<string> _soundVolumeHashSet = new()
        {
            "MasterVolume", //マスター音量
            "SEVolume", //SE音量
            "UIVolume", //UI音量
            "MapObjectsVolume", //ギミック音量
            "PlayerVolume", //プレイヤー音量
            "BGMVolume",     //BGM音量,
            "VoiceVolume"     //ボイス音量
        };

        /// <summary>
        /// Set in Start and cleared in OnDestroy only if it still points at this object; static
        /// helpers check it before touching instance state.
        /// </summary>
        private static ZalraliaSceneManager _instance;

        private IDisposable _voicePlaybackSubscription;

        //manager
        [SerializeField] private AudioMixer _audioMixer;

        //ウィプUIのオブジェクト
        [SerializeField] private GameObject[] _loadingUI;

        [SerializeField] private VoicePlayer _voicePlayer;

        [SerializeField] private UISoundPlayer _uiSoundPlayer;

        //トランジション時だけ使う専用リスナ
        private AudioListener _transitionAudioListener;

        //専用リスナを今lockしているか(シーン側の AudioListener 出現を待っている)
        private bool _ownsTransitionAudioListener;

        //シーンのロード
        private static string _loadSceneName;

        //シーンのアンロードで使う
        private AsyncOperation _unloadCoroutine;

        //リソース解放に使う
        private AsyncOperation _resourceReleaseCoroutine;

        //新しいシーンをロードするのに使う
        private AsyncOperation _loadSceneCoroutine;

        //ウィプ回り
        private static WipeState _wipeState = WipeState.Collapsed;
        /// <summary>
        /// Index into _loadingUI. It stays -1 until a load or ZALRALIABoot sets it, and the overlay
        /// states index _loadingUI with it, so it must be set before the overlay state leaves
        /// Collapsed.
        /// </summary>
        private static int _usingWipeNo = -1;
        /// <summary>
        /// One fade lasts this many unscaled seconds; with elapsed time 0.25 the fade-in alpha is
        /// 0.25 / 0.5 = 0.5.
        /// </summary>
        private const float LoadWipeAppearTime = 0.5f;
        /// <summary>
        /// Shared by fade-in and fade-out; it is reset when fade-in reaches Appear and in
        /// HideAllWipe after fade-out.
        /// </summary>
        private float _loadWipeAppearElapsedTime;


        //シーンのロード回り
        private static LoadSceneState _loadSceneState = LoadSceneState.Invalid;
        /// <summary>
        /// Set by the loaded screen through ZalraliaRequestWipeOut. The overlay stays up in WaitWipeOut
        /// until this flag is set, and fade-in clears it every frame, so a request made before the
        /// overlay is fully shown is lost.
        /// </summary>
        private static bool _requestWipeOut;
        /// <summary>
        /// Written by the load methods and read once through ConsumeOfficeEntryReason.
        /// </summary>
        private static OfficeEntryReason _officeEntryReason = OfficeEntryReason.Default;

        /// <summary>
        /// Uses the Unity object bool conversion, so this is false before Start and after the
        /// instance is destroyed.
        /// </summary>
        public static bool IsReady()
        {
            return _instance;
        }

        public static event Action<string> VoiceStarted;

        /// <summary>
        /// Returns the default snapshot when there is no instance or no voice player.
        /// </summary>
        public static VoicePlaybackSnapshot CurrentVoicePlayback
            => _instance && _instance._voicePlayer
                ? _instance._voicePlayer.CurrentPlayback
                : default;
        public static bool IsWipeAppear => _wipeState != WipeState.Collapsed;
        public bool IsLoadSceneDone => _loadSceneState == LoadSceneState.Done;

        public enum OperateType
        {
            KeyboardAndMouse,
            Gamepad,
            num
        }

        private static OperateType nowOperateType = OperateType.KeyboardAndMouse;

        public static OperateType GetNowOperateType()
        {
            return nowOperateType;
        }

        private enum WipeState
        {
            Invalid = -1,
            Collapsed,
            FadeIn,
            Appear,
            FadeOut
        }

        /// <summary>
        /// Declared in pipeline order; UpdateSceneLoadState advances through them one step at a
        /// time, from WaitWipe to Done.
        /// </summary>
        private enum LoadSceneState
        {
            Invalid = -1,
            None,
            WaitWipe,
            Unloading,
            ResourceRelease,
            Loading,
            StartSceneAudio,
            WaitWipeOut,
            WipeOut,
            Done
        }

        /// <summary>
        /// Stores the saved value only; this class pushes saved values to the mixer in
        /// SetSoundVolume, which runs in Start and after each scene load.
        /// </summary>
        public static void SetSoundDB(string groupName, float dbValue)
        {
            ZalraliaSaveDataAccessor.SetVolume(groupName, dbValue);
        }

        public static float GetSoundDB(string groupName)
        {
            return ZalraliaSaveDataAccessor.GetVolume(groupName);
        }

        public static float GetSoundVolume(string groupName)
        {
            var dbValue = GetSoundDB(groupName);
            return SoundMath.DecibelToZeroOne(dbValue);
        }

        private static void ChangeOperateType_KeyboardAndMouse(InputAction.CallbackContext context)
        {
        }

        private static void ChangeOperateType_Gamepad(InputAction.CallbackContext context)
        {
            ChangeOperateType(false);
        }

        private static void ChangeOperateType(bool isKeyboard)
        {
            nowOperateType = isKeyboard ? OperateType.KeyboardAndMouse : OperateType.Gamepad;
        }

        ///インスタンス
        public void Start()
        {
            // The instance is set first so that the static helpers work for the rest of startup.
            _instance = this;
            ZalraliaSaveDataAccessor.Initialize();
            AudioMixerRegistry.Register(_audioMixer);
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Creates the transition listener if needed and leaves it off until a transition takes
            // over audio.
            SetTransitionAudioListenerEnabled(false);
            var voicePlayer = GetVoicePlayer();
            voicePlayer.RefreshMixerGroup();
            voicePlayer.VoiceStarted += OnVoiceStarted;
            _voicePlaybackSubscription = voicePlayer.PlaybackChanged
                .Subscribe(OnVoicePlaybackChanged);
            //SEマネージャ初期化・音量設定
            SetSoundVolume();
            _uiSoundPlayer.Initialize();
            // Plays music for whatever scene is active at startup, since no load has gone through
            // the pipeline yet.
            BGMManager.Instance?.PlaySceneBGM(SceneManager.GetActiveScene().name);
        }

        public void OnDestroy()
        {
            // The subscription is disposed only when the voice player reference is still set,
            // because both were made through it in Start.
            if (_voicePlayer != null)
            {
                _voicePlayer.VoiceStarted -= OnVoiceStarted;
                _voicePlaybackSubscription?.Dispose();
            }

            //インスタンスクリア
            if (_instance == this)
            {
                _instance = null;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            AudioMixerRegistry.Unregister(_audioMixer);
        }

        private void OnVoiceStarted(string voiceId)
            => VoiceStarted?.Invoke(voiceId);

        private void OnVoicePlaybackChanged(VoicePlaybackSnapshot playback)
            => Animator.Spine.Momoko.PlayerAnimationController.Instance?.SynchronizeVoice(playback);

        //シーン移動周りの更新
        public void Update()
        {
            // The overlay step runs first, so a switch to Appear is seen by the load step in the
            // same frame; the listener check runs last, after both states have changed.
            UpdateWipeState();
            UpdateSceneLoadState();
            UpdateTransitionAudioListener();
        }

        private void UpdateWipeState()
        {
            switch (_wipeState)
            {
                case WipeState.FadeIn:
                    // Any wipe-out request made during fade-in is discarded, so the loaded scene
                    // must request it only after the overlay is fully shown.
                    _requestWipeOut = false;
                    ShowCurrentWipe();
                    // Each frame adds unscaled time, so the fade is unaffected by Time.timeScale;
                    // the state becomes Appear on the first frame after elapsed time reaches 0.5.
                    if (_loadWipeAppearElapsedTime < LoadWipeAppearTime)
                    {
                        _loadWipeAppearElapsedTime += Time.unscaledDeltaTime;
                        // The fade is skipped silently if the overlay object has no CanvasGroup,
                        // but the timing still runs.
                        _loadingUI[_usingWipeNo].TryGetComponent<CanvasGroup>(out var loadingCanvasGroup);
                        if (loadingCanvasGroup)
                            loadingCanvasGroup.alpha = Mathf.Clamp01(_loadWipeAppearElapsedTime / LoadWipeAppearTime);
                    }
                    else
                    {
                        _wipeState = WipeState.Appear;
                        _loadWipeAppearElapsedTime = 0f;
                    }
                    break;
                case WipeState.Appear:
                    ShowCurrentWipe();
                    break;
                case WipeState.FadeOut:
                    ShowCurrentWipe();
                    if (_loadWipeAppearElapsedTime < LoadWipeAppearTime)
                    {
                        _loadWipeAppearElapsedTime += Time.unscaledDeltaTime;
                        _loadingUI[_usingWipeNo].TryGetComponent<CanvasGroup>(out var fadeOutCanvasGroup);
                        if (fadeOutCanvasGroup)
                            fadeOutCanvasGroup.alpha = 1 - Mathf.Clamp01(_loadWipeAppearElapsedTime / LoadWipeAppearTime);
                    }
                    else
                    {
                        _wipeState = WipeState.Collapsed;
                        // Deactivates every overlay and its input blocker, not just the one in
                        // use.
                        HideAllWipe();
                    }
                    break;
            }
        }

        private void UpdateSceneLoadState()
        {
            switch (_loadSceneState)
            {
                case LoadSceneState.WaitWipe:
                    // Appear means the overlay fully covers the screen; audio is moved to the
                    // transition listener before the unload removes the scene's own listener.
                    if (_wipeState == WipeState.Appear)
                    {
                        _loadSceneState = LoadSceneState.Unloading;
                        TakeOverAudioListenerForTransition();
                        ZalraliaUnloadAllScene();
                    }
                    break;
                case LoadSceneState.Unloading:
                    // The handle is null when none of the listed scenes was loaded, and in that
                    // case the pipeline moves on at once.
                    if (_unloadCoroutine == null || _unloadCoroutine.isDone)
                    {
                        _loadSceneState = LoadSceneState.ResourceRelease;
                        // Runs after the unload so that assets used only by the unloaded scenes
                        // can be freed.
                        _resourceReleaseCoroutine = Resources.UnloadUnusedAssets();
                    }
                    break;
                case LoadSceneState.ResourceRelease:
                    if (_resourceReleaseCoroutine.isDone)
                    {
                        _loadSceneState = LoadSceneState.Loading;
                        AsyncLoadSceneAdditive(_loadSceneName);
                    }
                    break;
                case LoadSceneState.Loading:
                    if (_loadSceneCoroutine.isDone)
                    {
                        // The scene can only be made active once loading has finished, which is
                        // why this waits for isDone.
                        SceneManager.SetActiveScene(SceneManager.GetSceneByName(_loadSceneName));
                        //読み込んだSceneのアクティブステートを切り替える
                        SetSoundVolume();
                        // May hand audio over to the new scene's listener as soon as one is found
                        // there.
                        UpdateTransitionAudioListener();
                        _loadSceneState = LoadSceneState.StartSceneAudio;
                    }
                    break;
                case LoadSceneState.StartSceneAudio:
                    // Checked again one frame later, in case the new scene's listener became
                    // active after its first frame.
                    UpdateTransitionAudioListener();
                    BGMManager.Instance?.PlaySceneBGM(_loadSceneName);
                    _loadSceneState = LoadSceneState.WaitWipeOut;
                    break;
                case LoadSceneState.WaitWipeOut:
                    // Stays here until the loaded screen calls ZalraliaRequestWipeOut; nothing in
                    // this class sets the flag on its own.
                    if (_requestWipeOut)
                    {
                        _loadSceneState = LoadSceneState.WipeOut;
                        _wipeState = WipeState.FadeOut;
                    }
                    break;
                case LoadSceneState.WipeOut:
                    if (_wipeState == WipeState.Collapsed)
                    {
                        _loadSceneState = LoadSceneState.Done;
                    }
                    break;
                case LoadSceneState.Done:
                    // Done lasts one Update of this manager before reverting to None, so
                    // IsLoadSceneDone is true only briefly and must be polled every frame.
                    _loadSceneState = LoadSceneState.None;
                    break;
            }
        }

        private void ShowCurrentWipe()
        {
            // Relies on _usingWipeNo having been set by a load request or by ZALRALIABoot.
            var wipe = _loadingUI[_usingWipeNo];
            wipe.SetActive(true);
            SetWipeInputBlockerEnabled(wipe, true);
        }

        private void HideAllWipe()
        {
            _loadWipeAppearElapsedTime = 0f;

            foreach (var ui in _loadingUI)
            {
                SetWipeInputBlockerEnabled(ui, false);
                ui.SetActive(false);
            }
        }

        private static void SetWipeInputBlockerEnabled(GameObject wipe, bool enabled)
        {
            if (!wipe)
            {
                return;
            }

            // A transparent, full-size raycast target moved to the last sibling position draws
            // above the overlay's other children and catches clicks during the transition.
            var blocker = GetOrCreateWipeInputBlocker(wipe.transform);
            blocker.SetActive(enabled);
            if (enabled)
            {
                blocker.transform.SetAsLastSibling();
            }
        }

        private static GameObject GetOrCreateWipeInputBlocker(Transform parent)
        {
            // Looks up the child by name, so repeated calls reuse one blocker per overlay.
            var existing = parent.Find("SceneTransitionInputBlocker");
            if (existing)
            {
                return existing.gameObject;
            }

            var obj = new GameObject("SceneTransitionInputBlocker",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(UnityEngine.UI.Image));

            obj.transform.SetParent(parent, false);

            var rectTransform = obj.GetComponent<RectTransform>();
            // Zero offsets with anchors from 0 to 1 stretch the blocker over its parent.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;

            var image = obj.GetComponent<UnityEngine.UI.Image>();
            image.color = Color.clear;
            image.raycastTarget = true;

            return obj;
        }

        //全てのシーンをアンロード
        private void ZalraliaUnloadAllScene()
        {
            foreach (var scene in _sceneList)
            {
                if (SceneManager.GetSceneByName(scene).IsValid())
                {
                    // Only the last started unload is kept, and the Unloading state waits on that
                    // handle alone.
                    _unloadCoroutine = SceneManager.UnloadSceneAsync(scene);
                }
            }
        }

        //新シーンの読み込み
        private void AsyncLoadSceneAdditive(string sceneName)
        {
            _loadSceneCoroutine = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        }

        /// <summary>
        /// Lets the listener hand-off happen as soon as the target scene loads, before the pipeline
        /// polls for it.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene loadedScene, LoadSceneMode mode)
        {
            if (!_ownsTransitionAudioListener)
            {
                return;
            }

            if (loadedScene.name != _loadSceneName)
            {
                return;
            }

            TryReleaseTransitionAudioListenerToScene(loadedScene);
        }

        /// <summary>
        /// While the transition listener is held, each call tries to hand over and otherwise keeps
        /// the transition listener as the only one enabled. When it is not held, the transition
        /// listener is on only during a transition with no other active listener.
        /// </summary>
        private void UpdateTransitionAudioListener()
        {
            if (_ownsTransitionAudioListener)
            {
                if (TryReleaseTransitionAudioListenerToLoadedScene())
                {
                    return;
                }

                SetTransitionAudioListenerEnabled(true);
                DisableNonTransitionAudioListeners();
                return;
            }

            if (!ShouldManageTransitionAudioListener())
            {
                SetTransitionAudioListenerEnabled(false);
                return;
            }

            SetTransitionAudioListenerEnabled(!HasActiveSceneAudioListener());
        }

        private void TakeOverAudioListenerForTransition()
        {
            _ownsTransitionAudioListener = true;
            SetTransitionAudioListenerEnabled(true);
            DisableNonTransitionAudioListeners();
        }

        /// <summary>
        /// Returns false when no load has been requested yet, or when the target is not loaded or
        /// has no usable listener.
        /// </summary>
        private bool TryReleaseTransitionAudioListenerToLoadedScene()
        {
            if (string.IsNullOrEmpty(_loadSceneName))
            {
                return false;
            }

            var loadedScene = SceneManager.GetSceneByName(_loadSceneName);
            return loadedScene.IsValid() &&
                   loadedScene.isLoaded &&
                   TryReleaseTransitionAudioListenerToScene(loadedScene);
        }

        private bool TryReleaseTransitionAudioListenerToScene(UnityEngine.SceneManagement.Scene loadedScene)
        {
            var sceneAudioListener = FindSceneAudioListener(loadedScene);
            if (!sceneAudioListener)
            {
                return false;
            }

            EnableOnlySceneAudioListener(loadedScene, sceneAudioListener);
            SetTransitionAudioListenerEnabled(false);
            _ownsTransitionAudioListener = false;
            return true;
        }

        /// <summary>
        /// True for every pipeline state except None, Done and Invalid.
        /// </summary>
        private bool ShouldManageTransitionAudioListener()
        {
            return _loadSceneState is LoadSceneState.WaitWipe or
                LoadSceneState.Unloading or
                LoadSceneState.ResourceRelease or
                LoadSceneState.Loading or
                LoadSceneState.StartSceneAudio or
                LoadSceneState.WaitWipeOut or
                LoadSceneState.WipeOut;
        }

        private bool HasActiveSceneAudioListener()
        {
            // Only listeners that are enabled and on active objects count; the transition listener
            // is ignored.
            var audioListeners =
                FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var audioListener in audioListeners)
            {
                if (!audioListener ||
                    audioListener == _transitionAudioListener ||
                    !audioListener.enabled ||
                    !audioListener.gameObject.activeInHierarchy)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private void DisableNonTransitionAudioListeners()
        {
            // Includes inactive objects so that a listener on an object activated later does not
            // come back enabled.
            var audioListeners = FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var audioListener in audioListeners)
            {
                if (!audioListener || audioListener == _transitionAudioListener)
                {
                    continue;
                }

                audioListener.enabled = false;
            }
        }

        /// <summary>
        /// Picks the first listener on an active object, even if the component itself is disabled;
        /// EnableOnlySceneAudioListener then turns it on.
        /// </summary>
        private AudioListener FindSceneAudioListener(UnityEngine.SceneManagement.Scene loadedScene)
        {
            if (!loadedScene.IsValid() || !loadedScene.isLoaded)
            {
                return null;
            }

            var rootGameObjects = loadedScene.GetRootGameObjects();
            foreach (var rootGameObject in rootGameObjects)
            {
                var audioListeners = rootGameObject.GetComponentsInChildren<AudioListener>(true);
                foreach (var audioListener in audioListeners)
                {
                    if (!audioListener ||
                        audioListener == _transitionAudioListener ||
                        !audioListener.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    return audioListener;
                }
            }

            return null;
        }

        private void EnableOnlySceneAudioListener(UnityEngine.SceneManagement.Scene loadedScene, AudioListener activeListener)
        {
            var rootGameObjects = loadedScene.GetRootGameObjects();
            foreach (var rootGameObject in rootGameObjects)
            {
                var audioListeners = rootGameObject.GetComponentsInChildren<AudioListener>(true);
                foreach (var audioListener in audioListeners)
                {
                    if (!audioListener || audioListener == _transitionAudioListener)
                    {
                        continue;
                    }

                    // In that scene, turns the chosen listener on and every other listener off.
                    audioListener.enabled = audioListener == activeListener;
                }
            }
        }

        private void SetTransitionAudioListenerEnabled(bool enabled)
        {
            var transitionAudioListener = GetOrCreateTransitionAudioListener();
            // Returns early when the listener is already in the requested state, so repeated calls
            // each frame write nothing.
            if (!transitionAudioListener || transitionAudioListener.enabled == enabled)
            {
                return;
            }

            transitionAudioListener.enabled = enabled;
        }

        private AudioListener GetOrCreateTransitionAudioListener()
        {
            if (_transitionAudioListener)
            {
                return _transitionAudioListener;
            }

            // Reuses an existing child with this name, so the object is not duplicated.
            var listenerTransform = transform.Find("TransitionAudioListener");
            if (!listenerTransform)
            {
                var listenerObject = new GameObject("TransitionAudioListener");
                listenerObject.transform.SetParent(transform, false);
                listenerTransform = listenerObject.transform;
            }

            _transitionAudioListener = listenerTransform.GetComponent<AudioListener>();
            if (!_transitionAudioListener)
            {
                _transitionAudioListener = listenerTransform.gameObject.AddComponent<AudioListener>();
            }

            if (_transitionAudioListener)
            {
                // A listener that was just found or added always starts disabled; callers decide
                // when to enable it.
                _transitionAudioListener.enabled = false;
            }

            return _transitionAudioListener;
        }

        //ミキサーの音量を設定
        //設定はメモリから取る
        private void SetSoundVolume()
        {
            foreach (var groupName in _soundVolumeHashSet)
            {
                var value = 0.0f;
                // Saved values are in decibels and are written directly as the mixer's exposed
                // parameters, whose names are the same as the save keys.
                value = ZalraliaSaveDataAccessor.GetVolume(groupName);
                _audioMixer.SetFloat(groupName, value);
            }
        }

        public static void ZalraliaRequestWipeOut()
        {
            // Has an effect only once the pipeline reaches WaitWipeOut; a call during fade-in is
            // cleared.
            _requestWipeOut = true;
        }

        public static OfficeEntryReason ConsumeOfficeEntryReason()
        {
            // Returns the stored reason once and then resets it to Default, so a later read gets
            // Default.
            var reason = _officeEntryReason;
            _officeEntryReason = OfficeEntryReason.Default;
            return reason;
        }

        internal static OfficeEntryReason GetResultOfficeEntryReason(GameMode gameMode, bool isVictory)
        {
            // The tutorial mode takes priority, whether or not the game was won.
            if (gameMode == GameMode.TutorialGame)
            {
                return OfficeEntryReason.InGameTutorialCompleted;
            }

            if (!isVictory)
            {
                return OfficeEntryReason.InGameCompleted;
            }

            return OfficeEntryReason.InGameCleared;
        }

        public static void PlayVoice(string voiceId)
            => _instance?.GetVoicePlayer()?.Play(voiceId);

        public static void PlayVoiceRandom(params string[] voiceIds)
            => _instance?.GetVoicePlayer()?.PlayRandom(voiceIds);

        public static UniTask PreloadVoicesAsync(CancellationToken ct, params string[] voiceIds)
        {
            // Creates a VoicePlayer on this object if none is referenced or attached.
            var player = _instance?.GetVoicePlayer();
            return player != null
                ? player.PreloadAsync(ct, voiceIds)
                : UniTask.CompletedTask;
        }

        public static void StopVoice()
            => _instance?.GetVoicePlayer()?.Stop();

        //音声再生し終わるまで待つ(プレビュー用)
        public static UniTask PlayVoiceRandomAndWaitAsync(CancellationToken ct, params string[] voiceIds)
        {
            var player = _instance?.GetVoicePlayer();
            return player != null
                ? player.PlayRandomAndWaitAsync(ct, voiceIds)
                : UniTask.CompletedTask;
        }

        private VoicePlayer GetVoicePlayer()
        {
            if (_voicePlayer != null)
            {
                return _voicePlayer;
            }

            if (!TryGetComponent(out _voicePlayer))
            {
                _voicePlayer = gameObject.AddComponent<VoicePlayer>();
            }

            return _voicePlayer;
        }

        public static bool ZalraliaUnloadScene(string sceneName)
        {
            // Starts the unload without waiting for it and without touching the transition
            // pipeline.
            if (SceneManager.GetSceneByName(sceneName).isLoaded)
            {
                SceneManager.UnloadSceneAsync(sceneName);
                return true;
            }

            return false;
        }

        //シーンを移す(ウィプOUT→ウィプIN→シーン移動)
        private static void ZalraliaAsyncLoadNewScene(string sceneName, int wipeNo = 0)
        {
            // Only sets static state; the transition itself runs from the instance's Update.
            _usingWipeNo = wipeNo;
            _wipeState = WipeState.FadeIn;
            _loadSceneState = LoadSceneState.WaitWipe;
            _loadSceneName = sceneName;
        }

        //ブート～初期ロード時のウィプIN処理
        public static void ZALRALIABoot(int wipeNo = 0)
        {
            // At boot the overlay is treated as already fully shown, with no fade-in. It is
            // removed only once the boot scene calls ZalraliaRequestWipeOut.
            _usingWipeNo = wipeNo;
            // At boot the overlay skips fade-in and the pipeline goes straight to waiting for the
            // wipe-out request.
            _wipeState = WipeState.Appear;
            _requestWipeOut = false;
            //ウィプを開けるシグナルを出す
            _loadSceneState = LoadSceneState.WaitWipeOut;
        }

        //単純に新シーンを読み込む
        public static void ZalraliaAsyncLoadSceneAdditive(string sceneName)
        {
            // Bypasses the overlay and pipeline; the loaded scene is not made active.
            SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        }

        //ゲーム画面に移動
        public static void LoadInGame(GameMode gameMode, Difficulty difficulty, int wipeNo = 0)
        {
            // Validation happens before any static state changes, so a throw leaves the previous
            // mode, difficulty and reason in place.
            BuildContentPolicy.ThrowIfGameModeUnavailable(gameMode);
            // Owned patrons are passed to the start check only for NormalGame and Reckoning; other
            // modes pass an empty array.
            var gameOwnedPatrons = gameMode == GameMode.NormalGame ||
                                   gameMode == GameMode.Reckoning
                ? ZalraliaSaveDataAccessor.GetPatrons()
                : Array.Empty<Patron>();
            BuildContentPolicy.ThrowIfGameStartUnavailable(
                gameMode,
                difficulty,
                gameOwnedPatrons);

            // Cleared so that a reason stored by an earlier LoadOffice call is not read after this
            // game.
            _officeEntryReason = OfficeEntryReason.Default;
            StaticStateHolders.CurrentGameMode.Set(gameMode);
            //選択した難易度情報を送信する
            StaticStateHolders.CurrentDifficulty.Set(difficulty);
            ZalraliaAsyncLoadNewScene("InGame", wipeNo);
        }

        //探索部に移動
        public static void LoadOffice(
            int wipeNo = 0,
            OfficeEntryReason reason = OfficeEntryReason.Default)
        {
            _officeEntryReason = reason;
            ZalraliaAsyncLoadNewScene("Office", wipeNo);
        }

        //インゲームチュートリアルのセットアップ画面に移動
        public static void LoadInGameTutorialSetup(int wipeNo = 0)
        {
            _officeEntryReason = OfficeEntryReason.Default;
            ZalraliaAsyncLoadNewScene("InGameTutorialSetup", wipeNo);
        }

        //タイトルに移動
        public static void LoadTitle(int wipeNo = 0)
        {
            _officeEntryReason = OfficeEntryReason.Default;
            ZalraliaAsyncLoadNewScene("Title", wipeNo);
        }
    }
}
