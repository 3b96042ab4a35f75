/*
 * Runs the encyclopedia shell, which is an index screen with four page roots. Initialize checks
 * the serialized references, wires the index buttons and the back label, sets up each page
 * controller and hides every root. OpenAsync either shows the index or turns on one page root and
 * awaits that page controller's own open. A generation counter and a linked cancellation source
 * let a newer open, ShowIndex or Shutdown cancel an older one, and the stale call then returns
 * Canceled. TryHandleBack sends Back to whichever root is active, and from the index it asks the
 * owner to close. Initialize must run before OpenAsync or TryHandleBack do anything, and
 * InitializeInput sets up navigation separately.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Sounds;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Common Overlayに生成された図鑑Shellの画面遷移と表示状態を管理する。
    /// </summary>
    public sealed class EncyclopediaUIController : MonoBehaviour, IEncyclopediaUIInstance
    {
        /// <summary>
        /// OpenAsync and ShowIndex each leave at most one of these five roots active.
        /// InputBodyGraphic and TryHandleBack read activeSelf on them to find the current screen.
        /// </summary>
        [SerializeField] private GameObject _indexRoot;
        [SerializeField] private GameObject _pagePactRoot;
        [SerializeField] private GameObject _pageItemRoot;
        [SerializeField] private GameObject _pageTaxRoot;
        [SerializeField] private GameObject _pageFamRoot;
        [SerializeField] private Button _indexBackButton;
        [SerializeField] private Button _indexPactButton;
        [SerializeField] private Button _indexItemButton;
        [SerializeField] private Button _indexTaxButton;
        [SerializeField] private Button _indexFamButton;
        [SerializeField] private LocalizeStringEvent _indexBackLocalizer;
        [SerializeField] private EncyclopediaPagePactController _pagePactController;
        [SerializeField] private EncyclopediaPageItemController _pageItemController;
        [SerializeField] private EncyclopediaPageTaxController _pageTaxController;
        [SerializeField] private EncyclopediaPageFamController _pageFamController;
        [SerializeField] private EncyclopediaConfiguredNavigation _configuredNavigation;

        /// <summary>
        /// 現在表示しているページまたはインデックスの操作対象Graphicを返す。
        /// </summary>
        public Graphic InputBodyGraphic =>
            _pagePactRoot.activeSelf ? _pagePactController.InputBodyGraphic :
            _pageTaxRoot.activeSelf ? _pageTaxController.InputBodyGraphic :
            _pageFamRoot.activeSelf ? _pageFamController.InputBodyGraphic :
            _pageItemRoot.activeSelf ? _pageItemController.InputBodyGraphic :
            _indexBackButton.targetGraphic;

        /// <summary>
        /// Called when Back is pressed while the index is showing. Initialize requires it to be
        /// non-null.
        /// </summary>
        private Action _requestClose;
        /// <summary>
        /// Optional listener for shell state changes. Every call site null-checks it.
        /// </summary>
        private Action<EncyclopediaShellState> _stateChanged;
        /// <summary>
        /// Linked to the caller's token and to this component's destroy token. OpenAsync replaces
        /// it on each call, and CancelPageOperation cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _pageCancellation;
        /// <summary>
        /// OpenAsync and CancelPageOperation both increment this. A page open remembers its value
        /// and compares it after the await to learn whether it was superseded.
        /// </summary>
        private int _pageGeneration;
        /// <summary>
        /// Set at the end of Initialize and cleared by Shutdown. While false, OpenAsync returns
        /// Failed and TryHandleBack returns false.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Common Overlay向け候補nodeへ戻る入力状態machineを初期化する。
        /// </summary>
        public void InitializeInput(UIInputCoordinator coordinator, Canvas canvas, GraphicRaycaster raycaster)
        {
            // This is the only place _configuredNavigation is validated. Initialize does not check
            // it, and the rest of the code calls it through null-conditionals.
            if (!_configuredNavigation)
            {
                throw new InvalidOperationException("Encyclopedia configured navigation is missing.");
            }

            // The lambda is passed instead of a snapshot, so navigation reads the current page's
            // graphic every time it asks.
            _configuredNavigation.SetBodyProvider(() => InputBodyGraphic);
            _configuredNavigation.Initialize(coordinator, canvas, raycaster);
        }

        /// <summary>
        /// UI参照と閉じる操作を検証して初期化する。
        /// </summary>
        public void Initialize(
            EncyclopediaSceneContext context,
            Action requestClose,
            Action<EncyclopediaShellState> stateChanged)
        {
            // stateChanged may be null, but requestClose may not.
            _requestClose = requestClose ?? throw new ArgumentNullException(nameof(requestClose));
            _stateChanged = stateChanged;

            if (!_indexRoot || !_pagePactRoot || !_pageItemRoot || !_pageTaxRoot || !_pageFamRoot ||
                !_indexBackButton || !_indexPactButton || !_indexItemButton || !_indexTaxButton || !_indexFamButton ||
                !_indexBackLocalizer || !_pagePactController || !_pageItemController || !_pageTaxController || !_pageFamController)
            {
                throw new InvalidOperationException("EncyclopediaUIController dependencies are not assigned.");
            }

            // Each listener is removed before it is added, so a repeated Initialize does not
            // register duplicates that would fire twice.
            _indexBackButton.onClick.RemoveListener(HandleIndexBack);
            _indexBackButton.onClick.AddListener(HandleIndexBack);
            _indexPactButton.onClick.RemoveListener(HandlePactButton);
            _indexPactButton.onClick.AddListener(HandlePactButton);
            _indexItemButton.onClick.RemoveListener(HandleItemButton);
            _indexItemButton.onClick.AddListener(HandleItemButton);
            _indexTaxButton.onClick.RemoveListener(HandleTaxButton);
            _indexTaxButton.onClick.AddListener(HandleTaxButton);
            _indexFamButton.onClick.RemoveListener(HandleFamButton);
            _indexFamButton.onClick.AddListener(HandleFamButton);
            // The Office context gets the BackToOffice entry, and every other context gets
            // BackToGame.
            _indexBackLocalizer.StringReference.TableEntryReference =
                context == EncyclopediaSceneContext.Office ? "BackToOffice" : "BackToGame";
            _indexBackLocalizer.RefreshString();
            // Only the Pact controller receives a state callback and a session reset. The other
            // three get only the context and ShowIndex as their return callback.
            _pagePactController.Initialize(context, ShowIndex, HandlePageStateChanged);
            _pagePactController.ResetSession();
            _pageItemController.Initialize(context, ShowIndex);
            _pageTaxController.Initialize(context, ShowIndex);
            _pageFamController.Initialize(context, ShowIndex);
            // Every root starts hidden, so nothing is visible until OpenAsync runs.
            _pagePactRoot.SetActive(false);
            _pageItemRoot.SetActive(false);
            _pageTaxRoot.SetActive(false);
            _pageFamRoot.SetActive(false);
            _indexRoot.SetActive(false);
            _isInitialized = true;
        }

        /// <summary>
        /// インデックスまたは指定ページを表示する。
        /// </summary>
        public async UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken)
        {
            if (!_isInitialized)
                return EncyclopediaOpenResult.Failed;

            // This override stays in place until Initialize sets the context label again.
            if (request.ReturnToPactSelection)
            {
                _indexBackLocalizer.StringReference.TableEntryReference = "BackToPactSelection";
                _indexBackLocalizer.RefreshString();
            }

            // Any page open still in flight is cancelled first. For example, if _pageGeneration is
            // 4, cancelling makes it 5 and this call captures 6, so the older call sees a
            // mismatch.
            CancelPageOperation();
            var generation = ++_pageGeneration;
            _pageCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, this.GetCancellationTokenOnDestroy());

            // ShowIndex runs CancelPageOperation itself, which disposes the source just created
            // and bumps the generation again. The index path then returns Succeeded without
            // awaiting anything.
            if (request.Page == EncyclopediaPageID.Index)
            {
                ShowIndex();
                return EncyclopediaOpenResult.Succeeded;
            }

            // Any other page ID returns PageNotRegistered before any root visibility changes.
            if (request.Page != EncyclopediaPageID.Pact && request.Page != EncyclopediaPageID.Item &&
                request.Page != EncyclopediaPageID.Tax && request.Page != EncyclopediaPageID.Fam)
                return EncyclopediaOpenResult.PageNotRegistered;

            // PageLoading is reported before the roots switch and before the page controller is
            // awaited.
            _stateChanged?.Invoke(EncyclopediaShellState.PageLoading);
            _indexRoot.SetActive(false);
            _pagePactRoot.SetActive(request.Page == EncyclopediaPageID.Pact);
            _pageItemRoot.SetActive(request.Page == EncyclopediaPageID.Item);
            _pageTaxRoot.SetActive(request.Page == EncyclopediaPageID.Tax);
            _pageFamRoot.SetActive(request.Page == EncyclopediaPageID.Fam);

            var result = request.Page switch
            {
                EncyclopediaPageID.Pact => await _pagePactController.OpenAsync(request, _pageCancellation.Token),
                EncyclopediaPageID.Item => await _pageItemController.OpenAsync(request, _pageCancellation.Token),
                EncyclopediaPageID.Tax => await _pageTaxController.OpenAsync(request, _pageCancellation.Token),
                EncyclopediaPageID.Fam => await _pageFamController.OpenAsync(request, _pageCancellation.Token),
                _ => EncyclopediaOpenResult.PageNotRegistered
            };
            // The generation is checked first. When CancelPageOperation ran during the await, it
            // also set _pageCancellation to null, and the short-circuit keeps that null from being
            // read. A stale call returns without touching visibility, because the newer call now
            // owns it.
            if (generation != _pageGeneration || _pageCancellation.IsCancellationRequested)
                return EncyclopediaOpenResult.Canceled;
            if (result == EncyclopediaOpenResult.Succeeded)
            {
                // Navigation is refreshed only once the page has actually opened.
                _configuredNavigation?.ChangePage();
                _stateChanged?.Invoke(EncyclopediaShellState.PageVisible);
            }
            else
            {
                // On failure this page's root is hidden and the index is brought back, so
                // something stays visible and Back still works.
                HidePageRoot(request.Page);
                // ShowIndex also cancels the page operation and reports IndexVisible.
                ShowIndex();
            }
            return result;
        }

        /// <summary>
        /// Common UIのキャンセルをページまたはインデックスへ戻る操作へ流す。
        /// </summary>
        public bool TryHandleBack()
        {
            if (!_isInitialized)
                return false;
            // The page controller decides whether Back is consumed. Its false is passed through
            // unchanged and does not close the encyclopedia.
            if (_pagePactRoot.activeSelf)
                return _pagePactController.TryHandleBack();
            if (_pageItemRoot.activeSelf)
                return _pageItemController.TryHandleBack();
            if (_pageTaxRoot.activeSelf)
                return _pageTaxController.TryHandleBack();
            if (_pageFamRoot.activeSelf)
                return _pageFamController.TryHandleBack();
            // Back on the index plays the confirm sound and asks the owner to close, then reports
            // the input as handled.
            if (_indexRoot.activeSelf)
            {
                PlayConfirmSound();
                _requestClose?.Invoke();
                return true;
            }
            // Reached before the first open or after Shutdown, when no root is active.
            return false;
        }

        /// <summary>
        /// Every reference is checked with Unity's null check, so this can run from OnDestroy even
        /// if Initialize threw partway through. Pact is closed with ClosePage while the other pages
        /// use Shutdown.
        /// </summary>
        public void Shutdown()
        {
            _configuredNavigation?.Shutdown();
            // An in-flight page open sees its generation change and returns Canceled.
            CancelPageOperation();
            if (_pagePactController)
                _pagePactController.ClosePage();
            if (_pageItemController)
                _pageItemController.Shutdown();
            if (_pageTaxController)
                _pageTaxController.Shutdown();
            if (_pageFamController)
                _pageFamController.Shutdown();
            if (_pagePactRoot)
                _pagePactRoot.SetActive(false);
            if (_pageItemRoot)
                _pageItemRoot.SetActive(false);
            if (_pageTaxRoot)
                _pageTaxRoot.SetActive(false);
            if (_pageFamRoot)
                _pageFamRoot.SetActive(false);
            if (_indexRoot)
                _indexRoot.SetActive(false);
            if (_indexBackButton)
                _indexBackButton.onClick.RemoveListener(HandleIndexBack);
            if (_indexPactButton)
                _indexPactButton.onClick.RemoveListener(HandlePactButton);
            if (_indexItemButton)
                _indexItemButton.onClick.RemoveListener(HandleItemButton);
            if (_indexTaxButton)
                _indexTaxButton.onClick.RemoveListener(HandleTaxButton);
            if (_indexFamButton)
                _indexFamButton.onClick.RemoveListener(HandleFamButton);
            // After this, OpenAsync and TryHandleBack do nothing until Initialize runs again.
            _isInitialized = false;
        }

        private void HandleIndexBack()
        {
            // Goes through the same routing as the Common UI cancel. The result is ignored because
            // a click needs no reply.
            TryHandleBack();
        }

        private void HandlePactButton()
        {
            PlayConfirmSound();
            // The open is fire-and-forget with only the destroy token, and its result is
            // discarded. Repeated clicks leave only the latest open in effect, because each one
            // cancels the previous.
            OpenAsync(EncyclopediaOpenRequest.Pact, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void HandleItemButton()
        {
            PlayConfirmSound();
            OpenAsync(EncyclopediaOpenRequest.Item, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void HandleTaxButton()
        {
            PlayConfirmSound();
            OpenAsync(EncyclopediaOpenRequest.Tax, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void HandleFamButton()
        {
            PlayConfirmSound();
            OpenAsync(EncyclopediaOpenRequest.Fam, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private static void PlayConfirmSound()
        {
            // Does nothing when no sound player instance exists.
            UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        /// <summary>
        /// Also passed to each page controller in Initialize as the way back to the index.
        /// </summary>
        private void ShowIndex()
        {
            // Cancels first, so a pending page open is discarded and cannot reactivate its root
            // after the index appears.
            CancelPageOperation();
            _pagePactController.ClosePage();
            _pageItemController.ClosePage();
            _pageTaxController.ClosePage();
            _pageFamController.ClosePage();
            _pagePactRoot.SetActive(false);
            _pageItemRoot.SetActive(false);
            _pageTaxRoot.SetActive(false);
            _pageFamRoot.SetActive(false);
            _indexRoot.SetActive(true);
            _stateChanged?.Invoke(EncyclopediaShellState.IndexVisible);
            // Gives the index a selected button for non-pointer input.
            _indexPactButton.Select();
            _configuredNavigation?.ChangePage();
        }

        /// <summary>
        /// Forwards the Pact page's own state changes and refreshes navigation each time.
        /// </summary>
        private void HandlePageStateChanged(EncyclopediaShellState state)
        {
            _configuredNavigation?.ChangePage();
            _stateChanged?.Invoke(state);
        }

        /// <summary>
        /// Page IDs other than these four are ignored.
        /// </summary>
        private void HidePageRoot(EncyclopediaPageID page)
        {
            switch (page)
            {
                case EncyclopediaPageID.Pact:
                    _pagePactRoot.SetActive(false);
                    break;
                case EncyclopediaPageID.Item:
                    _pageItemRoot.SetActive(false);
                    break;
                case EncyclopediaPageID.Tax:
                    _pageTaxRoot.SetActive(false);
                    break;
                case EncyclopediaPageID.Fam:
                    _pageFamRoot.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// The generation is bumped before cancelling, so an awaiting OpenAsync treats itself as
        /// stale. The source is nulled so the next OpenAsync creates a fresh one, and a null source
        /// is skipped.
        /// </summary>
        private void CancelPageOperation()
        {
            ++_pageGeneration;
            _pageCancellation?.Cancel();
            _pageCancellation?.Dispose();
            _pageCancellation = null;
        }

        /// <summary>
        /// Destroying the shell runs the same teardown as an explicit Shutdown.
        /// </summary>
        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
