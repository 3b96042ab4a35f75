/*
 * Starts the game's boot sequence before the first scene loads: a static load hook prepares save
 * data and creates a persistent object with this component, and its Awake starts the async
 * initialization. The sequence resets localization, starts the scene boot, runs the scene-manager
 * wait and startup asset loading together as session steps, drains started requests, enables input
 * and completes a shared completion source that callers await through InitializationTask. On
 * success or cancellation the object destroys itself; on failure it stays alive, and Update and
 * OnGUI run a full-screen report with scroll, copy and quit controls.
 */
using System;
using System.Threading;
using Animator.Spine;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Input.PermanentAction;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Utility.Localization;
using Utility.SaveData;

namespace Scene.Initializer
{
    public class OnBootLoader : MonoBehaviour
    {
        /// <summary>
        /// Set only after a fully successful run, after which InitializationTask returns a
        /// completed task instead of the source.
        /// </summary>
        private static bool _isInitialized;
        /// <summary>
        /// Lazily created with ??= by the getter, the load hook and RunInitializationAsync, so
        /// whichever runs first creates it and earlier waiters share the task that is later
        /// completed.
        /// </summary>
        private static UniTaskCompletionSource _tcs;

        public static UniTask InitializationTask
        {
            get
            {
                if (_isInitialized) return UniTask.CompletedTask;
                return (_tcs ??= new UniTaskCompletionSource()).Task;
            }
        }

        // ゲーム起動開始時に発火
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // When the launch guard fails, the hook returns before save data setup and no loader
            // object is created, so this path leaves InitializationTask pending.
            if (!SteamLaunchGuard.TryInitializeForLaunch()) return;
            // Save data and the animation time scale limit are set up before the initialized
            // check, so they run on every call of this hook.
            ZalraliaSaveDataAccessor.Initialize();
            SpineAnimatorBase.SetTimeScaleLimit(ZalraliaSaveDataAccessor.GetFamTimeScaleLimit());
            if (_isInitialized) return;

            // 最初のシーンロード開始前に gate を確立しる
            if (Interlocked.Exchange(ref _booted, 1) != 0) return;
            _tcs ??= new UniTaskCompletionSource();

            // UnityObjectの作成
            var obj = new GameObject("StartupInitializer", typeof(OnBootLoader));
        }

        /// <summary>
        /// Boot gate read and written only through Interlocked.Exchange: 0 means unclaimed, 1
        /// claimed.
        /// </summary>
        private static int _booted;
        private BootLoadSession _session;
        /// <summary>
        /// Scroll offset in pixels, clamped between 0 and _reportMaxScroll, which OnGUI recomputes
        /// from the report's height.
        /// </summary>
        private float _reportScroll;
        private float _reportMaxScroll;
        private string _report;
        private GUIStyle _reportStyle;
        private GUIStyle _buttonStyle;
        /// <summary>
        /// Null shows the scroll hint in the status line; a copy attempt replaces it with its
        /// outcome.
        /// </summary>
        private string _copyStatus;
        private bool _failureInputActivated;

        private void Awake()
        {
            // The token is cancelled when this object is destroyed, which ends the session and
            // every step bound to it.
            var ct = this.GetCancellationTokenOnDestroy();
            _session = new BootLoadSession(ct);
            BootLoadSession.Activate(_session);
            // Keeps the loader alive through the scene loads started during boot.
            DontDestroyOnLoad(gameObject);
            // Not awaited; RunInitializationAsync catches its own exceptions and passes the
            // outcome to the completion source.
            InitializeAsync(ct).Forget();
        }

