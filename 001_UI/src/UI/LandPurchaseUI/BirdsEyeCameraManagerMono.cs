/*
 * Runs a top-down land-browsing mode for the player. Setup wires a shared GridIndex into the input
 * owner, the purchase UI and a hidden follower. TryOpen checks state and hands off to
 * OpenInternal, which blocks player movement and subscribes to grid moves, so each move refocuses
 * the birds-eye camera through BirdsEyeCameraMover and refreshes the price, ownership and summary
 * views. Closing goes through RequestClose, which defers to a registered CloseRequestLease if
 * there is one, or through DropMomoko, which also moves the player to the focused grid; both paths
 * end in CloseInternal. The _isOnBirdsEyeView and _isClosingBirdsEyeView flags gate the open,
 * close and drop paths, and Setup must run before any open.
 */
using System;
using Animator.Spine.Momoko;
using Cysharp.Threading.Tasks;
using GameState;
using Harvestable;
using Input.PlayerAction;
using Map;
using R3;
using Sounds;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Map.Ownership;
using Player;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.LandPurchaseUI
{
    /// <summary>
    /// Unity adds a BirdsEyeViewInputManager when this component is added, but the serialized
    /// reference below must still be assigned, because Setup throws if it is missing.
    /// </summary>
    [RequireComponent(typeof(BirdsEyeViewInputManager))]
    public class BirdsEyeCameraManagerMono : MonoBehaviour
    {
        [SerializeField] LandPurchaseUIManager _landPurchaseUIManager;
        [SerializeField] BirdsEyeViewInputManager _birdsEyeViewInputManager;
        [SerializeField] Button _backToFactoryButton;
        [SerializeField] GameObject _objectMapButton;
        [SerializeField] PlayerInput _playerInput;
        [SerializeField] PlayerMover _playerMover;

        [Header("DropMomoko")]
        [SerializeField] GameObject _dropMomokoUI;
        [SerializeField] TextMeshProUGUI _dropMomokoHeader;
        [SerializeField] PlayerDropAnimation _playerDropAnimation;
        [SerializeField] Animator.PlayerFacialAnimator _playerFacialAnimator;
        /// <summary>
        /// Keeps values saved under the old field name when the scene or prefab is loaded.
        /// </summary>
        [FormerlySerializedAs("_harvestableSummaryCreator")]
        [SerializeField] MapObjectSummaryCreator _mapObjectSummaryCreator;
        /// <summary>
        /// Set to true by SetFocus on the first grid that resolves, and cleared by ResetFocus and
        /// FinalizeClosedView.
        /// </summary>
        bool _isOnBirdsEyeView;
        ActionTagTextBinding _dropMomokoTextBinding;
        bool _isSetup;

        public bool IsOnBirdsEyeView() => _isOnBirdsEyeView;
        public bool IsSetup => _isSetup;

        GridManager _gridManager;

        GridIndex _gridIndex;
        IDisposable _gridMoveSubscription;

        BirdsEyeCameraMover _cameraMover;
        ParentGrid _birdEyeCameraPosGrid;
        /// <summary>
        /// Captured once in Setup; drop targets are offsets from this point, not from wherever the
        /// player is when the drop happens.
        /// </summary>
        Vector3 _initialPlayerPosition;
        /// <summary>
        /// True from the point a close is committed in CloseInternal until FinalizeClosedView, so
        /// reopening and purchase refreshes are refused during the camera return.
        /// </summary>
        bool _isClosingBirdsEyeView;
        /// <summary>
        /// Held from OpenInternal until a normal close finishes, or until the drop-hole exit is
        /// started.
        /// </summary>
        IDisposable _movementBlock;
        /// <summary>
        /// At most one lease at a time; while it exists, RequestClose calls its callback instead of
        /// closing directly.
        /// </summary>
        CloseRequestLease _closeRequestOwner;

        void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        }

        void OnDisable()
        {
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        void OnDestroy()
        {
            // Clears the lease owner and releases any held movement block when the component is
            // destroyed.
            _closeRequestOwner?.Dispose();
            ReleaseMovementBlock();
        }

        public void Setup(GridManager gridManager, GameStateManager gameStateManager)
        {
            // All drop dependencies are checked up front, so the drop methods can dereference them
            // later without checks.
            if (!_playerInput || !_playerMover || !_dropMomokoUI || !_dropMomokoHeader || !_playerDropAnimation || !_playerFacialAnimator)
                throw new NullReferenceException("DropMomoko dependencies are not assigned.");
            _cameraMover = new BirdsEyeCameraMover();
            _initialPlayerPosition = _playerMover.transform.position;
            SetDropMomokoView(false);
            _gridManager = gridManager;
            // The index starts at address (0,0) and this one instance is shared with the input
            // owner, the purchase UI and GridIndexSetter, so a move made by any of them drives the
            // same state.
            _gridIndex = new GridIndex(new Vector2Int(0, 0), gridManager);

            if (!_birdsEyeViewInputManager)
                throw new InvalidOperationException("BirdsEye input owner must be assigned.");
            _birdsEyeViewInputManager.Setup(_gridIndex, this, gameStateManager);
            _landPurchaseUIManager.Setup(gridManager, _gridIndex, gridManager.LandPurchaseManager);

            // AddTo ties the R3 subscription to this component's lifetime.
            gridManager.LandPurchaseManager.OnPurchased
                .Subscribe(OnLandPurchased)
                .AddTo(this);

            // Uses the destroy token so that a close started from the button is cancelled if this
            // object is destroyed.
            _backToFactoryButton?.onClick.AddListener(() => RequestClose(this.GetCancellationTokenOnDestroy()));
            // Created as a child so it is destroyed along with this component; it keeps the index
            // following the player while the view is closed.
            var gridIndexUpdater = new GameObject("BirdsEyeGridIndexUpdater").AddComponent<GridIndexSetter>();
            gridIndexUpdater.transform.SetParent(transform, false);
            gridIndexUpdater.Setup(() => _isOnBirdsEyeView, _gridIndex, _landPurchaseUIManager.SetPrice);
            _isSetup = true;
            _backToFactoryButton?.gameObject.SetActive(false);
        }

        public void Open(Vector3 position)
        {
            TryOpen(position, InGameWindowPresentationContext.Gameplay);
        }

        public bool TryOpenAtPlayer(InGameWindowPresentationContext presentationContext)
        {
            // Returns false when no player mover is assigned, instead of throwing.
            return _playerMover && TryOpen(_playerMover.transform.position, presentationContext);
        }

        /// <summary>
        /// Returns false while a close is in progress and true if the view is already open, so
        /// repeated calls do no harm. Input ownership is requested only after the world position
        /// resolves to a grid, so a failed lookup leaves input untouched. The final result is
        /// _isOnBirdsEyeView, which is true only if MoveGrid found the grid and SetFocus ran.
        /// </summary>
        bool TryOpen(Vector3 position, InGameWindowPresentationContext presentationContext)
        {
            if (_isClosingBirdsEyeView)
                return false;

            if (_isOnBirdsEyeView)
                return true;

            if (!InGameWindowOpenPolicy.CanOpen(presentationContext))
                return false;

            if (!_isSetup || !_gridManager)
                return false;
            var positionParentGrid = _gridManager.GetParentGridFromWorldPosition(position);

            if (positionParentGrid == null)
                return false;

            if (!_birdsEyeViewInputManager.TryEnterBirdsEyeView())
                return false;

            _gridIndex?.SetCurrent(positionParentGrid.Address);
            OpenInternal();
            return _isOnBirdsEyeView;
        }

        void OpenInternal()
        {
            if (!_isSetup) return;
            // The null-coalescing assignment reuses a block that is still held rather than
            // stacking a second one.
            _movementBlock ??= _playerInput.AcquireMovementBlock();

            // Stored so FinalizeClosedView can dispose it on close; AddTo also disposes it on
            // destroy.
            _gridMoveSubscription = _gridIndex.OnMove
                .Subscribe(MoveGrid)
                .AddTo(this);

            // Focuses the current address straight away instead of waiting for the next OnMove
            // emission.
            MoveGrid(_gridIndex.GetCurrent());

            _objectMapButton?.gameObject.SetActive(false);
            _backToFactoryButton?.gameObject.SetActive(true);
        }

        /// <summary>
        /// An address with no grid clears the focused grid, which hides the drop UI and stops
        /// FixedUpdate repricing, but the camera stays where it was. Otherwise the camera moves
        /// first, and the focused grid is stored before RefreshDropMomokoView, because that method
        /// reads it.
        /// </summary>
        void MoveGrid(Vector2Int address)
        {
            var parentGrid = _gridManager.GetParentGrid(address);

            if (parentGrid == null)
            {
                _birdEyeCameraPosGrid = null;
                RefreshDropMomokoView();
                return;
            }

            SetFocus(parentGrid.GetObject().transform.position);
            UISoundPlayer.Instance?.PlayRotateSE();
            _mapObjectSummaryCreator.RefreshView(parentGrid);
            _birdEyeCameraPosGrid = parentGrid;

            _landPurchaseUIManager.SetPrice(parentGrid);
            _landPurchaseUIManager.SetPurchasedView(parentGrid.IsOwn);
            RefreshDropMomokoView();
        }

        void OnLandPurchased(ParentGrid purchasedGrid)
        {
            // Ignores purchases of other grids and any purchase that arrives while closed or
            // closing.
            if (!_isOnBirdsEyeView || _isClosingBirdsEyeView || purchasedGrid != _birdEyeCameraPosGrid)
                return;

            _landPurchaseUIManager.SetPurchasedView(true);
            RefreshDropMomokoView();
        }

        void FixedUpdate()
        {
            // Reprices the focused grid on every physics step while the view is open, so price
            // changes show without moving.
            if (!_isOnBirdsEyeView || !_isSetup || _birdEyeCameraPosGrid == null)
                return;
            
            _landPurchaseUIManager.SetPrice(_birdEyeCameraPosGrid);
        }

        public IDisposable OwnCloseRequests(Action close)
        {
            // A second owner throws until the first lease is disposed.
            if (_closeRequestOwner != null)
                throw new InvalidOperationException("BirdsEye close already has an owner.");
            return _closeRequestOwner = new CloseRequestLease(this, close);
        }

        public void RequestClose(System.Threading.CancellationToken token)
        {
            if (_closeRequestOwner != null)
                _closeRequestOwner.Close();
            else
                Close(token).Forget();
        }

        public async UniTask Close(System.Threading.CancellationToken token)
        {
            // Returns without doing anything when not set up, not open or already closing, or when
            // the input owner refuses to begin a normal return.
            if (!_isSetup || !_isOnBirdsEyeView || _isClosingBirdsEyeView)
                return;
            if (!_birdsEyeViewInputManager.TryBeginNormalCameraReturn()) return;

            await CloseInternal(null, token);
        }

        internal bool CanRequestDropMomoko()
        {
            // The player's CanEnterHole state and the grid's ownership are both passed to the
            // input owner, which makes the final decision.
            return _isSetup
                && !_isClosingBirdsEyeView
                && _isOnBirdsEyeView
                && _birdEyeCameraPosGrid != null
                && _playerDropAnimation
                && _birdsEyeViewInputManager
                && _birdsEyeViewInputManager.CanDisplayDropMomoko(_birdEyeCameraPosGrid.IsOwn, _playerDropAnimation.CanEnterHole);
        }

        public async UniTask DropMomoko(System.Threading.CancellationToken token)
        {
            // The grid is captured before the check and passed on as the drop target.
            var mapObject = _birdEyeCameraPosGrid;
            if (!CanRequestDropMomoko())
                return;

            if (!_birdsEyeViewInputManager.TryBeginDropCameraReturn(
                    mapObject,
                    _playerDropAnimation.CanEnterHole,
                    out var dropRequest))
            {
                return;
            }

            await CloseInternal(dropRequest, token);
        }

        /// <summary>
        /// A null request means a normal close. In the first phase only the drop commit can fail;
        /// on refusal or cancellation the input state is rolled back and nothing else has changed
        /// yet. After that, three flags record progress so the finally block can finish the view
        /// and recover input from whichever step threw.
        /// </summary>
        async UniTask CloseInternal(DropMomokoRequest request, System.Threading.CancellationToken token)
        {
            var isDrop = request != null;

            try
            {
                token.ThrowIfCancellationRequested();
                if (isDrop && !_birdsEyeViewInputManager.TryCommitDropMomoko(
                        request, _birdEyeCameraPosGrid, _playerDropAnimation.CanEnterHole))
                {
                    _birdsEyeViewInputManager.RollbackDropCameraReturn(request);
                    return;
                }
            }
            catch
            {
                if (isDrop) _birdsEyeViewInputManager.RollbackDropCameraReturn(request);
                throw;
            }
            // The target is only used on the drop path; Vector3.zero is never applied for a normal
            // close.
            var targetPosition = isDrop
                ? DropMomokoPositionCalculator.Calculate(_initialPlayerPosition, request.Target.Address)
                : Vector3.zero;
            // Set only after the commit succeeds, so the rollback paths above never leave the
            // closing flag raised.
            _isClosingBirdsEyeView = true;
            SetDropMomokoView(false);

            var dropCommitted = false;
            var viewFinalized = false;
            var inputTransitionCompleted = false;
            try
            {
                if (isDrop)
                {
                    _playerDropAnimation.EnterHoleWithRandomLandingVoice();
                    _playerMover.transform.position = targetPosition;
                    _playerMover.OnMove(targetPosition);
                    // Set before the camera await so finally knows the player has already moved;
                    // if a later step throws without cancellation, the hole exit is still
                    // requested.
                    dropCommitted = true;
                }

                // The return sound plays only for a normal close.
                await ResetFocus(token, !isDrop);
                token.ThrowIfCancellationRequested();
                FinalizeClosedView();
                viewFinalized = true;
                // On a drop, RequestDropHoleExit is handed to the input owner as its callback, and
                // the movement block stays held until that callback runs. A false result throws so
                // that the finally recovery runs.
                if (!_birdsEyeViewInputManager.CompleteCameraReturn(
                        isDrop,
                        isDrop ? RequestDropHoleExit : null))
                {
                    throw new InvalidOperationException(
                        "DropMomoko input state could not complete the camera return.");
                }
                // Normal closes release the block here; drop closes release it in
                // RequestDropHoleExit.
                if (!isDrop) ReleaseMovementBlock();
                inputTransitionCompleted = true;
            }
            finally
            {
                // The view is always finalized. If the input transition did not complete, input
                // state is recovered, and the hole exit or block release happens only when the
                // token was not cancelled.
                if (!viewFinalized) FinalizeClosedView();
                if (!inputTransitionCompleted)
                {
                    _birdsEyeViewInputManager.RecoverCameraReturn();
                    if (dropCommitted && !token.IsCancellationRequested)
                        RequestDropHoleExit();
                    else if (!token.IsCancellationRequested)
                        ReleaseMovementBlock();
                }
            }
        }

        /// <summary>
        /// Disposing the move subscription means later index moves made by GridIndexSetter no
        /// longer move the camera. The summary is then shown for the grid the player stands on, and
        /// both view flags are cleared.
        /// </summary>
        void FinalizeClosedView()
        {
            _gridMoveSubscription?.Dispose();
            _gridMoveSubscription = null;

            if (_playerMover)
            {
                var currentParentGrid = _playerMover.GetOnPlayerParentGrid();
                _mapObjectSummaryCreator.RefreshView(currentParentGrid);
            }

            _birdEyeCameraPosGrid = null;
            _isOnBirdsEyeView = false;
            if (_objectMapButton) _objectMapButton.SetActive(true);
            if (_backToFactoryButton) _backToFactoryButton.gameObject.SetActive(false);
            _isClosingBirdsEyeView = false;
        }

        void RequestDropHoleExit()
        {
            // The exit animation is started without being awaited, and movement is released right
            // away.
            ExitDropHoleAsync().Forget();
            ReleaseMovementBlock();
        }

        void ReleaseMovementBlock()
        {
            _movementBlock?.Dispose();
            _movementBlock = null;
        }

        /// <summary>
        /// Swallows cancellation only when it comes from this object's destroy token; any other
        /// exception propagates through Forget.
        /// </summary>
        async UniTask ExitDropHoleAsync()
        {
            if (!_playerDropAnimation)
                return;

            var destroyToken = this.GetCancellationTokenOnDestroy();
            try
            {
                await _playerDropAnimation.ExitFromHoleByPlayerInput(
                    destroyToken,
                    () => _playerFacialAnimator.SetFaceSetOgege(2));

                // Re-evaluates the drop UI after the exit animation finishes.
                RefreshDropMomokoView();
            }
            catch (OperationCanceledException)
                when (destroyToken.IsCancellationRequested)
            {
            }
        }

        void OnSelectedLocaleChanged(UnityEngine.Localization.Locale _)
        {
            // Hidden headers are skipped; SetDropMomokoView rebuilds the header the next time the
            // UI is shown.
            if (!_isSetup || !_dropMomokoUI.activeSelf)
                return;

            RefreshDropMomokoHeader();
        }

        void SetDropMomokoView(bool isVisible)
        {
            _dropMomokoUI.SetActive(isVisible);
            if (isVisible)
                RefreshDropMomokoHeader();
        }

        /// <summary>
        /// A missing focused grid counts as not owned. The view is toggled only when visibility
        /// changes, so the header is not rebuilt on every call.
        /// </summary>
        public void RefreshDropMomokoView()
        {
            if (!_isSetup || !_dropMomokoUI || _birdsEyeViewInputManager == null)
                return;

            var visible = _birdsEyeViewInputManager.CanDisplayDropMomoko(
                _birdEyeCameraPosGrid?.IsOwn ?? false,
                _playerDropAnimation && _playerDropAnimation.CanEnterHole);
            if (_dropMomokoUI.activeSelf != visible)
                SetDropMomokoView(visible);
        }

        void RefreshDropMomokoHeader()
        {
            var template = LocalizedTextGetter.GetMessageData("DropMomoko");
            // The localized template is followed by an action tag; the binding is kept in
            // _dropMomokoTextBinding and reused across refreshes, and each result is written to
            // the header through the callback.
            ActionTagTextBinding.SetText(
                ref _dropMomokoTextBinding,
                this,
                template + "<action/dropMomoko>",
                text =>
                {
                    if (_dropMomokoHeader) _dropMomokoHeader.SetText(text);
                });
        }

        /// <summary>
        /// A lease that hands closing of the view to an outside callback; disposing it clears the
        /// owner only if it is still the current lease, so a stale lease cannot remove a newer one.
        /// </summary>
        class CloseRequestLease : IDisposable
        {
            readonly BirdsEyeCameraManagerMono _owner;
            readonly Action _close;

            public CloseRequestLease(BirdsEyeCameraManagerMono owner, Action close)
            {
                _owner = owner;
                _close = close ?? throw new ArgumentNullException(nameof(close));
            }
            public void Close() => _close();
            public void Dispose()
            {
                if (_owner._closeRequestOwner == this) _owner._closeRequestOwner = null;
            }
        }

        void SetFocus(Vector3 focusPosition)
        {
            _cameraMover.SetFocus(focusPosition);
            _isOnBirdsEyeView = true;
        }

        /// <summary>
        /// The flag is cleared only after the camera await completes; if that await is cancelled,
        /// FinalizeClosedView clears it instead.
        /// </summary>
        async UniTask ResetFocus(System.Threading.CancellationToken token, bool playReturnSound)
        {
            token.ThrowIfCancellationRequested();
            await _cameraMover.ResetFocus(token, playReturnSound);
            _isOnBirdsEyeView = false;
        }

        /// <summary>
        /// Keeps the shared grid index and price on the player's current grid while the birds-eye
        /// view is closed. It does nothing until Setup supplies the delegates.
        /// </summary>
        class GridIndexSetter : MonoBehaviour
        {
            Func<bool> _isOnBirdsEyeView;
            Func<ParentGrid> _getParentGridFromPlayerPosition;
            Action<Vector2Int> _setGridIndex;
            Action<ParentGrid> _setPrice;

            public void Setup(Func<bool> isOnBirdsEyeView, GridIndex gridIndex, Action<ParentGrid> setPrice)
            {
                _isOnBirdsEyeView = isOnBirdsEyeView;
                _getParentGridFromPlayerPosition = () =>
                {
                    ParentGrid currentParentGrid = null;
                    if (PlayerMover.Instance)
                    {
                        currentParentGrid = PlayerMover.Instance.GetOnPlayerParentGrid();
                    }

                    return currentParentGrid;
                };

                _setGridIndex = gridIndex.SetCurrent;
                _setPrice = setPrice;
            }

            void FixedUpdate()
            {
                // Stops while the view is open, so it does not fight the input-driven grid moves.
                if (_isOnBirdsEyeView == null || _isOnBirdsEyeView()) return;
                if (!PlayerMover.Instance) return;

                var currentParentGrid = _getParentGridFromPlayerPosition();
                if (currentParentGrid == null) return;

                _setGridIndex(currentParentGrid.Address);
                _setPrice(currentParentGrid);
            }
        }
    }

    public static class DropMomokoPositionCalculator
    {
        /// <summary>
        /// Each grid step is 20 units on x and z; for example, an initial position (5,0,3) and
        /// address (2,-1) give (45,0,-17).
        /// </summary>
        public static Vector3 Calculate(Vector3 initialPlayerPosition, Vector2Int targetBiomeAddress)
        {
            // 初期位置 + 移動先のアドレスに基づいてx,zを20ユニットずつずらす
            return initialPlayerPosition
                   + new Vector3(targetBiomeAddress.x * 20, 0, targetBiomeAddress.y * 20);
        }
    }

    /// <summary>
    /// Places the birds-eye camera at a fixed height of 30 above the focus x and z, and returns
    /// control to the main camera.
    /// </summary>
    public class BirdsEyeCameraMover
    {
        const float ZoomOutY = 30f;

        public void SetFocus(Vector3 focusPosition)
        {
            var cameraManager = CameraManager.Instance;
            // Switches cameras only when the birds-eye camera is not already active, so repeated
            // grid moves only reposition it.
            if (cameraManager.ActiveCamera != cameraManager.BirdsEyeCamera)
            {
                cameraManager.UseBirdsEyeCamera();
            }

            // 俯瞰カメラをフォーカス位置に移動
            const float zoomOutY = ZoomOutY;
            var onTargetCameraPosition = new Vector3(focusPosition.x, zoomOutY, focusPosition.z);
            cameraManager.MoveBirdsEyeCamera(onTargetCameraPosition);
        }

        public async Cysharp.Threading.Tasks.UniTask ResetFocus(System.Threading.CancellationToken token, bool playReturnSound = true)
        {
            token.ThrowIfCancellationRequested();
            await CameraManager.Instance.UseMainCamera(token);
            // The sound plays only after the main camera switch has completed.
            if (playReturnSound)
                UISoundPlayer.Instance.PlayRotateSE(false);
        }
    }
}
