/*
 * Opens and closes the Office how-to-play panel by fading its CanvasGroup. Each open or close
 * request increments a version counter and cancels the previous fade's token source. When a fade
 * ends or is cancelled, only the request whose version is still current applies the final alpha,
 * interactivity and raycast state. While open, the panel is registered with the cancel sub-action
 * router so a cancel input closes it; it is unregistered when a close completes, on disable and on
 * destroy.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Scene;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI.OfficeUI
{
    // Officeの Howtoplay panel 開閉状態を管理するクラス。
    [RequireComponent(typeof(CanvasGroup))]  // canvasGroupほしい
    public class OfficeHowToPlayUIController : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        [Header("PanelTutorialの制御")]
        private CanvasGroup _canvasGroup;
        [SerializeField] private Button _buttonOpenHowToPlay;
        [SerializeField] private Button _buttonCloseHowToPlay;
        [SerializeField] private Button _buttonBgHowToPlay;
        [SerializeField] private Button _buttonPlayTutorialOnceMore;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private CancellationTokenSource _transitionCts;
        /// <summary>
        /// Incremented per request and on disable; a finishing transition that carries an older
        /// number leaves the state alone.
        /// </summary>
        private int _transitionRequestVersion;
        private bool _isInitialized;

        private void Start()
        {
            Initialize(OfficeCancelSubActionRouter.Current);
        }

        // サブ Actionの所属先になった時刻に、Officeからルーターを受け取る。
        public void Initialize(OfficeCancelSubActionRouter cancelSubActionRouter)
        {
            // A null argument keeps the earlier router, so Start passing a null Current does not
            // overwrite one given explicitly; the button wiring below runs only once.
            _cancelSubActionRouter =
                cancelSubActionRouter ?? _cancelSubActionRouter;
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;

            _canvasGroup = GetComponent<CanvasGroup>();
            // Starts fully hidden and not blocking raycasts until Open.
            SetInitialVisibility(false);

            _buttonOpenHowToPlay.onClick.AddListener(Open);
            _buttonCloseHowToPlay.onClick.AddListener(Close);
            _buttonBgHowToPlay.onClick.AddListener(Close);
            _buttonPlayTutorialOnceMore.onClick.AddListener(PlayTutorialOnceMore);
        }

        private void Open()
        {
            // Falls back to the current router when none was available at Initialize.
            _cancelSubActionRouter ??=
                OfficeCancelSubActionRouter.Current;
            GetComponent<HowToPlayUIManager>().OpenHowToPlayUI();
            SetVisible(true);
        }

        private void Close()
        {
            SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            var requestVersion = ++_transitionRequestVersion;
            // Linked to the destroy token, so destroying the object also cancels the running fade.
            var transitionCts =
                CancellationTokenSource.CreateLinkedTokenSource(
                    this.GetCancellationTokenOnDestroy());
            // 古い要求はキャンセルだけを担当する。
            var previousCts = _transitionCts;
            _transitionCts = transitionCts;
            // The old source is only cancelled here; its own task disposes it in its finally
            // block.
            previousCts?.Cancel();

            // 移行中は前の表示状態への操作を受け付けない。
            _canvasGroup.interactable = false;
            // Raycasts are blocked at once when opening, so clicks do not pass through during the
            // fade-in, and released at once when closing.
            _canvasGroup.blocksRaycasts = visible;
            if (visible)
            {
                // Registration happens at request time, but unregistration waits for a completed
                // close, so a close interrupted by a reopen keeps the panel registered.
                _cancelSubActionRouter?.SetActive(this, true);
            }
            RunVisibilityTransitionAsync(
                visible,
                requestVersion,
                transitionCts).Forget();
        }

        private async UniTask RunVisibilityTransitionAsync(
            bool visible,
            int requestVersion,
            CancellationTokenSource transitionCts)
        {
            try
            {
                await ZalraliaTweenRunner.RunAsync(
                    _canvasGroup,
                    transitionCts.Token,
                    () => _canvasGroup.DOFade(
                        visible ? 1f : 0f,
                        0.2f)
                        .SetUpdate(true));
                // Throws if cancellation arrived after the tween returned, routing that case
                // through the same catch.
                transitionCts.Token.ThrowIfCancellationRequested();
            }
            catch (System.OperationCanceledException)
            {
                // 中途解除時は最新の要求であれば最後に要求した状態へ固定する。
            }
            finally
            {
                // Runs on success, cancellation and any other exception. For example, open
                // (version 3) then close (version 4) mid-fade: task 3 is cancelled and skips
                // because 3 differs from 4, and task 4 ends at alpha 0 and unregisters.
                CompleteTransitionIfCurrent(visible, requestVersion);
                transitionCts.Dispose();
            }
        }

        private void CompleteTransitionIfCurrent(bool visible, int requestVersion)
        {
            // !this is true once the Unity object is destroyed, so a fade finishing after
            // destruction changes nothing.
            if (!this || requestVersion != _transitionRequestVersion)
            {
                return;
            }

            SetInitialVisibility(visible);
            if (!visible)
            {
                _cancelSubActionRouter?.SetActive(this, false);
            }
            // Only the current request clears the field; its finally block disposes the source
            // right after.
            _transitionCts = null;
        }

        private void SetInitialVisibility(bool visible)
        {
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.interactable = visible;
            _canvasGroup.blocksRaycasts = visible;
        }

        private static void PlayTutorialOnceMore()
        {
            ZalraliaSceneManager.LoadInGameTutorialSetup(0);
        }

        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            Close();
        }

        private void OnDisable()
        {
            if (!_isInitialized)
            {
                return;
            }

            // Incrementing the version makes any running fade skip its completion, so it cannot
            // overwrite the forced hidden state below.
            _transitionRequestVersion++;
            _cancelSubActionRouter?.SetActive(this, false);
            _transitionCts?.Cancel();
            _transitionCts = null;
            SetInitialVisibility(false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            // Cancels without disposing; the running task disposes its own source in finally.
            _transitionCts?.Cancel();
            _buttonOpenHowToPlay?.onClick.RemoveListener(Open);
            _buttonCloseHowToPlay?.onClick.RemoveListener(Close);
            _buttonBgHowToPlay?.onClick.RemoveListener(Close);
            _buttonPlayTutorialOnceMore?.onClick.RemoveListener(
                PlayTutorialOnceMore);
        }
    }
}