        private UniTask InitializeAsync(CancellationToken ct)
        {
            var session = _session;
            // The four stages are passed as delegates: prepare, scene-manager wait, asset loading
            // and input enabling.
            return RunInitializationAsync(session, ct, () =>
            {
                // Runs inside prepare, so it happens after the first cancellation and stop checks
                // and before any step is planned.
                LocalizationInitializer.ResetInitialization();
                ct.ThrowIfCancellationRequested();
                ZalraliaSceneManager.ZALRALIABoot(0);
            }, () => WaitForSceneManagerAsync(session, ct), () => OnBootAssetInitializer.InitializeAsync(session, ct),
                () => { PermanentActionMap.Instance.Enable(); });
        }

        internal async UniTask RunInitializationAsync(BootLoadSession session,
            CancellationToken ct, Action prepare, Func<UniTask> waitForSceneManager,
            Func<UniTask> initializeAssets, Action enableInput)
        {
            // The same source that InitializationTask exposes, so waiters see this run's outcome.
            var completion = _tcs ??= new UniTaskCompletionSource();
            var succeeded = false;
            try
            {
                ct.ThrowIfCancellationRequested();
                session.ThrowIfStopped();
                prepare();
                session.Plan("Startup assets", "SceneManager");
                // Both steps run at once; the asset step plans and runs its own steps inside the
                // same session.
                await UniTask.WhenAll(
                    session.RunStepAsync("SceneManager", waitForSceneManager, ct),
                    session.RunStepAsync("Startup assets", initializeAssets, ct));
                // Drained before the stop check, so the failure report includes every request that
                // had started.
                await session.DrainStartedRequestsAsync();
                ct.ThrowIfCancellationRequested();
                // A failure recorded by any step stops the session and is rethrown here, then
                // handled by the general catch below.
                if (session.IsStopped) throw new BootInitializationException(session.FirstFailure);
                enableInput();
                ct.ThrowIfCancellationRequested();
                session.Complete();
                succeeded = true;
                _isInitialized = true;
                completion.TrySetResult();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                await session.DrainStartedRequestsAsync();
                completion.TrySetCanceled(ct);
            }
            catch (Exception exception)
            {
                session.RecordFailure("Boot", exception);
                await session.DrainStartedRequestsAsync();
                completion.TrySetException(new BootInitializationException(session.FirstFailure));
            }
            finally
            {
                // Runs on every path, after the drains above.
                session.MarkDrained();
                // A failed boot keeps the object, so the report screen stays up; the Unity null
                // check covers an object already destroyed, as when destruction caused the
                // cancellation.
                if (succeeded || ct.IsCancellationRequested)
                {
                    if (this) Destroy(gameObject);
                }
            }
        }

        private static async UniTask WaitForSceneManagerAsync(BootLoadSession session,
            CancellationToken ct)
        {
            var scene = SceneManager.GetSceneByName("SceneManager");
            // An already loaded scene is reused; additive mode keeps the current scene loaded.
            if (!scene.isLoaded)
            {
                await SceneManager.LoadSceneAsync("SceneManager",
                    LoadSceneMode.Additive);
            }

            ct.ThrowIfCancellationRequested();
            // Also ends when the session stops, so a failed parallel step cannot leave this step
            // waiting on a scene manager that never becomes ready.
            await UniTask.WaitUntil(() => ZalraliaSceneManager.IsReady() || session.IsStopped,
                cancellationToken: ct);
        }

        private void OnDestroy()
        {
            // Pairs with the Activate call in Awake.
            BootLoadSession.Detach(_session);
        }

