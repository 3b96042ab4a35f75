/*
 * Loads the encyclopedia prefab into a mount point and moves one session through Unloaded,
 * Loading, IndexVisible or PageVisible, then Closing and back to Unloaded. A session host decides
 * whether a session may start. The prefab provider instantiates and releases the instance, and its
 * controller is initialized, given input wiring when it is an EncyclopediaUIController, and then
 * opened. A session generation number and the _loadInFlight flag let a close, disable or
 * re-initialize that happens mid-load leave the unload to the awaiting OpenAsync. CompleteCleanup
 * is the normal unload path, and ForceCleanup tears down unconditionally. Initialize or
 * ConfigureForTests must run first, or OpenAsync returns Rejected.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.Interaction;
using UI.OfficeUI;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// 図鑑Prefabの読込、表示状態、閉じる操作を管理する。
    /// </summary>
    public sealed class EncyclopediaUILoader : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        [SerializeField] private Transform _mountPoint;
        /// <summary>
        /// Passed unchanged to the Addressables provider. A blank address makes InstantiateAsync
        /// throw, which OpenAsync reports as Failed.
        /// </summary>
        [SerializeField] private string _encyclopediaPrefabAddress = "Assets/Prefab/UI/CommonUI/Encyclopedia/EncyclopediaUI.prefab";
        /// <summary>
        /// Supplies the generation owner for instantiation, plus the canvas and raycaster for the
        /// controller's navigation.
        /// </summary>
        [SerializeField] private UIInputView _navigationHostView;

        private IEncyclopediaPrefabProvider _prefabProvider;
        private IEncyclopediaSessionHost _sessionHost;
        private ICommonUIOverlayCloseRequestHandler _closeRequestHandler;
        /// <summary>
        /// Holds the loaded root and its controller once loading succeeds. It is reset to default
        /// whenever the session unloads.
        /// </summary>
        private EncyclopediaInstanceHandle _instance;
        /// <summary>
        /// Linked to the caller's token and the destroy token. BeginClose cancels it to interrupt a
        /// load or an open.
        /// </summary>
        private CancellationTokenSource _sessionCancellation;
        /// <summary>
        /// Created per session and completed when the session returns to Unloaded.
        /// WaitUntilUnloadedAsync hands out its task.
        /// </summary>
        private UniTaskCompletionSource _unloadedCompletion;
        /// <summary>
        /// OpenAsync and ForceCleanup both increment this. CompleteCleanup and the finally block in
        /// OpenAsync act only when their captured value still matches.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// True only while InstantiateAsync is awaited. Close and ForceCleanup leave cleanup or
        /// disposal to OpenAsync during that window.
        /// </summary>
        private bool _loadInFlight;
        private bool _isInitialized;

        /// <summary>
        /// Input bodyとして選択する現在表示中の図鑑Graphicを返す。
        /// </summary>
        public Graphic InputBodyGraphic => (_instance.Controller as EncyclopediaUIController)?.InputBodyGraphic;

        public EncyclopediaShellState State { get; private set; }
        /// <summary>
        /// Loading and Closing also count as active.
        /// </summary>
        public bool IsActive => State != EncyclopediaShellState.Unloaded;

        /// <summary>
        /// Prefab providerと開始contextを検証して初期化する。
        /// </summary>
        public void Initialize(
            EncyclopediaSceneContext context,
            OfficeCancelSubActionRouter officeCancelRouter,
            Func<bool> canOpen,
            ICommonUIOverlayCloseRequestHandler closeRequestHandler = null)
        {
            // Tears down any previous session before the provider and host are replaced.
            ForceCleanup();
            _prefabProvider = new AddressableEncyclopediaPrefabProvider(
                _navigationHostView.GenerationOwner,
                _encyclopediaPrefabAddress);
            // A None context leaves the host null, which makes _isInitialized false and causes
            // every OpenAsync to return Rejected.
            _sessionHost = context == EncyclopediaSceneContext.None
                ? null
                : new CommonOverlayEncyclopediaSessionHost(context, canOpen);
            _closeRequestHandler = closeRequestHandler;
            // _mountPoint goes through Unity's bool conversion, so an unassigned or destroyed
            // transform fails the check.
            _isInitialized = _prefabProvider != null && _sessionHost != null && _mountPoint;
            if (!_isInitialized)
            {
                Debug.LogError("EncyclopediaUILoader dependencies are not assigned.", this);
            }
        }

        /// <summary>
        /// テストでprefabまたはSessionHostをDIする。
        /// </summary>
        public void ConfigureForTests(
            IEncyclopediaPrefabProvider prefabProvider,
            IEncyclopediaSessionHost sessionHost,
            Transform mountPoint = null)
        {
            ForceCleanup();
            _prefabProvider = prefabProvider ?? throw new ArgumentNullException(nameof(prefabProvider));
            _sessionHost = sessionHost ?? throw new ArgumentNullException(nameof(sessionHost));
            _closeRequestHandler = null;
            // Without a mount point, instances are parented to this loader's own transform.
            _mountPoint = mountPoint ? mountPoint : transform;
            _isInitialized = true;
        }

        /// <summary>
        /// 図鑑インデックスを開く。
        /// </summary>
        public UniTask<EncyclopediaOpenResult> OpenIndexAsync(
            CancellationToken cancellationToken = default)
        {
            return OpenAsync(EncyclopediaOpenRequest.Index, cancellationToken);
        }

        /// <summary>
        /// 活動中Sessionのunload完了を待つ。
        /// </summary>
        public UniTask WaitUntilUnloadedAsync()
        {
            // Completes at once when no session is active or no completion source exists.
            return State == EncyclopediaShellState.Unloaded || _unloadedCompletion == null
                ? UniTask.CompletedTask
                : _unloadedCompletion.Task;
        }

        /// <summary>
        /// 図鑑Prefabを読み込み、指定ページを開く。
        /// </summary>
        public async UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken = default)
        {
            if (!_isInitialized || _prefabProvider == null || _sessionHost == null)
            {
                return EncyclopediaOpenResult.Rejected;
            }
            // A reopen during Closing waits for the unload to finish. If the caller cancels
            // meanwhile, the exception is thrown before the try block, so it reaches the caller
            // instead of becoming Canceled.
            if (State == EncyclopediaShellState.Closing)
            {
                await WaitUntilUnloadedAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Loading, IndexVisible and PageVisible all return AlreadyOpen without changing
            // anything.
            if (State != EncyclopediaShellState.Unloaded)
            {
                return EncyclopediaOpenResult.AlreadyOpen;
            }
            try
            {
                // If the host refuses, nothing changes. If TryEnter throws, Exit is called to undo
                // any partial entry and the result is Failed.
                if (!_sessionHost.TryEnter(this))
                {
                    return EncyclopediaOpenResult.Rejected;
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                _sessionHost.Exit(this);
                return EncyclopediaOpenResult.Failed;
            }
            // State, the completion source and the cancellation source are set before the first
            // await, so a Close arriving during load finds a session to cancel.
            var generation = ++_sessionGeneration;
            State = EncyclopediaShellState.Loading;
            _unloadedCompletion = new UniTaskCompletionSource();
            var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, this.GetCancellationTokenOnDestroy());
            _sessionCancellation = sessionCancellation;
            // localHandle owns the instance until it moves to _instance, and the catch blocks
            // release only localHandle. An instance is therefore released either there or by
            // CompleteCleanup, never by both.
            var localHandle = new EncyclopediaInstanceHandle();
            _loadInFlight = true;
            try
            {
                localHandle = await _prefabProvider.InstantiateAsync(_mountPoint, sessionCancellation.Token);
                _loadInFlight = false;
                // A newer generation, a Closing state from BeginClose, or a cancelled token all
                // mean the load outlived its session. The new instance is dropped and the session
                // unloaded.
                if (generation != _sessionGeneration || State != EncyclopediaShellState.Loading ||
                    sessionCancellation.IsCancellationRequested)
                {
                    ReleaseLocalHandle(localHandle);
                    localHandle = default;
                    CompleteCleanup(generation);
                    return EncyclopediaOpenResult.Canceled;
                }
                // Throwing here is caught below and reported as Failed.
                if (!localHandle.IsValid)
                {
                    throw new InvalidOperationException("The Encyclopedia UI prefab has no valid controller.");
                }

                _instance = localHandle;
                // Cleared once ownership moves, so the catch blocks will not release _instance.
                localHandle = default;
                // The controller closes through RequestCloseFromContent, and its state reports
                // pass through HandleInstanceStateChanged.
                _instance.Controller.Initialize(_sessionHost.Context, RequestCloseFromContent, HandleInstanceStateChanged);
                // Other controller types skip input setup and publication.
                if (_instance.Controller is EncyclopediaUIController indexController)
                {
                    if (!_navigationHostView)
                        throw new InvalidOperationException("Encyclopedia navigation host is missing.");
                    indexController.InitializeInput(
                        UIInputCoordinator.Current,
                        _navigationHostView.Canvas,
                        _navigationHostView.Raycaster);
                    UIInputFactory.Publish(
                        _navigationHostView.GenerationOwner,
                        indexController.gameObject);
                }
                // If the controller's open does not succeed, its result is returned after
                // BeginClose and CompleteCleanup unload the session.
                var result = await _instance.Controller.OpenAsync(request, sessionCancellation.Token);
                if (result != EncyclopediaOpenResult.Succeeded)
                {
                    BeginClose();
                    CompleteCleanup(generation);
                    return result;
                }
                // The controller may already have set State through HandleInstanceStateChanged,
                // and that value is kept. If a close began meanwhile, State stays Closing and the
                // finally block unloads even though Succeeded is returned.
                if (State == EncyclopediaShellState.Loading)
                {
                    State = request.Page == EncyclopediaPageID.Index
                        ? EncyclopediaShellState.IndexVisible
                        : EncyclopediaShellState.PageVisible;
                }
                return EncyclopediaOpenResult.Succeeded;
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation from instantiation or from the controller's open. It
                // releases whatever localHandle still holds.
                ReleaseLocalHandle(localHandle);
                CompleteCleanup(generation);
                return EncyclopediaOpenResult.Canceled;
            }
            catch (Exception exception)
            {
                ReleaseLocalHandle(localHandle);
                Debug.LogException(exception, this);
                CompleteCleanup(generation);
                return EncyclopediaOpenResult.Failed;
            }
            finally
            {
                // _loadInFlight is cleared only if this call still owns the session. ForceCleanup
                // has already cleared it otherwise.
                if (generation == _sessionGeneration)
                {
                    _loadInFlight = false;
                }
                // ForceCleanup skips disposing the cancellation source while a load is in flight,
                // so a superseded call disposes its own source here.
                if (generation != _sessionGeneration)
                {
                    sessionCancellation.Dispose();
                }
                // Any session of this generation still in Loading or Closing on exit is unloaded,
                // so no path leaves the loader stuck between states.
                if (generation == _sessionGeneration &&
                    (State == EncyclopediaShellState.Loading || State == EncyclopediaShellState.Closing))
                {
                    CompleteCleanup(generation);
                }
            }
        }

        /// <summary>
        /// Common UIの閉じる操作を受け取り、現在の階層を戻る。
        /// </summary>
        public bool TryHandleCancelSubActionFromCommonUI()
        {
            // A null host counts as routing cancels externally, so the call returns false and
            // leaves the input unhandled.
            if (!IsActive || (_sessionHost?.RoutesCancelExternally ?? true))
                return false;
            HandleBackOrClose();
            return true;
        }

        /// <summary>
        /// A close during instantiation only marks Closing and cancels. The awaiting OpenAsync then
        /// finishes the unload.
        /// </summary>
        public void Close()
        {
            if (!BeginClose())
            {
                return;
            }
            if (!_loadInFlight)
            {
                CompleteCleanup(_sessionGeneration);
            }
        }

        /// <summary>
        /// Unlike the Common UI entry point, this one does not check RoutesCancelExternally.
        /// </summary>
        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            if (!IsActive)
            {
                return;
            }
            HandleBackOrClose();
        }

        private void HandleBackOrClose()
        {
            // While loading or closing, Back always closes and never reaches the controller.
            if (State == EncyclopediaShellState.Loading || State == EncyclopediaShellState.Closing)
            {
                RequestCloseFromContent();
                return;
            }
            // The controller consumes Back first, for example to go from a page to the index. Only
            // a false result or a missing controller closes the session.
            if (_instance.Controller?.TryHandleBack() == true)
            {
                return;
            }
            RequestCloseFromContent();
        }

        /// <summary>
        /// With a handler set, the overlay decides when to close. Otherwise Close runs directly.
        /// </summary>
        private void RequestCloseFromContent()
        {
            if (_closeRequestHandler != null)
            {
                _closeRequestHandler.RequestClose(CommonUIOverlayContent.Encyclopedia);
                return;
            }
            Close();
        }

        /// <summary>
        /// Returns false only when no session exists. A second call while Closing returns true
        /// without cancelling again.
        /// </summary>
        private bool BeginClose()
        {
            if (State == EncyclopediaShellState.Unloaded)
            {
                return false;
            }
            if (State == EncyclopediaShellState.Closing)
            {
                return true;
            }
            State = EncyclopediaShellState.Closing;
            _sessionCancellation?.Cancel();
            return true;
        }

        /// <summary>
        /// Reports from the controller are ignored once closing starts, so they cannot move State
        /// away from Closing or Unloaded.
        /// </summary>
        private void HandleInstanceStateChanged(EncyclopediaShellState state)
        {
            if (State == EncyclopediaShellState.Unloaded || State == EncyclopediaShellState.Closing)
            {
                return;
            }
            State = state;
        }

        /// <summary>
        /// The order is: shut down the controller, release the instance, dispose the cancellation
        /// source, exit the host, set Unloaded, then wake waiters. A stale generation does nothing.
        /// </summary>
        private void CompleteCleanup(int generation)
        {
            if (generation != _sessionGeneration)
            {
                return;
            }
            if (_instance.Controller != null)
            {
                // A throwing Shutdown is logged, so release, host exit and waiter completion still
                // happen.
                try
                {
                    _instance.Controller.Shutdown();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, this);
                }
            }
            if (_instance.IsValid)
            {
                _prefabProvider?.Release(_instance);
            }
            _instance = default;
            _sessionCancellation?.Dispose();
            _sessionCancellation = null;
            _sessionHost?.Exit(this);
            State = EncyclopediaShellState.Unloaded;
            _unloadedCompletion?.TrySetResult();
            _unloadedCompletion = null;
        }

        private void ReleaseLocalHandle(EncyclopediaInstanceHandle handle)
        {
            if (handle.IsValid)
            {
                _prefabProvider?.Release(handle);
            }
        }

        /// <summary>
        /// Bumps the generation so any awaiting OpenAsync treats its session as gone. Unlike
        /// CompleteCleanup, it runs without a generation check.
        /// </summary>
        private void ForceCleanup()
        {
            ++_sessionGeneration;
            var sessionCancellation = _sessionCancellation;
            _sessionCancellation = null;
            sessionCancellation?.Cancel();
            if (_instance.Controller != null)
            {
                _instance.Controller.Shutdown();
            }
            if (_instance.IsValid)
            {
                _prefabProvider?.Release(_instance);
            }
            _instance = default;
            // While a load is awaited, that OpenAsync still holds the source and disposes it in
            // its finally block.
            if (!_loadInFlight)
            {
                sessionCancellation?.Dispose();
            }
            _sessionHost?.Exit(this);
            State = EncyclopediaShellState.Unloaded;
            _unloadedCompletion?.TrySetResult();
            _unloadedCompletion = null;
            _loadInFlight = false;
        }

        /// <summary>
        /// Disabling the loader unloads any session, including one still loading.
        /// </summary>
        private void OnDisable()
        {
            ForceCleanup();
        }

        private void OnDestroy()
        {
            ForceCleanup();
        }

        private sealed class AddressableEncyclopediaPrefabProvider : IEncyclopediaPrefabProvider
        {
            private readonly string _address;
            private readonly UIInputOwner _generationOwner;

            public AddressableEncyclopediaPrefabProvider(UIInputOwner generationOwner, string address)
            {
                // A null owner throws immediately, which also aborts Initialize.
                _generationOwner = generationOwner ??
                    throw new ArgumentNullException(nameof(generationOwner));
                _address = address;
            }

            public async UniTask<EncyclopediaInstanceHandle> InstantiateAsync(
                Transform parent,
                CancellationToken cancellationToken)
            {
                if (string.IsNullOrWhiteSpace(_address))
                {
                    throw new InvalidOperationException("The Encyclopedia UI Addressable address is invalid.");
                }

                var instance = await UIInputFactory.CreateAddressableAsync(
                    _generationOwner,
                    _address,
                    parent,
                    cancellationToken);

                // The root must carry the controller. If it does not, the instance is released
                // before throwing so it does not stay in the scene.
                if (!instance.TryGetComponent(out EncyclopediaUIController controller))
                {
                    AddressableSystems.AddressablesLoader.ReleaseInstance(instance);
                    throw new InvalidOperationException(
                        "EncyclopediaUIController is not attached to the Encyclopedia UI prefab root.");
                }

                return new EncyclopediaInstanceHandle(instance, controller);
            }

            public void Release(EncyclopediaInstanceHandle handle)
            {
                // Unity's null check skips roots that are already destroyed.
                if (handle.Root)
                {
                    AddressableSystems.AddressablesLoader.ReleaseInstance(handle.Root);
                }
            }
        }

        /// <summary>
        /// Tracks whether a session is entered. A null canOpen lets every entry through.
        /// </summary>
        private sealed class CommonOverlayEncyclopediaSessionHost : IEncyclopediaSessionHost
        {
            private readonly EncyclopediaSceneContext _context;
            private readonly Func<bool> _canOpen;
            private bool _entered;

            public CommonOverlayEncyclopediaSessionHost(
                EncyclopediaSceneContext context,
                Func<bool> canOpen)
            {
                _context = context;
                _canOpen = canOpen;
            }

            public EncyclopediaSceneContext Context => _context;
            /// <summary>
            /// Always false, so TryHandleCancelSubActionFromCommonUI handles Back inside the
            /// loader.
            /// </summary>
            public bool RoutesCancelExternally => false;

            public bool TryEnter(IOfficeCancelSubActionTarget cancelTarget)
            {
                if (!(_canOpen?.Invoke() ?? true))
                {
                    return false;
                }
                _entered = true;
                return true;
            }

            public void Exit(IOfficeCancelSubActionTarget cancelTarget)
            {
                // Calling Exit without a prior entry does nothing.
                if (!_entered)
                {
                    return;
                }
                _entered = false;
            }
        }
    }
}
