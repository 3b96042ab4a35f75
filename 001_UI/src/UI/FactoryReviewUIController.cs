/*
 * Runs a bird's-eye review of the factory: it blocks gameplay windows and world input and shows a
 * back button while the camera is open. Opening goes through a FactoryReviewSession built in Awake
 * from this class's callbacks: entering the presentation, labelling the button, toggling
 * visibility and edit actions, releasing or abandoning, and capturing a camera-close action. Once
 * the session accepts, TryOpen acquires four disposable handles that route close requests back to
 * Close. The release callbacks dispose those handles and the overlay scope. Close, cancel input
 * and camera close requests all go through the session.
 */
using System;
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using UI.LandPurchaseUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using PlayerActionMap = Input.PlayerAction.PlayerActionMap;

namespace UI
{
    public sealed class FactoryReviewUIController : MonoBehaviour
    {
        private const string BackToPactMessageKey = "BackToPactSelection";
        private const string CloseMessageKey = "Close";
        [SerializeField]
        private CanvasGroup _canvasGroup;
        [SerializeField]
        private Button _backButton;
        [SerializeField]
        private LocalizeStringEvent _backButtonLocalizer;
        [SerializeField]
        private BirdsEyeCameraManagerMono _birdsEyeCameraManagerMono;

        private TemporaryResultOverlayScope _resultOverlayScope;
        private FactoryReviewSession _session;
        private IDisposable _cancelTarget;
        private IDisposable _cameraCloseOwner;
        private IDisposable _gameplayWindowBlock;
        private IDisposable _worldOperationBlock;

        private void Awake()
        {
            // Unity's implicit bool check treats destroyed or unassigned references as missing. If
            // any dependency is absent, _session stays null, so TryOpen returns false and Close
            // and OnDestroy do nothing.
            if (!_canvasGroup || !_backButton || !_backButtonLocalizer || !_birdsEyeCameraManagerMono)
            {
                Debug.LogError("FactoryReviewUIController dependencies are not assigned.", this);
            }
            else
            {
                _session = new FactoryReviewSession(
                    TryEnterPresentation,
                    ConfigureOrigin,
                    SetVisible,
                    SetEditActionsEnabled,
                    ReleasePresentation,
                    AbandonPresentation,
                    CaptureCameraClose);
            }

            if (_backButton)
            {
                // The listener is added whenever the button exists, even without a session; Close
                // is null-safe.
                _backButton.onClick.AddListener(Close);
            }

            // The view starts hidden and inactive until the session asks for it.
            SetVisible(false);
        }

        private void OnDestroy()
        {
            if (_backButton)
            {
                _backButton.onClick.RemoveListener(Close);
            }

            // Unlike OnDisable, this abandons without checking IsOpen.
            _session?.Abandon();
        }

        private void OnDisable()
        {
            if (_session?.IsOpen == true)
            {
                _session.Abandon();
            }
        }

        public bool TryOpen(FactoryReviewOrigin origin, Transform resultUIRoot, Action onClosed)
        {
            // A null session or a refused open both give false, and no blocks or registrations are
            // taken.
            if (_session?.TryOpen(origin, resultUIRoot, onClosed) != true)
            {
                return false;
            }

            // Handles are acquired only after the session is open. If any acquisition throws, the
            // session is abandoned before the exception is rethrown.
            try
            {
                _gameplayWindowBlock = InGameWindowOpenPolicy.AcquireGameplayWindowOpenBlock();
                _worldOperationBlock = GameplayWorldInputPolicy.AcquireBlock();
                _cameraCloseOwner = _birdsEyeCameraManagerMono.OwnCloseRequests(Close);
                // The predicate makes the cancel target act only while the session reports itself
                // open.
                _cancelTarget = PlayerActionMap.Instance.CancelInput.Register(
                    transform,
                    () => _session.IsOpen,
                    Close,
                    CancelTargetLayer.Window,
                    acceptsInput: null);

                return true;
            }
            catch
            {
                _session.Abandon();

                throw;
            }
        }

        public void Close()
        {
            _session?.Close();
        }

        private bool TryEnterPresentation(FactoryReviewOrigin origin, Transform resultUIRoot)
        {
            // Only the Result origin gets the overlay context; every other origin uses Gameplay.
            InGameWindowPresentationContext presentationContext = origin == FactoryReviewOrigin.Result
                ? InGameWindowPresentationContext.ResultOverlay
                : InGameWindowPresentationContext.Gameplay;
            if (presentationContext == InGameWindowPresentationContext.ResultOverlay)
            {
                _resultOverlayScope = TemporaryResultOverlayScope.Apply(transform, presentationContext, resultUIRoot);
                // A scope that comes back null or not applied counts as failure, so the session is
                // told the presentation could not be entered.
                if (_resultOverlayScope?.IsApplied != true)
                {
                    _resultOverlayScope?.Dispose();
                    _resultOverlayScope = null;
                    return false;
                }
            }

            if (!_birdsEyeCameraManagerMono.TryOpenAtPlayer(presentationContext))
            {
                // In the Gameplay context the scope is null and this is a no-op. In the overlay
                // context it undoes the scope so nothing stays applied when the camera refuses to
                // open.
                _resultOverlayScope?.Dispose();
                _resultOverlayScope = null;
                return false;
            }

            return true;
        }

        private void ConfigureOrigin(FactoryReviewOrigin origin)
        {
            // Pact origins label the button as returning to pact selection; all others label it as
            // a plain close.
            _backButtonLocalizer.SetEntry(origin == FactoryReviewOrigin.Pact ? BackToPactMessageKey : CloseMessageKey);
        }

        private static void SetEditActionsEnabled(bool isEnabled)
        {
            PlayerActionMap.Instance?.SetEditAction(isEnabled);
        }

        private void ReleasePresentation()
        {
            // Releasing and abandoning share this cleanup. They differ only in calling Dispose or
            // Abandon on the overlay scope.
            ReleaseCloseOwners();
            _resultOverlayScope?.Dispose();
            _resultOverlayScope = null;
        }

        private void AbandonPresentation()
        {
            ReleaseCloseOwners();
            _resultOverlayScope?.Abandon();
            _resultOverlayScope = null;
        }

        private void ReleaseCloseOwners()
        {
            // Each handle is nulled after disposal, so repeated release or abandon calls do not
            // dispose twice.
            _cancelTarget?.Dispose();
            _cancelTarget = null;
            _cameraCloseOwner?.Dispose();
            _cameraCloseOwner = null;
            _gameplayWindowBlock?.Dispose();
            _gameplayWindowBlock = null;
            _worldOperationBlock?.Dispose();
            _worldOperationBlock = null;
        }

        private Action CaptureCameraClose()
        {
            // The token is taken now and tied to this component's destruction, so a camera close
            // started later is cancelled if the controller is destroyed.
            var cancellationToken = this.GetCancellationTokenOnDestroy();
            return () => _birdsEyeCameraManagerMono.Close(cancellationToken).Forget();
        }

        private void SetVisible(bool isVisible)
        {
            if (!_canvasGroup)
            {
                return;
            }

            // Alpha, interactivity and raycast blocking change together so a hidden panel neither
            // shows nor eats clicks.
            _canvasGroup.alpha = isVisible ? 1f : 0f;
            _canvasGroup.interactable = isVisible;
            _canvasGroup.blocksRaycasts = isVisible;

            // SetActive runs only on a real change, which avoids redundant enable/disable
            // callbacks.
            if (_canvasGroup.gameObject.activeSelf != isVisible)
            {
                _canvasGroup.gameObject.SetActive(isVisible);
            }
        }
    }
}