        private void Update()
        {
            if (_session == null || !_session.IsStopped) return;
            // Unlocks and shows the cursor once, when the failure screen first appears.
            if (!_failureInputActivated)
            {
                _failureInputActivated = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // Built the same way as in OnGUI, so input hit areas match the drawn boxes.
            var layout = new BootFailureControls.Layout(
                new Vector2(Screen.width, Screen.height));
            var c = BootFailureControls.Read(layout, Screen.height,
                Mouse.current, Keyboard.current, Gamepad.current);
            // Clamped to the range from the last OnGUI; before the first draw the maximum is 0, so
            // the scroll stays 0.
            _reportScroll = Mathf.Clamp(_reportScroll + c.WheelDelta, 0f, _reportMaxScroll);
            if (c.QuitRequested)
            {
                Application.Quit();
                // Skips the copy check on the frame the game quits.
                return;
            }
            if (c.CopyRequested)
            {
                try
                {
                    GUIUtility.systemCopyBuffer = _session.BuildReport();
                    _copyStatus = "Details copied.";
                }
                catch
                {
                    _copyStatus = "Could not copy. Please take a screenshot.";
                }
            }
        }

        /// <summary>
        /// Starts at -1 so the first draw builds the report whenever the session revision differs
        /// from it.
        /// </summary>
        private int _reportRevision = -1;

        private void OnGUI()
        {
            if (_session == null || !_session.IsStopped) return;

            var oldDepth = GUI.depth;
            var oldColor = GUI.color;
            // Draws over other IMGUI content; depth and color are restored in the finally block.
            GUI.depth = int.MinValue;
            try
            {
                var revision = _session.Revision;
                // OnGUI can run several times a frame, so the report is rebuilt only when the
                // session revision changes.
                if (_reportRevision != revision)
                {
                    _report = _session.BuildReport();
                    _reportRevision = revision;
                }
                _reportStyle ??= new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
                // Font size is screen height over 40, clamped to 14 to 24: 1080 gives 27, so 24;
                // 720 gives 18; 480 gives 12, so 14.
                _reportStyle.fontSize = Mathf.Clamp(Screen.height / 40, 14, 24);
                _buttonStyle ??= new GUIStyle(GUI.skin.button);
                _buttonStyle.fontSize = _reportStyle.fontSize;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                var layout = new BootFailureControls.Layout(
                    new Vector2(Screen.width, Screen.height));
                GUI.Label(layout.title, "STARTUP LOAD FAILED", _reportStyle);
                // The 12-pixel margin leaves room for the 4-pixel scrollbar drawn 6 pixels from
                // the right edge.
                var contentHeight = _reportStyle.CalcHeight(new GUIContent(_report),
                    Mathf.Max(1f, layout.report.width - 12f));
                // Scroll range is the overflow: content 900 high in a 600 area gives 300, and
                // content that fits gives 0.
                _reportMaxScroll = Mathf.Max(0f, contentHeight - layout.report.height);
                _reportScroll = Mathf.Clamp(_reportScroll, 0f, _reportMaxScroll);
                GUI.BeginGroup(layout.report);
                try
                {
                    // A negative y moves the label up inside the clipping group, which is how
                    // scrolling works.
                    GUI.Label(new Rect(0f, -_reportScroll, Mathf.Max(1f, layout.report.width - 12f),
                        contentHeight), _report, _reportStyle);
                    if (_reportMaxScroll > 0f)
                    {
                        // Bar height is the visible fraction of the area, at least 8: 600 by 600
                        // over 900 gives 400, and its top moves from 0 at scroll 0 to 200 at
                        // scroll 300.
                        var barHeight = Mathf.Max(8f, layout.report.height * layout.report.height / contentHeight);
                        var barY = (layout.report.height - barHeight) * _reportScroll / _reportMaxScroll;
                        GUI.DrawTexture(new Rect(layout.report.width - 6f, barY, 4f, barHeight),
                            Texture2D.whiteTexture);
                    }
                }
                finally
                {
                    GUI.EndGroup();
                }
                // These boxes are only drawn; their clicks and keys are read in Update through
                // BootFailureControls.
                GUI.Box(layout.copy, "Copy details [C / gamepad South]", _buttonStyle);
                GUI.Label(layout.status, _copyStatus ?? "Scroll: wheel / Page Up-Down / gamepad D-pad",
                    _reportStyle);
                GUI.Box(layout.quit, "Quit [Esc / gamepad East]", _buttonStyle);
            }
            finally
            {
                GUI.depth = oldDepth;
                GUI.color = oldColor;
            }
        }
    }
}
